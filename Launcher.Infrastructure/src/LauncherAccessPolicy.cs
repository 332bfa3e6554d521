namespace Launcher.Infrastructure;

/// <summary>
/// The games this launcher may join; Full covers every game it supports.
/// </summary>
public sealed class LauncherAccessPolicy
{
    private readonly HashSet<string> _gameIds;

    private LauncherAccessPolicy(params string[] gameIds)
    {
        _gameIds = new HashSet<string>(gameIds, StringComparer.OrdinalIgnoreCase);
    }

    public static LauncherAccessPolicy Full { get; } = new("dayz", "arma3");

    public void EnsureGameAccess(string gameId)
    {
        if (!_gameIds.Contains(gameId))
            throw new InvalidOperationException($"This launcher does not support the game '{gameId}'.");
    }
}
