/*
 * Checks the launcher's standalone helpers with literal inputs: deep-link normalisation, per-game
 * product profiles, version comparison, distribution from a package query result, and host ping.
 * The tests share no state.
 */
using Launcher.Infrastructure;

namespace Launcher.Tests;

public class LinkTests
{
    [Fact]
    public void Deep_links_normalise_server_and_discord_join_uris()
    {
        // The scheme and host are lowered, the server id keeps its case, and the trailing slash is
        // dropped.
        Assert.True(DeepLinkParser.TryNormalizeLaunchUri("DAYZPLATFORM://SERVER/Srv-1/", out var direct));
        Assert.Equal("dayzplatform://server/Srv-1", direct);
        // "srv-1" as unpadded base64url.
        Assert.True(DeepLinkParser.TryNormalizeLaunchUri("discord-123456789012345678://join?secret=c3J2LTE", out var joined));
        Assert.Equal("dayzplatform://server/srv-1", joined);

        // Refused in turn: wrong scheme, wrong host, empty id, no secret, a secret that is not
        // base64url, a valid base64url secret that is still refused, a Discord host other than
        // join, and text that is not a URI.
        string[] refused =
        [
            "https://server/srv-1", "dayzplatform://join/srv-1", "dayzplatform://server/", "discord-1://join",
            "discord-1://join?secret=!!", "discord-1://join?secret=YS9i", "discord-1://open?secret=c3J2LTE", "not a uri",
        ];
        // The uri is passed as the failure message, so a failing case names itself.
        Assert.All(refused, uri => Assert.False(DeepLinkParser.TryNormalizeLaunchUri(uri, out _), uri));
    }

    [Fact]
    public void Product_profiles_and_launch_uri_mapping()
    {
        // Game ids are trimmed and matched without regard to case, and an unknown id falls back to
        // the dayz profile. With isolated false, both games share the legacy scheme and storage
        // folder.
        var arma = LauncherProductProfile.ForGame(" ArmA3 ");
        var legacyArma = LauncherProductProfile.ForGame("arma3", isolated: false);
        var dayz = LauncherProductProfile.ForGame("anything");
        var legacyDayz = LauncherProductProfile.ForGame("dayz", isolated: false);

        Assert.Equal(("arma3", "arma3platform", "DZCLauncher.Arma3"), (arma.GameId, arma.ProtocolScheme, arma.StorageFolder));
        Assert.Equal(("dayzplatform", "DayZPlatform"), (legacyArma.ProtocolScheme, legacyArma.StorageFolder));
        Assert.Equal(("dayz", "dayzplatform", "DZCLauncher.DayZ"), (dayz.GameId, dayz.ProtocolScheme, dayz.StorageFolder));
        Assert.Equal(("DZC Launcher", "DayZPlatform"), (legacyDayz.ProductName, legacyDayz.StorageFolder));
        // The arma3 profile rewrites its own scheme to dayzplatform, ignoring case, and leaves
        // other URIs untouched; the dayz profile leaves arma3 links as they are.
        Assert.Equal("dayzplatform://server/x", arma.NormalizeExternalLaunchUri("ARMA3PLATFORM://server/x"));
        Assert.Equal("https://x", arma.NormalizeExternalLaunchUri("https://x"));
        Assert.Equal("arma3platform://server/x", dayz.NormalizeExternalLaunchUri("arma3platform://server/x"));
        Assert.Throws<InvalidOperationException>(() => LauncherProductProfile.SelectRuntimeGame("dayz"));
    }

    [Fact]
    public void Version_comparison()
    {
        // Parts compare numerically (1.10 beats 1.9) and a leading v is ignored. A prerelease is
        // not newer than its release, and 1.2 is not newer than 1.2.0. Text versions compare by
        // characters, a difference only in case is not newer, and a blank version is never newer.
        Assert.True(LauncherVersion.IsNewer("v1.10.0", "1.9.9"));
        Assert.False(LauncherVersion.IsNewer("1.2.0-beta", "1.2.0"));
        Assert.False(LauncherVersion.IsNewer("1.2", "1.2.0"));
        Assert.True(LauncherVersion.IsNewer("nightly-b", "nightly-a"));
        Assert.False(LauncherVersion.IsNewer("Nightly", "nightly"));
        Assert.False(LauncherVersion.IsNewer(" ", "1.0.0"));
    }

    [Fact]
    public void Distribution_from_the_package_query()
    {
        // Pins the mapping: results 0 and 122 give MicrosoftStore, 15700 and 87 give Direct. The
        // test process itself is not a store install.
        Assert.Equal(LauncherDistribution.MicrosoftStore, LauncherDistributionContext.FromPackageQueryResult(0));
        Assert.Equal(LauncherDistribution.MicrosoftStore, LauncherDistributionContext.FromPackageQueryResult(122));
        Assert.Equal(LauncherDistribution.Direct, LauncherDistributionContext.FromPackageQueryResult(15700));
        Assert.Equal(LauncherDistribution.Direct, LauncherDistributionContext.FromPackageQueryResult(87));
        Assert.False(LauncherDistributionContext.IsMicrosoftStore);
    }

    [Fact]
    public async Task Host_ping()
    {
        // A blank host yields null; the localhost case needs a working loopback.
        Assert.Null(await HostPingClient.PingAsync(" "));
        Assert.NotNull(await HostPingClient.PingAsync("localhost"));
    }
}
