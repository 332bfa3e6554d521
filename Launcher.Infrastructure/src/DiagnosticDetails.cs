/*
 * Immutable snapshot of launcher, runtime and system facts at one moment, including detected game
 * paths and whether Steam and DayZ were running.
 */
namespace Launcher.Infrastructure;

internal sealed record DiagnosticDetails(
    DateTimeOffset CreatedAt,
    string LauncherVersion,
    string ApiBaseUrl,
    string OperatingSystem,
    string OsArchitecture,
    string ProcessArchitecture,
    string Framework,
    string ExecutablePath,
    string ApplicationDirectory,
    string[] DetectedGamePaths,
    bool SteamRunning,
    bool DayZRunning);
