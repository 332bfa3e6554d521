// Joins a server from a deep link the way the launcher does: launcher.example <api base url> <deep link>
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Infrastructure;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Launcher.Example <api base url> <deep link>");
    // The exit codes are 2 for wrong usage, 1 for a bad link or a failed join, and 0 on success.
    return 2;
}

var settings = new LauncherSettingsStore();
var logger = new FileDiagnosticLogger();
var api = new PlatformApiClient(LauncherApiDefaults.Resolve());
// The default base URL is replaced here. An invalid argument throws ArgumentException before any
// request is made.
api.SetBaseUrl(args[0]);

await LauncherInstallAnalytics.ReportOnceAsync(api);
var update = await new ReleaseUpdater(api, logger).CheckForUpdatesAsync();
Console.WriteLine(update.IsUpdateAvailable
    ? $"Update {update.LatestVersion} available (current {update.CurrentVersion}): {update.Notes} {update.DownloadUrl}"
    : $"No update (current {update.CurrentVersion}, latest {update.LatestVersion ?? "unknown"}): {update.Notes}");

// The link passes through two steps: the product profile normalizes it, then the parser checks it.
// Only a link that yields a server id goes on.
var link = LauncherProductProfile.Current.NormalizeExternalLaunchUri(args[1]);
if (!DeepLinkParser.TryNormalizeLaunchUri(link, out var serverUri) || !DeepLinkParser.TryParseServerId(serverUri, out var serverId))
{
    Console.Error.WriteLine($"Not a server link: {args[1]}");
    return 1;
}

// This runs before the launch is attempted, whatever the launch's outcome.
await new RecentServersStore().AddAsync(serverId);
// ForceWorkshopDownloads is passed as a delegate, so the setting is read when the orchestrator
// calls it rather than now.
var orchestrator = new GameLaunchOrchestrator(
    api,
    new ManifestVerifier(),
    [new GameLaunchAdapter("dayz", settings), new GameLaunchAdapter("arma3", settings)],
    new SafeProcessLauncher(logger),
    logger,
    installDetectors: [new SteamGameInstallDetector("dayz"), new SteamGameInstallDetector("arma3")],
    forceWorkshopDownloads: () => settings.Current.ForceWorkshopDownloads);
try
{
    var result = await orchestrator.LaunchServerAsync(serverId, settings.Current.ForceRealLaunch, new ConsoleProgress());
    Console.WriteLine($"Joining {serverId} at {result.ConnectSummary}");
    // With no session, no process was started, and the program returns without waiting.
    if (result.Session is { } session)
    {
        Console.WriteLine($"Game started (process {session.ProcessId}); waiting for it to exit");
        await session.Exited;
    }
    return 0;
}
catch (Exception ex)
{
    // The inner exception's message is printed as well when there is one.
    Console.Error.WriteLine($"Could not join {serverId}: {ex.Message} {ex.InnerException?.Message}");
    return 1;
}

internal sealed class ConsoleProgress : IProgress<WorkshopDownloadProgress>
{
    public void Report(WorkshopDownloadProgress value) => Console.WriteLine($"[{value.Phase}] {value.Message}");
}
