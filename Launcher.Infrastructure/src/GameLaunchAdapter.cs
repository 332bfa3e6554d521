using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Builds the command line that joins a server, from the manifest and the player's launch options
/// as they stand at each launch. The executable and folder are left to the install detector.
/// </summary>
public sealed class GameLaunchAdapter : IGameLaunchAdapter
{
    private readonly LauncherSettingsStore _settings;

    public GameLaunchAdapter(string gameId, LauncherSettingsStore settings)
    {
        GameId = gameId;
        _settings = settings;
    }

    public string GameId { get; }

    public StructuredLaunchConfiguration CreateLaunchConfiguration(LaunchManifest manifest)
    {
        var settings = _settings.Current;
        var fields = manifest.Fields;
        var arguments = new List<string>
        {
            $"-connect={fields.Host}",
            $"-port={fields.Port}",
            // Always present, even empty: see SafeProcessLauncher.
            $"-password={fields.Password}"
        };
        if (!string.IsNullOrWhiteSpace(settings.PlayerName))
            arguments.Add($"-name={settings.PlayerName}");
        if (!string.IsNullOrWhiteSpace(settings.ProfilesPath))
            arguments.Add($"-profiles={settings.ProfilesPath}");
        if (fields.Mods.Count > 0)
            arguments.Add("-mod=" + string.Join(';', fields.Mods.Select(mod => "@" + mod.Name)));
        if (settings.SkipIntro) arguments.Add("-skipIntro");
        if (settings.NoSplash) arguments.Add("-noSplash");
        if (settings.NoPause) arguments.Add("-noPause");
        if (settings.Windowed) arguments.Add("-window");
        if (settings.DoLogs) arguments.Add("-doLogs");
        return new StructuredLaunchConfiguration("", "", arguments, $"{fields.Host}:{fields.Port}");
    }
}
