namespace Launcher.Infrastructure;

/// <summary>
/// Resolves where <see cref="Api.PlatformApiClient"/> should point for the current launcher lineup.
/// </summary>
public static class LauncherApiDefaults
{
    /// <summary>
    /// Production discovery, the launcher command center, and compatibility endpoints.
    /// </summary>
    public const string ProductionApiBaseUrl = "https://api.gamehub.example";

    /// <summary>
    /// Resolves the launcher command-center origin: always <see cref="ProductionApiBaseUrl"/>,
    /// combined with the path constants in <see cref="Api.PlatformApiClient"/>.
    /// </summary>
    public static string Resolve()
    {
        // No environment or build switch is consulted, so every build talks to the production
        // origin.
        return ProductionApiBaseUrl;
    }
}
