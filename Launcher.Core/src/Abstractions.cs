using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

public interface IDiagnosticLogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

public interface IProcessLauncher
{
    /// <summary>
    /// Returns null when no process was started (development mode).
    /// </summary>
    Task<ProcessLaunchSession?> LaunchAsync(
        StructuredLaunchConfiguration configuration,
        bool allowRealLaunch,
        CancellationToken cancellationToken = default);
}

public interface IUpdater
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    Task ApplyUpdateAsync(UpdateCheckResult update, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}

public sealed record UpdateCheckResult(
    bool IsUpdateAvailable,
    string? LatestVersion,
    string? Notes,
    string? DownloadUrl,
    string CurrentVersion,
    string? Sha256);

public interface IManifestVerifier
{
    ManifestVerificationResult Verify(LaunchManifest manifest);
}

public interface IGameLaunchAdapter
{
    string GameId { get; }

    StructuredLaunchConfiguration CreateLaunchConfiguration(LaunchManifest manifest);
}

/// <summary>
/// Fetches workshop mods for one game. No implementation ships with these libraries: the host
/// program hands one to the orchestrator (workshop content is fetched by Steam).
/// </summary>
public interface IWorkshopContentService
{
    string GameId { get; }

    IAsyncEnumerable<WorkshopDownloadProgress> EnsureModsAsync(IReadOnlyList<ModReference> mods, CancellationToken cancellationToken);

    Task<IReadOnlyList<ModReference>> GetMissingModsAsync(IReadOnlyList<ModReference> mods, CancellationToken cancellationToken);
}

public interface IGameInstallDetector
{
    string GameId { get; }

    Task<DetectedGameInstall?> DetectAsync(CancellationToken cancellationToken);
}
