/*
 * Turns a server id into a launched game process. It obtains a launch manifest, first from the
 * live API with signature verification and otherwise from the static server list, then checks game
 * access. Next it prepares workshop mods, builds a launch plan through the game's adapter,
 * overlays any detected local install, and hands the plan to the process launcher. Adapters,
 * workshop services and install detectors are keyed by game id without regard to case, and only
 * the adapter is required. When allowRealLaunch is false, missing mods, an undetected install or a
 * missing player name are reported or skipped instead of aborting.
 */
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

public sealed class GameLaunchOrchestrator
{
    private readonly PlatformApiClient _api;
    private readonly IManifestVerifier _verifier;
    private readonly IReadOnlyDictionary<string, IGameLaunchAdapter> _adapters;
    private readonly IReadOnlyDictionary<string, IWorkshopContentService> _workshop;
    private readonly IReadOnlyDictionary<string, IGameInstallDetector> _installDetectors;
    private readonly IProcessLauncher _processLauncher;
    private readonly IDiagnosticLogger _logger;
    private readonly Func<bool>? _forceWorkshopDownloads;
    private readonly LauncherAccessPolicy _accessPolicy;
    private readonly StaticServerListJoinResolver _staticJoinResolver;

    public GameLaunchOrchestrator(
        PlatformApiClient api,
        IManifestVerifier verifier,
        IEnumerable<IGameLaunchAdapter> adapters,
        IProcessLauncher processLauncher,
        IDiagnosticLogger logger,
        IEnumerable<IWorkshopContentService>? workshopServices = null,
        IEnumerable<IGameInstallDetector>? installDetectors = null,
        Func<bool>? forceWorkshopDownloads = null,
        LauncherAccessPolicy? accessPolicy = null,
        StaticServerListJoinResolver? staticJoinResolver = null)
    {
        _api = api;
        _verifier = verifier;
        // ToDictionary throws on duplicate keys, so two adapters whose GameId differ only in case,
        // such as "DayZ" and "dayz", make construction fail.
        _adapters = adapters.ToDictionary(a => a.GameId, StringComparer.OrdinalIgnoreCase);
        // A null sequence becomes an empty map, which turns off the workshop step (and, on the
        // next line, install detection) for every game.
        _workshop = (workshopServices ?? Array.Empty<IWorkshopContentService>()).ToDictionary(s => s.GameId, StringComparer.OrdinalIgnoreCase);
        _installDetectors = (installDetectors ?? Array.Empty<IGameInstallDetector>()).ToDictionary(d => d.GameId, StringComparer.OrdinalIgnoreCase);
        _processLauncher = processLauncher;
        _logger = logger;
        _forceWorkshopDownloads = forceWorkshopDownloads;
        _accessPolicy = accessPolicy ?? LauncherAccessPolicy.Full;
        _staticJoinResolver = staticJoinResolver ?? new StaticServerListJoinResolver();
    }

    public async Task<ServerLaunchResult> LaunchServerAsync(string serverId, bool allowRealLaunch, IProgress<WorkshopDownloadProgress>? workshopProgress = null, CancellationToken ct = default)
    {
        var (manifest, joinNotice) = await ResolveJoinManifestAsync(serverId, ct);
        // A notice arrives when a live manifest passed with only an advisory verification failure,
        // or when the static fallback was used; it is logged and also reported as a "warning"
        // progress entry with an empty workshop id and no percentage.
        if (!string.IsNullOrWhiteSpace(joinNotice))
        {
            _logger.Warn(joinNotice);
            workshopProgress?.Report(new WorkshopDownloadProgress(string.Empty, "warning", null, joinNotice));
        }
        // Access can only be checked here because the game id comes from the resolved manifest.
        _accessPolicy.EnsureGameAccess(manifest.GameId);

        if (!_adapters.TryGetValue(manifest.GameId, out var adapter))
        {
            throw new InvalidOperationException($"No launcher adapter is available for {DisplayGameName(manifest.GameId)}.");
        }

        if (_workshop.TryGetValue(manifest.GameId, out var workshop))
        {
            // The injected toggle or the environment variable set to exactly "1" enables downloads
            // outright; only when neither does is the remote configuration consulted.
            var downloadsEnabled = _forceWorkshopDownloads?.Invoke() == true
                || string.Equals(Environment.GetEnvironmentVariable("DAYZ_WORKSHOP_DOWNLOADS"), "1", StringComparison.Ordinal);
            if (!downloadsEnabled)
            {
                try
                {
                    var config = await _api.GetConfigAsync(ct);
                    downloadsEnabled = config?.Features.WorkshopDownloads == true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a cancellation the caller did not request,
                    // leaves downloadsEnabled false, so the launch goes on with the check-only
                    // path below.
                    _logger.Warn($"Workshop feature configuration unavailable; continuing with local defaults: {ex.Message}");
                }
            }

            if (downloadsEnabled)
            {
                await foreach (var progress in workshop.EnsureModsAsync(manifest.Fields.Mods, ct))
                {
                    workshopProgress?.Report(progress);
                    _logger.Info($"[workshop:{manifest.GameId}] {progress.Phase} {progress.WorkshopId} {progress.Message}");
                    // A "failed" phase always aborts, while "missing" aborts only a real launch,
                    // so a dry run streams through to the end.
                    if (progress.Phase == "failed")
                    {
                        throw new InvalidOperationException(progress.Message);
                    }
                    if (progress.Phase == "missing" && allowRealLaunch)
                    {
                        throw new InvalidOperationException(progress.Message);
                    }
                }
            }
            else
            {
                // Without downloads, mods are only checked, never fetched.
                var missing = await workshop.GetMissingModsAsync(manifest.Fields.Mods, ct);
                if (missing.Count > 0)
                {
                    // At most eight mods are named: with 11 missing, the first 8 are listed and "
                    // (+3 more)" is appended.
                    var names = string.Join(", ", missing.Take(8).Select(mod => $"{mod.Name} ({mod.ExternalId})"));
                    var more = missing.Count > 8 ? $" (+{missing.Count - 8} more)" : string.Empty;
                    var message = $"Missing {missing.Count} workshop mod(s): {names}{more}. Install or update them in Steam, then retry.";
                    workshopProgress?.Report(new WorkshopDownloadProgress(string.Empty, "missing", null, message));
                    _logger.Warn(message);
                    // In a dry run the message is reported and logged but the launch continues.
                    if (allowRealLaunch)
                    {
                        throw new InvalidOperationException(message);
                    }
                }
                else
                {
                    workshopProgress?.Report(new WorkshopDownloadProgress(string.Empty, "done", 100, "All required mods installed"));
                }
            }
        }

        // The plan is built only after mod handling, so a mod failure stops the launch before the
        // adapter runs.
        var plan = adapter.CreateLaunchConfiguration(manifest);

        if (_installDetectors.TryGetValue(manifest.GameId, out var detector))
        {
            var detected = await detector.DetectAsync(ct);
            if (detected is not null)
            {
                // Detected prefix arguments go in front of the adapter's arguments, so a prefix
                // [p1, p2] and plan arguments [a1] become [p1, p2, a1]; the executable and
                // working-directory hints are replaced by the detected paths.
                var arguments = detected.LaunchPrefixArguments is { Count: > 0 } prefix
                    ? prefix.Concat(plan.Arguments).ToList()
                    : plan.Arguments;
                plan = plan with
                {
                    ExecutableHint = detected.ExecutablePath,
                    WorkingDirectoryHint = detected.InstallPath,
                    Arguments = arguments
                };
            }
            else if (allowRealLaunch)
            {
                // Without a detected install a real launch stops here, while a dry run keeps the
                // adapter's own hints.
                var name = DisplayGameName(manifest.GameId);
                throw new InvalidOperationException($"A launchable {name} Steam installation was not found. Verify the game files and Steam installation, then retry.");
            }
        }

        if (allowRealLaunch && string.Equals(manifest.GameId, "dayz", StringComparison.OrdinalIgnoreCase))
        {
            // The check runs on the final arguments, detected prefix included, and matches
            // "-name=" case-sensitively.
            var playerNameConfigured = plan.Arguments.Any(argument => argument.StartsWith("-name=", StringComparison.Ordinal));
            if (!playerNameConfigured)
            {
                throw new InvalidOperationException("Set a player name in Settings before joining DayZ.");
            }
        }

        // The success line is logged only if LaunchAsync returns without throwing.
        var session = await _processLauncher.LaunchAsync(plan, allowRealLaunch, ct);
        _logger.Info($"Launch plan prepared for {DisplayGameName(manifest.GameId)} server {serverId}: {plan.ConnectSummary}");
        return new ServerLaunchResult(plan.ConnectSummary, session);
    }

    /// <summary>
    /// Tries the live manifest first: a verified one returns with no notice, and an expired
    /// manifest or an unconfigured public key is still accepted with a warning. Any other
    /// verification failure, a null result or an exception is kept in apiError and the static list
    /// is tried instead. If that also fails, both errors are wrapped together.
    /// </summary>
    private async Task<(LaunchManifest Manifest, string? JoinNotice)> ResolveJoinManifestAsync(string serverId, CancellationToken ct)
    {
        Exception? apiError = null;

        try
        {
            var signed = await _api.GetLaunchManifestAsync(serverId, ct);
            if (signed is not null)
            {
                var verification = _verifier.Verify(signed);
                if (verification.Ok)
                {
                    return (signed, null);
                }

                if (IsAdvisoryLiveVerificationFailure(verification.Reason))
                {
                    return (signed, BuildManifestWarning(verification.Reason));
                }

                apiError = new InvalidOperationException(verification.Reason ?? "Manifest verification failed");
            }
            else
            {
                apiError = new InvalidOperationException("No launch manifest returned");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation skips the fallback entirely; any other exception becomes the
            // live error.
            throw;
        }
        catch (Exception ex)
        {
            apiError = ex;
        }

        // Last-known-good fallback: when the live manifest lookup fails, derive a
        // launchable manifest from the static server list. The same manifest
        // verification and safe game launch adapters still apply.
        try
        {
            var staticManifest = await _staticJoinResolver.ResolveAsync(serverId, ct);
            if (staticManifest is null)
            {
                // Throwing inside the try hands this to the catch below, where it is paired with
                // the live error.
                throw new InvalidOperationException("Server is not present in the static server list");
            }

            var verification = _verifier.Verify(staticManifest);
            // The static list also tolerates unsupported, missing or invalid signatures, so
            // unsigned static entries can still launch; any other reason rejects the entry.
            if (!verification.Ok && !IsAdvisoryVerificationFailure(verification.Reason))
            {
                throw new InvalidOperationException(verification.Reason ?? "Static server-list join data is invalid");
            }

            var apiMessage = apiError?.Message;
            // For a live error "No launch manifest returned", the notice quotes that text in
            // parentheses; a blank message falls back to LastKnownGoodNotice.
            var notice = string.IsNullOrWhiteSpace(apiMessage) ? LastKnownGoodNotice : "DZC could not use the live signed join data (" + apiMessage + "). Joining from the last-known-good server list; server details may be stale.";
            return (staticManifest, notice);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not obtain safe join data from either the live API or the static server list.", new AggregateException(apiError ?? new InvalidOperationException("Live API join data unavailable"), ex));
        }
    }

    /// <summary>
    /// Reasons are compared as exact strings, so any reason worded differently by the verifier
    /// counts as fatal.
    /// </summary>
    private static bool IsAdvisoryVerificationFailure(string? reason)
        => reason is "Manifest expired" or "Unsupported signature algorithm" or "Missing signature" or "Public key not configured" or "Invalid signature";

    /// <summary>
    /// Only these two reasons let a live manifest through unverified.
    /// </summary>
    private static bool IsAdvisoryLiveVerificationFailure(string? reason)
        => reason is "Manifest expired" or "Public key not configured";

    /// <summary>
    /// A reason "Manifest expired" yields "...signed join data (Manifest expired). The server
    /// details..."; a null or blank reason omits the parentheses.
    /// </summary>
    private static string BuildManifestWarning(string? reason)
        => "DZC could not verify this server's signed join data" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : $" ({reason})") + ". The server details may be stale, changed, or misconfigured. Joining anyway using the launcher's safe allowlisted fields.";

    private const string LastKnownGoodNotice = "Live signed join data is unavailable. Joining from the last-known-good server list; server details may be stale.";

    /// <summary>
    /// Ids are matched without regard to case; an unknown id is returned exactly as given.
    /// </summary>
    private static string DisplayGameName(string gameId) => gameId.ToLowerInvariant() switch
    {
        "dayz" => "DayZ",
        "arma3" => "Arma 3",
        _ => gameId
    };
}
