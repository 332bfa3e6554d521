/*
 * Sends the install report until one succeeds, using the store's marker file to skip the network
 * call once the server has accepted a report.
 */
using Launcher.Api;

namespace Launcher.Infrastructure;

public static class LauncherInstallAnalytics
{
    public static async Task ReportOnceAsync(
        PlatformApiClient api,
        LauncherInstallAnalyticsStore? store = null,
        CancellationToken ct = default)
    {
        var marker = store ?? new LauncherInstallAnalyticsStore();
        if (marker.IsReported) return;
        try
        {
            // A combined build reports under the fixed id "combined" instead of reading Current,
            // which would throw before a game is selected.
            var game = LauncherProductProfile.IsCombinedRuntime ? "combined" : LauncherProductProfile.Current.GameId;
            if (await api.ReportInstallAsync(game, LauncherVersion.Current,
                Core.Platform.LauncherHostPlatform.Current.ArtifactPlatform, ct))
            {
                await marker.MarkReportedAsync(ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* analytics only; startup never waits on or retries per-launch network */ }
    }
}
