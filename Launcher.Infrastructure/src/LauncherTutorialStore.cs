/*
 * Records completion of the beginner tutorial as a marker file in the data directory. Only the
 * file's existence is checked; the UTC timestamp written into it is never read. Renaming the
 * marker constant makes every earlier marker count as not completed.
 */
namespace Launcher.Infrastructure;

public sealed class LauncherTutorialStore
{
    private const string CurrentMarkerFileName = "tutorial-v4-beginner.complete";
    private readonly string _path;

    public LauncherTutorialStore(string? path = null)
    {
        _path = path ?? Path.Combine(LauncherProductProfile.Current.DataDirectory, CurrentMarkerFileName);
    }

    public bool IsCompleted => File.Exists(_path);

    public async Task MarkCompletedAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, DateTimeOffset.UtcNow.ToString("O"), ct);
    }
}
