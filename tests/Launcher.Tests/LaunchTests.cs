/*
 * Exercises GameLaunchOrchestrator's join path and ManifestVerifier's signature checks against an
 * in-process API. JoinRig owns a temp folder, a fresh Ed25519 key, a settings store and a progress
 * collector. A test signs a manifest with Sign and publishes it with Serve, then builds an
 * orchestrator whose stubbed HttpClient answers the manifest and config paths from the rig's
 * stored JSON. The stub reads that JSON on every request and answers 404 while it is null, so
 * Serve and ConfigJson must be set before LaunchServerAsync runs. Every orchestrator logs to the
 * same launcher.log, which Log reads back.
 */
using System.Net;
using System.Text.Json;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Infrastructure;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Launcher.Tests;

/// <summary>
/// Unlike Progress&lt;T&gt;, Report runs synchronously on the caller's thread, so Items is complete
/// in report order as soon as the awaited launch returns.
/// </summary>
public sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = [];

    public void Report(T value) => Items.Add(value);
}

/// <summary>
/// Fixture for a single join test; disposing it deletes the temp folder together with the settings,
/// log and cache files written into it.
/// </summary>
public sealed class JoinRig : IDisposable
{
    public const string KeyId = "test-key";
    public readonly TempDir Dir = new();
    /// <summary>
    /// A new key is generated for each rig, and Verifier trusts only its public key under KeyId.
    /// </summary>
    public readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());
    public readonly Collect<WorkshopDownloadProgress> Progress = new();
    public readonly LauncherSettingsStore Settings;
    /// <summary>
    /// While this is null, the stub answers the manifest path with 404.
    /// </summary>
    private string? _manifestJson;
    /// <summary>
    /// Raw JSON served at PlatformApiClient.ConfigPath; while it is null the config request gets
    /// 404, and the workshop test relies on that for its first half.
    /// </summary>
    public string? ConfigJson;

    public JoinRig() => Settings = new LauncherSettingsStore(Dir.File("settings.json"));

    /// <summary>
    /// Unsigned manifest for srv-1 with host eu.example.net, port 2302, a password and one mod
    /// (1559212036, CF). Expiry defaults to ten minutes ahead, so passing a past time gives an
    /// already-expired manifest. Signature stays null until Sign fills it.
    /// </summary>
    public static LaunchManifest Manifest(DateTimeOffset? expiresAt = null) => new(
        "srv-1", "dayz", new LaunchManifestFields("eu.example.net", 2302, "hunter2", [new ModReference("1559212036", "CF")]),
        expiresAt ?? DateTimeOffset.UtcNow.AddMinutes(10), KeyId, "Ed25519", null);

    /// <summary>
    /// Signs exactly the bytes ManifestVerifier.SignedPayload derives from the manifest. Any later
    /// change to a signed field, such as a `with` on Fields, therefore fails verification. The
    /// returned record copy carries the signature as base64.
    /// </summary>
    public LaunchManifest Sign(LaunchManifest manifest)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, Key);
        var payload = ManifestVerifier.SignedPayload(manifest);
        signer.BlockUpdate(payload, 0, payload.Length);
        return manifest with { Signature = Convert.ToBase64String(signer.GenerateSignature()) };
    }

    /// <summary>
    /// A new verifier is built on each access and trusts only this rig's public key under KeyId.
    /// </summary>
    public ManifestVerifier Verifier => new(new Dictionary<string, byte[]> { [KeyId] = Key.GeneratePublicKey().GetEncoded() });

    /// <summary>
    /// Serialises the manifest as flat camelCase JSON, with host, port, password and mods lifted
    /// out of Fields. The signature verifies only if the orchestrator's parse of this JSON restores
    /// every signed value.
    /// </summary>
    public void Serve(LaunchManifest m) => _manifestJson = JsonSerializer.Serialize(new
    {
        m.ServerId, m.GameId, m.Fields.Host, m.Fields.Port, m.Fields.Password, m.Fields.Mods, m.ExpiresAt, m.KeyId, m.Algorithm, m.Signature
    }, JsonSerializerOptions.Web);

    /// <summary>
    /// Registers both dayz and arma3 adapters, with an optional cache, Steam root or workshop
    /// service. Without a cache it uses a fresh, empty one under the rig folder, leaving the live
    /// manifest as the only source of join data.
    /// </summary>
    public GameLaunchOrchestrator Orchestrator(ServerCatalogueCache? cache = null, string? steamRoot = null, IWorkshopContentService? workshop = null)
    {
        // Routes on the request path alone: the srv-1 manifest and the config path are answered
        // only when the rig holds JSON for them, and every other request gets 404.
        var api = new PlatformApiClient("http://api.test", new HttpClient(new StubHandler(request =>
            request.RequestUri!.AbsolutePath switch
            {
                "/api/servers/srv-1/launch-manifest" when _manifestJson is not null => StubHandler.Json(_manifestJson),
                PlatformApiClient.ConfigPath when ConfigJson is not null => StubHandler.Json(ConfigJson),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            })));
        var logger = new FileDiagnosticLogger(Dir.File("launcher.log"));
        // Without a Steam root no install detector is registered; the development-mode test still
        // succeeds and logs an empty exe.
        IGameInstallDetector[] detectors = steamRoot is null ? [] : [new SteamGameInstallDetector("dayz", steamRoot)];
        return new GameLaunchOrchestrator(api, Verifier, [new GameLaunchAdapter("dayz", Settings), new GameLaunchAdapter("arma3", Settings)],
            new SafeProcessLauncher(logger), logger, workshop is null ? null : [workshop], detectors,
            staticJoinResolver: new StaticServerListJoinResolver(cache ?? new ServerCatalogueCache(Dir.File("servers-cache.json"))));
    }

    public string Log => File.ReadAllText(Dir.File("launcher.log"));

    public void Dispose() => Dir.Dispose();
}

public class GameLaunchOrchestratorTests
{
    [Fact]
    public async Task Signed_live_manifest_joins_without_warning_and_logs_redacted_arguments()
    {
        using var rig = new JoinRig();
        rig.Serve(rig.Sign(JoinRig.Manifest()));

        // A valid manifest must give a connect summary, no session (no process starts when
        // allowRealLaunch is false) and no progress items. The logged argument line must show the
        // password as <redacted>, and the raw password must not appear anywhere in the log.
        var result = await rig.Orchestrator().LaunchServerAsync("srv-1", allowRealLaunch: false, rig.Progress);

        Assert.Equal("eu.example.net:2302", result.ConnectSummary);
        Assert.Null(result.Session);
        Assert.Empty(rig.Progress.Items);
        Assert.Contains("Development launch mode (no process started): exe=; cwd=; args=[-connect=eu.example.net -port=2302 -password=<redacted> -mod=@CF -skipIntro -noSplash]", rig.Log);
        Assert.DoesNotContain("hunter2", rig.Log);
    }

    [Fact]
    public async Task Invalid_live_signature_falls_back_to_the_saved_catalogue_or_fails_without_one()
    {
        using var rig = new JoinRig();
        // The genuine manifest is signed first and its host swapped afterwards, so the served
        // manifest fails with "Invalid signature".
        rig.Serve(rig.Sign(JoinRig.Manifest()) with { Fields = JoinRig.Manifest().Fields with { Host = "evil.example.net" } });
        var cache = new ServerCatalogueCache(rig.Dir.File("cache.json"));
        // The cached entry for srv-1 supplies the fallback endpoint. Make.Server gives it port
        // 2302, which is why the summary still reads eu.example.net:2302 and not the swapped host.
        await cache.SaveAsync([Make.Server("srv-1", host: "eu.example.net")]);

        var result = await rig.Orchestrator(cache).LaunchServerAsync("srv-1", false, rig.Progress);

        Assert.Equal("eu.example.net:2302", result.ConnectSummary);
        // The fallback must be reported as exactly one progress item with phase "warning", and
        // that item names the verification reason.
        var warning = Assert.Single(rig.Progress.Items);
        Assert.Equal("warning", warning.Phase);
        Assert.StartsWith("DZC could not use the live signed join data (Invalid signature). Joining from the last-known-good server list", warning.Message);
        // With only a fresh, empty cache, the bad manifest leaves nothing to join from, so the
        // launch throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Orchestrator().LaunchServerAsync("srv-1", false));
    }

    [Fact]
    public async Task Real_dayz_launch_needs_a_player_name_then_starts_the_detected_game()
    {
        using var rig = new JoinRig();
        rig.Serve(rig.Sign(JoinRig.Manifest()));
        // Builds a fake Steam layout: libraryfolders.vdf under the Steam root points at a separate
        // library, and that library's steamapps/common/DayZ holds the executable the detector must
        // find.
        var steam = rig.Dir.File("steam");
        var game = Path.Combine(rig.Dir.Root, "library", "steamapps", "common", "DayZ");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{Path.Combine(rig.Dir.Root, "library")}\"\n\t}}\n}}\n");
        var exe = Path.Combine(game, "DayZ_x64.exe");
        // The executable is a shell script that writes each argument on its own line to args.txt
        // beside it, exposing the exact argument vector. Setting the Unix mode makes it runnable,
        // which ties this test to Unix hosts.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var orchestrator = rig.Orchestrator(steamRoot: steam);

        // A real launch with no player name in settings is refused before any process starts.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.LaunchServerAsync("srv-1", true));
        Assert.Equal("Set a player name in Settings before joining DayZ.", refused.Message);

        // The adapters were built with this same Settings instance, so saving here changes what
        // the already-built orchestrator sees.
        await rig.Settings.SaveAsync(new LauncherSettings { PlayerName = "Survivor", Windowed = true });
        var result = await orchestrator.LaunchServerAsync("srv-1", true);
        // Waits for the script to exit so args.txt is fully written; the 30-second cap turns a
        // hang into a failure.
        await result.Session!.Exited.WaitAsync(TimeSpan.FromSeconds(30));

        // Unlike the development log line, a real launch passes the password in clear and adds
        // -name from settings, and Windowed appends -window at the end.
        Assert.Equal(["-connect=eu.example.net", "-port=2302", "-password=hunter2", "-name=Survivor", "-mod=@CF", "-skipIntro", "-noSplash", "-window"],
            File.ReadAllLines(Path.Combine(game, "args.txt")));
    }

    /// <summary>The caller's workshop service: the project holds none.</summary>
    private sealed class Workshop(params WorkshopDownloadProgress[] steps) : IWorkshopContentService
    {
        public string GameId => "dayz";

        /// <summary>
        /// Yields each supplied step after Task.Yield, so steps arrive asynchronously; with no
        /// steps it yields nothing.
        /// </summary>
        public async IAsyncEnumerable<WorkshopDownloadProgress> EnsureModsAsync(IReadOnlyList<ModReference> mods, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var step in steps)
            {
                await Task.Yield();
                yield return step;
            }
        }

        /// <summary>
        /// Returns every requested mod as missing, so CF always counts as absent.
        /// </summary>
        public Task<IReadOnlyList<ModReference>> GetMissingModsAsync(IReadOnlyList<ModReference> mods, CancellationToken cancellationToken) =>
            Task.FromResult(mods);
    }

    [Fact]
    public async Task Workshop_mods_are_checked_or_downloaded_as_the_config_says()
    {
        using var rig = new JoinRig();
        rig.Serve(rig.Sign(JoinRig.Manifest()));
        const string missing = "Missing 1 workshop mod(s): CF (1559212036). Install or update them in Steam, then retry.";

        // With config answering 404, only GetMissingModsAsync is consulted. A real launch refuses
        // with the missing message, while a development launch proceeds and reports it as one
        // "missing" item with an empty mod id.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Orchestrator(workshop: new Workshop()).LaunchServerAsync("srv-1", true));
        Assert.Equal(missing, refused.Message);
        var joined = await rig.Orchestrator(workshop: new Workshop()).LaunchServerAsync("srv-1", false, rig.Progress);
        Assert.Equal("eu.example.net:2302", joined.ConnectSummary);
        Assert.Equal(new WorkshopDownloadProgress("", "missing", null, missing), Assert.Single(rig.Progress.Items));

        // Turning on workshopDownloads passes EnsureModsAsync's steps through to progress
        // unchanged, and a step with phase "failed" aborts the launch with that step's message.
        rig.ConfigJson = """{"features":{"workshopDownloads":true}}""";
        // The collector is shared across launches, so it is emptied before this part's assertions.
        rig.Progress.Items.Clear();
        var done = new WorkshopDownloadProgress("1559212036", "done", 100, "CF ready");
        await rig.Orchestrator(workshop: new Workshop(done)).LaunchServerAsync("srv-1", false, rig.Progress);
        Assert.Equal([done], rig.Progress.Items);
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Orchestrator(
            workshop: new Workshop(new WorkshopDownloadProgress("1559212036", "failed", null, "Download failed: disk full"))).LaunchServerAsync("srv-1", false));
        Assert.Equal("Download failed: disk full", failed.Message);
    }
}

public class ManifestVerifierTests
{
    [Fact]
    public void Reasons_in_order_and_a_valid_signature()
    {
        using var rig = new JoinRig();
        var signed = rig.Sign(JoinRig.Manifest());
        string? Reason(LaunchManifest manifest) => rig.Verifier.Verify(manifest).Reason;

        Assert.True(rig.Verifier.Verify(signed).Ok);
        // The algorithm name is matched without regard to case.
        Assert.True(rig.Verifier.Verify(signed with { Algorithm = "ED25519" }).Ok);
        // Each case breaks a single condition, so the other checks would pass. A non-base64
        // signature yields "Invalid signature" rather than an exception.
        Assert.Equal("Missing signature", Reason(signed with { Signature = null }));
        Assert.Equal("Unsupported signature algorithm", Reason(signed with { Algorithm = "rsa" }));
        Assert.Equal("Public key not configured", Reason(signed with { KeyId = "other" }));
        Assert.Equal("Invalid signature", Reason(signed with { Signature = "not base64!" }));
        Assert.Equal("Invalid signature", Reason(signed with { Fields = signed.Fields with { Port = 2303 } }));
        // This manifest is freshly signed, so only its past expiry can be rejected.
        Assert.Equal("Manifest expired", Reason(rig.Sign(JoinRig.Manifest(DateTimeOffset.UtcNow.AddSeconds(-1)))));
        // Here the parameterless verifier returns "Invalid signature" rather than "Public key not
        // configured", so it holds a key for this id, and that key does not match the rig's random
        // one.
        Assert.Equal("Invalid signature", new ManifestVerifier().Verify(signed with { KeyId = "taldano-production-1" }).Reason);
    }
}
