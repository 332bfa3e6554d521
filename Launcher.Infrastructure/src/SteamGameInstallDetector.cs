/*
 * Fixes a game's Steam folder and executable name at construction. Each DetectAsync then builds a
 * list of library roots, starting with the Steam root and adding every quoted "path" value found
 * in libraryfolders.vdf. The first library that contains steamapps/common/<folder>/<executable> is
 * returned. The Steam root comes from the registry on Windows and from the user's home folder on
 * other systems.
 */
using System.Text.RegularExpressions;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Microsoft.Win32;

namespace Launcher.Infrastructure;

/// <summary>
/// Finds a game under the Steam root or any library listed in its steamapps/libraryfolders.vdf.
/// </summary>
public sealed class SteamGameInstallDetector : IGameInstallDetector
{
    private readonly string _folder;
    private readonly string _executable;
    private readonly string? _steamRoot;

    /// <summary>
    /// The id is trimmed and lowercased before matching, so ' DayZ ' is accepted.
    /// </summary>
    public SteamGameInstallDetector(string gameId, string? steamRoot = null)
    {
        (_folder, _executable) = gameId.Trim().ToLowerInvariant() switch
        {
            "dayz" => ("DayZ", "DayZ_x64.exe"),
            "arma3" => ("Arma 3", "arma3_x64.exe"),
            _ => throw new ArgumentOutOfRangeException(nameof(gameId), gameId, "Game must be either dayz or arma3.")
        };
        // GameId keeps the caller's string as given, untrimmed.
        GameId = gameId;
        _steamRoot = steamRoot ?? DefaultSteamRoot();
    }

    public string GameId { get; }

    public async Task<DetectedGameInstall?> DetectAsync(CancellationToken cancellationToken)
    {
        // On Windows, a missing registry key or value leaves the root null, so nothing is
        // detected.
        if (string.IsNullOrWhiteSpace(_steamRoot))
            return null;

        var libraries = new List<string> { _steamRoot };
        var vdf = Path.Combine(_steamRoot, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
        {
            var text = await File.ReadAllTextAsync(vdf, cancellationToken);
            // The pattern captures the quoted text after "path" and allows backslash escapes
            // inside it. The vdf stores backslashes doubled, so a captured D:\\Steam becomes
            // D:\Steam; other escapes stay as written.
            foreach (Match match in Regex.Matches(text, "\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase))
                libraries.Add(match.Groups[1].Value.Replace("\\\\", "\\"));
        }

        // Libraries are probed in list order, Steam root first, so the root wins when several
        // libraries hold the game.
        foreach (var library in libraries)
        {
            var installPath = Path.Combine(library, "steamapps", "common", _folder);
            var executablePath = Path.Combine(installPath, _executable);
            if (File.Exists(executablePath))
                return new DetectedGameInstall(installPath, executablePath, null);
        }

        return null;
    }

    private static string? DefaultSteamRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            return key?.GetValue("SteamPath") as string;
        }

        // The path is returned even when it does not exist; DetectAsync then finds no vdf and no
        // executable.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "steam");
    }
}
