/*
 * Checks the platform API for the latest launcher release and picks the artifact for the host
 * platform and current product. It reports availability only when such an artifact exists and the
 * release version is newer than the running one. Any failure during the check is logged and
 * returned as a not-available result carrying the exception message. Applying an update is
 * delegated to LauncherUpdateApplier and is allowed only on Windows. SetBaseUrl changes the shared
 * API client that later checks use.
 */
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Platform;

namespace Launcher.Infrastructure;

/// <summary>
/// Launcher update checker and platform artifact applier.
/// </summary>
public sealed class ReleaseUpdater : IUpdater
{
    private readonly PlatformApiClient _api;
    private readonly IDiagnosticLogger _logger;
    private readonly string _currentVersion;
    private readonly LauncherUpdateApplier _applier;

    public ReleaseUpdater(PlatformApiClient api, IDiagnosticLogger logger, string? currentVersion = null)
    {
        _api = api;
        _logger = logger;
        // Without an explicit version, comparisons use the running launcher's
        // LauncherVersion.Current.
        _currentVersion = currentVersion ?? LauncherVersion.Current;
        _applier = new LauncherUpdateApplier(logger);
    }

    public void SetBaseUrl(string baseUrl)
    {
        _api.SetBaseUrl(baseUrl);
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var release = await _api.GetLatestReleaseAsync(cancellationToken);
            if (release is null)
            {
                // The message fills the notes slot of UpdateCheckResult, in the same position the
                // release notes take on success.
                return new UpdateCheckResult(false, null, "No release metadata", null, _currentVersion, null);
            }

            var profile = LauncherProductProfile.Current;
            var artifactPlatform = LauncherHostPlatform.Current.ArtifactPlatform;
            // The product-specific marker in the artifact URL separates the DayZ and Arma 3
            // packages, which share a platform value; the platform and the URL are both matched
            // case-insensitively.
            var packageMarker = profile.IsArma3 ? "TALDANO-Launcher-Arma3-" : "TALDANO-Launcher-DayZ-";
            var artifact = release.Artifacts.FirstOrDefault(a =>
                string.Equals(a.Platform, artifactPlatform, StringComparison.OrdinalIgnoreCase)
                && a.Url.Contains(packageMarker, StringComparison.OrdinalIgnoreCase));
            if (artifact is null && profile.IsDayZ && string.Equals(artifactPlatform, "win-x64", StringComparison.OrdinalIgnoreCase))
            {
                // Backward compatibility only for already-published DayZ releases
                // that were unambiguous before package-name markers were added.
                // The Arma launcher must never fall back to that generic package.
                artifact = release.Artifacts
                    .FirstOrDefault(a => string.Equals(a.Platform, "win-x64", StringComparison.OrdinalIgnoreCase)
                                         && !a.Url.Contains("TALDANO-Launcher-Arma3-", StringComparison.OrdinalIgnoreCase));
            }

            // A newer release with no matching artifact still reports its version, but with
            // available false and a null URL and hash.
            var available = artifact is not null && LauncherVersion.IsNewer(release.Version, _currentVersion);
            _logger.Info($"Update check: product={profile.GameId} platform={artifactPlatform} current={_currentVersion} latest={release.Version} artifact={artifact?.Url ?? "none"} available={available}");
            // A non-blank changelog summary takes precedence; a blank or missing one falls back to
            // release.Notes.
            var notes = string.IsNullOrWhiteSpace(release.Changelog?.Summary)
                ? release.Notes
                : release.Changelog.Summary;
            return new UpdateCheckResult(
                available,
                release.Version,
                notes,
                artifact?.Url,
                _currentVersion,
                artifact?.Sha256);
        }
        catch (Exception ex)
        {
            // The catch covers every exception, including cancellation of the token, so cancelling
            // returns a result instead of throwing.
            _logger.Error("Update check failed", ex);
            return new UpdateCheckResult(false, null, ex.Message, null, _currentVersion, null);
        }
    }

    /// <summary>
    /// The platform check throws synchronously, before any Task is returned to the caller.
    /// </summary>
    public Task ApplyUpdateAsync(UpdateCheckResult update, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // In-place replacement of the running launcher is only supported on Windows.
        if (!LauncherHostPlatform.Current.IsWindows)
            throw new PlatformNotSupportedException(
                "Automatic in-place updates are currently Windows-only. Download the verified package and replace the application manually.");
        return _applier.ApplyAsync(update, progress, cancellationToken);
    }
}
