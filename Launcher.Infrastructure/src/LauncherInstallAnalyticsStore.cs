/*
 * Keeps a marker file whose existence alone records that the install report was sent; its contents
 * are only a UTC timestamp.
 */
namespace Launcher.Infrastructure;

public sealed class LauncherInstallAnalyticsStore
{
    private const string MarkerFileName = "install-analytics.reported";
    private readonly string _path;

    public LauncherInstallAnalyticsStore(string? path = null)
    {
        _path = path ?? Path.Combine(ResolveDirectory(), MarkerFileName);
    }

    public bool IsReported => File.Exists(_path);

    public async Task MarkReportedAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, DateTimeOffset.UtcNow.ToString("O"), ct);
    }

    /// <summary>
    /// Combined builds use a fixed DZCLauncher folder under local app data because no game profile
    /// exists before selection.
    /// </summary>
    private static string ResolveDirectory() =>
        LauncherProductProfile.IsCombinedRuntime
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DZCLauncher")
            : LauncherProductProfile.Current.DataDirectory;
}
