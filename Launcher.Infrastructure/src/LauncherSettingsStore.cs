/*
 * Loads and saves launcher settings as JSON through a source-generated serializer context, and
 * keeps the last loaded or saved value in Current. The constructor reads the file synchronously,
 * so Current is usable as soon as the object exists. LoadAsync refreshes Current. SaveAsync writes
 * through a temporary file, then replaces Current and raises Changed. Read failures produce
 * default settings instead of exceptions.
 */
using System.Text.Json;

namespace Launcher.Infrastructure;

public sealed class LauncherSettingsStore
{
    private readonly string _path;
    private LauncherSettings _current;

    public LauncherSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(LauncherProductProfile.Current.DataDirectory, "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _current = LoadSync();
    }

    public LauncherSettings Current => _current;

    public event Action? Changed;

    /// <summary>
    /// Does not touch Current. A missing, unreadable or malformed file, or a JSON null literal, all
    /// yield a fresh default instance.
    /// </summary>
    public LauncherSettings LoadSync()
    {
        try
        {
            if (!File.Exists(_path))
                return new LauncherSettings();
            return JsonSerializer.Deserialize(File.ReadAllText(_path), LauncherSettingsJsonContext.Default.LauncherSettings) ?? new LauncherSettings();
        }
        catch
        {
            return new LauncherSettings();
        }
    }

    /// <summary>
    /// Unlike LoadSync, this always replaces Current, even with defaults after a failure, and it
    /// never raises Changed. The bare catch also swallows cancellation, which then resets Current
    /// to defaults.
    /// </summary>
    public async Task<LauncherSettings> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_path))
            {
                _current = new LauncherSettings();
                return _current;
            }

            await using var stream = File.OpenRead(_path);
            var loaded = await JsonSerializer.DeserializeAsync(stream, LauncherSettingsJsonContext.Default.LauncherSettings, ct);
            _current = loaded ?? new LauncherSettings();
            return _current;
        }
        catch
        {
            _current = new LauncherSettings();
            return _current;
        }
    }

    /// <summary>
    /// The directory is created again in case it was removed after construction. If serialization
    /// fails or is cancelled, only the .tmp file is affected and the real file keeps its old
    /// contents. Current is updated, and Changed raised, only after the copy succeeds.
    /// </summary>
    public async Task SaveAsync(LauncherSettings settings, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, settings, LauncherSettingsJsonContext.Default.LauncherSettings, ct);
            await stream.FlushAsync(ct);
        }
        File.Copy(tmp, _path, overwrite: true);
        File.Delete(tmp);
        _current = settings;
        Changed?.Invoke();
    }
}
