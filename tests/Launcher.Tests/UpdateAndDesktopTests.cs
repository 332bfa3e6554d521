/*
 * Covers release update checks, file logging and Unix desktop integration. ReleaseUpdaterTests
 * serves a release document through StubHandler and checks which artifact is chosen.
 * DiagnosticsTests reads the log lines back. DesktopIntegrationTests temporarily point HOME or
 * PATH at a temp folder, so handler files and link opening land there. Those tests run serially
 * because environment variables are process-wide.
 */
using System.Net;
using Launcher.Api;
using Launcher.Core.Platform;
using Launcher.Infrastructure;

namespace Launcher.Tests;

public class ReleaseUpdaterTests
{
    /// <summary>
    /// The host's own platform string, so two artifacts match and the choice between them depends
    /// on the product.
    /// </summary>
    private static readonly string Platform = LauncherHostPlatform.Current.ArtifactPlatform;

    /// <summary>
    /// Two artifacts match this platform and one belongs to another; the expected pick is the third
    /// entry, with hash cc. The $$ prefix keeps single braces literal for the JSON and interpolates
    /// only {{...}}.
    /// </summary>
    private static string Release(string summary) => $$"""
        {"version":"v1.2.0","notes":"plain notes","changelog":{"summary":"{{summary}}"},"artifacts":[
          {"platform":"{{Platform}}","url":"https://cdn.example/TALDANO-Launcher-Arma3-1.2.0.zip","sha256":"aa"},
          {"platform":"other-x64","url":"https://cdn.example/TALDANO-Launcher-DayZ-other.zip","sha256":"bb"},
          {"platform":"{{Platform}}","url":"https://cdn.example/TALDANO-Launcher-DayZ-1.2.0.zip","sha256":"cc"}]}
        """;

    [Fact]
    public async Task Check_picks_this_products_artifact_and_reports_errors()
    {
        var json = Release("summary");
        // An empty json switches the stub to 502 for the failure path.
        var handler = new StubHandler(_ => json == "" ? new HttpResponseMessage(HttpStatusCode.BadGateway) : StubHandler.Json(json));
        var api = new PlatformApiClient("http://api.test", new HttpClient(handler));
        using var dir = new TempDir();
        var logger = new FileDiagnosticLogger(dir.File("log"));

        // Current 1.1.9 against v1.2.0 is an update, and the changelog summary is preferred over
        // the plain notes.
        var update = await new ReleaseUpdater(api, logger, "1.1.9").CheckForUpdatesAsync();
        Assert.Equal((true, "v1.2.0", "summary", "https://cdn.example/TALDANO-Launcher-DayZ-1.2.0.zip", "cc"),
            (update.IsUpdateAvailable, update.LatestVersion, update.Notes, update.DownloadUrl, update.Sha256));
        Assert.False((await new ReleaseUpdater(api, logger, "1.2.0").CheckForUpdatesAsync()).IsUpdateAvailable);
        // A blank summary falls back to the plain notes field.
        json = Release(" ");
        Assert.Equal("plain notes", (await new ReleaseUpdater(api, logger, "1.1.9").CheckForUpdatesAsync()).Notes);

        json = "";
        var failed = await new ReleaseUpdater(api, logger, "1.1.9").CheckForUpdatesAsync();
        // On an HTTP failure the result reports no update, keeps the current version, and puts the
        // status code in Notes.
        Assert.Equal((false, "1.1.9"), (failed.IsUpdateAvailable, failed.CurrentVersion));
        Assert.Contains("502", failed.Notes);

        var requests = handler.Requests.Count;
        // ApplyUpdateAsync refuses on this host before any request is sent, as the unchanged
        // request count shows.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => new ReleaseUpdater(api, logger).ApplyUpdateAsync(update));
        Assert.Equal(requests, handler.Requests.Count);
    }
}

public class DiagnosticsTests
{
    [Fact]
    public void Logger_and_memory_checkpoint_write_their_lines()
    {
        using var dir = new TempDir();
        var logger = new FileDiagnosticLogger(dir.File("logs/launcher.log"));

        logger.Info("hello");
        logger.Warn("careful");
        logger.Error("failed", new InvalidOperationException("boom"));
        MemoryDiagnostics.Log(logger, "startup", MemoryDiagnostics.AllocatedBytes);

        var lines = File.ReadAllLines(dir.File("logs/launcher.log"));
        Assert.EndsWith("[INFO] hello", lines[0]);
        Assert.EndsWith("[WARN] careful", lines[1]);
        Assert.EndsWith("[ERROR] failed :: System.InvalidOperationException: boom", lines[2]);
        // Each line ends with its level tag; an error line appends the exception type and message
        // after ::, and the memory checkpoint reports working and allocated sizes in MiB.
        Assert.Matches(@"\[INFO\] Memory checkpoint=startup; working=[\d.]+MiB; .*; allocated=[\d.]+MiB$", lines[3]);
    }
}

/// <summary>
/// Disabling parallelisation keeps this collection from running alongside any other test
/// collection.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

/// <summary>Tests that point HOME or PATH at a temp folder.</summary>
[Collection("Environment")]
public class DesktopIntegrationTests
{
    /// <summary>
    /// Restores the previous value (null removes the variable) even when the action throws.
    /// </summary>
    private static void With(string name, string value, Action action)
    {
        var saved = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try { action(); }
        finally { Environment.SetEnvironmentVariable(name, saved); }
    }

    [Fact]
    public void Protocol_handlers_are_written_as_desktop_entries()
    {
        using var dir = new TempDir();
        var exe = dir.File("launcher");
        File.WriteAllText(exe, "");
        var applications = Path.Combine(dir.Root, ".local", "share", "applications");

        // In the Exec line, quotes, backticks and backslashes in the path are escaped, and %u is
        // appended for the URI.
        Assert.Contains("Exec=\"/opt/a \\\"b\\\" \\`c\\` \\\\d\" %u\n",
            ProtocolRegistrar.BuildLinuxDesktopEntry("/opt/a \"b\" `c` \\d", "dayzplatform", "Name"));
        With("HOME", dir.Root, () =>
        {
            // An application id containing a non-digit is refused and writes nothing, which is why
            // exactly two entries exist afterwards.
            Assert.True(ProtocolRegistrar.EnsureRegistered(exe));
            Assert.True(ProtocolRegistrar.EnsureDiscordApplicationRegistered("123456789012345678", exe));
            Assert.False(ProtocolRegistrar.EnsureDiscordApplicationRegistered("12345678901234567a", exe));
        });

        Assert.Contains("MimeType=x-scheme-handler/dayzplatform;", File.ReadAllText(Path.Combine(applications, "taldano-dayzplatform.desktop")));
        Assert.Contains($"Exec=\"{exe}\" %u", File.ReadAllText(Path.Combine(applications, "taldano-discord-123456789012345678.desktop")));
        Assert.Equal(2, Directory.GetFiles(applications).Length);
    }

    [Fact]
    public void Community_links_open_only_web_urls()
    {
        using var dir = new TempDir();
        var opened = dir.File("opened.txt");
        var opener = dir.File("xdg-open");
        // A fake xdg-open placed first on PATH appends every URL it receives to opened.txt.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        With("PATH", dir.Root + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), () =>
        {
            // Only the web URL may reach the opener; the file: URL must be dropped.
            LauncherCommunityLinks.OpenUrl("file:///etc/passwd");
            LauncherCommunityLinks.OpenUrl(LauncherCommunityLinks.HelpUrl);
        });

        // The opener may run after OpenUrl returns, so the test polls for up to five seconds, then
        // waits a little longer so a late second write would still show.
        for (var wait = 0; wait < 100 && !File.Exists(opened); wait++) Thread.Sleep(50);
        Thread.Sleep(100);
        Assert.Equal([LauncherCommunityLinks.HelpUrl], File.ReadAllLines(opened));
    }
}
