/*
 * Decides which game identity the running launcher uses: storage folder, application id, protocol
 * scheme and display names. A built profile is read once from the entry assembly's metadata
 * attributes, with ForGame supplying the defaults, while a combined build has no identity until
 * SelectRuntimeGame stores one. Current returns the selected profile first, then the built one,
 * and throws for an unselected combined build, so callers must select a game before touching game
 * services.
 */
using System.Reflection;

namespace Launcher.Infrastructure;

/// <summary>
/// Runtime identity for a launcher package. The legacy DayZ package keeps its historic storage
/// for compatibility; newly split games get independent protocol, local-data, and Discord IDs.
/// </summary>
public sealed record LauncherProductProfile(
    string GameId,
    string GameDisplayName,
    string ProductName,
    string Subtitle,
    string ApplicationId,
    string StorageFolder,
    string ProtocolScheme,
    bool IsIsolatedGameBuild)
{
    public const string BrandExpansion = "Direct Zone Connect";

    /// <summary>
    /// Static initializers run in textual order; EntryMetadata must stay above BuiltProfile, which
    /// reads it during its own initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EntryMetadata = ReadEntryMetadata();
    private static readonly LauncherProductProfile BuiltProfile = ReadBuiltProfile();
    /// <summary>
    /// Null until SelectRuntimeGame stores a profile; nothing in this type resets it to null.
    /// </summary>
    private static LauncherProductProfile? _runtimeProfile;

    /// <summary>True when the single combined package must ask the player to choose a game first.</summary>
    public static bool IsCombinedRuntime =>
        string.Equals(Read(EntryMetadata, "LauncherCombinedBuild"), "true", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Environment.GetEnvironmentVariable("DZC_LAUNCHER_COMBINED"), "1", StringComparison.Ordinal);

    public static bool HasRuntimeGameSelection => _runtimeProfile is not null;

    /// <summary>
    /// The selected game for this process. A combined build has no startup identity until
    /// <see cref="SelectRuntimeGame"/> runs from its game-select page.
    /// </summary>
    public static LauncherProductProfile Current
    {
        get
        {
            if (_runtimeProfile is not null)
            {
                return _runtimeProfile;
            }

            // Reaching here in a combined build means no game has been chosen yet; returning
            // BuiltProfile would hand out the built identity in place of the player's choice.
            if (IsCombinedRuntime)
            {
                throw new InvalidOperationException(
                    "The Combined launcher must select DayZ or Arma 3 before game services are initialized.");
            }

            return BuiltProfile;
        }
    }

    public bool IsDayZ =>
        string.Equals(GameId, "dayz", StringComparison.OrdinalIgnoreCase);

    public bool IsArma3 =>
        string.Equals(GameId, "arma3", StringComparison.OrdinalIgnoreCase);

    public string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StorageFolder);

    public string NormalizeExternalLaunchUri(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri)
            || string.Equals(ProtocolScheme, "dayzplatform", StringComparison.OrdinalIgnoreCase))
        {
            return uri;
        }

        var websiteProtocol = ProtocolScheme + "://";
        return uri.StartsWith(websiteProtocol, StringComparison.OrdinalIgnoreCase)
            ? "dayzplatform://" + uri[websiteProtocol.Length..]
            : uri;
    }

    /// <summary>
    /// Selects the one-time DayZ/Arma 3 identity for a Combined package. This must run before the
    /// service provider, local data, or Discord client is initialized; a later switch requires an
    /// intentional relaunch.
    /// </summary>
    public static LauncherProductProfile SelectRuntimeGame(string gameId)
    {
        if (!IsCombinedRuntime)
        {
            throw new InvalidOperationException("Runtime game selection is only available to the Combined launcher.");
        }

        // Trimming and lowercasing let " Arma3 " select arma3; anything outside the two ids is
        // rejected before any state changes.
        var normalized = gameId.Trim().ToLowerInvariant();
        if (normalized is not ("dayz" or "arma3"))
        {
            throw new ArgumentOutOfRangeException(nameof(gameId), gameId, "Game must be either dayz or arma3.");
        }

        // Runtime selections are always isolated, so a combined build never uses the legacy
        // DayZPlatform storage.
        _runtimeProfile = ForGame(normalized, isolated: true);
        return _runtimeProfile;
    }

    /// <summary>
    /// Any id other than arma3, after trimming and lowercasing, yields the DayZ profile. With
    /// isolated false, each game falls back to the DZCLauncher application id and DayZPlatform
    /// storage, and an unisolated Arma 3 profile also uses the dayzplatform scheme.
    /// </summary>
    public static LauncherProductProfile ForGame(string gameId, bool isolated = true)
    {
        if (gameId.Trim().ToLowerInvariant() == "arma3")
        {
            return new LauncherProductProfile(
                "arma3",
                "Arma 3",
                "DZC Launcher — Arma 3",
                "Direct Zone Connect · Arma 3",
                isolated ? "DZCLauncher.Arma3" : "DZCLauncher",
                isolated ? "DZCLauncher.Arma3" : "DayZPlatform",
                isolated ? "arma3platform" : "dayzplatform",
                isolated);
        }

        return new LauncherProductProfile(
            "dayz",
            "DayZ",
            isolated ? "DZC Launcher — DayZ" : "DZC Launcher",
            "Direct Zone Connect · DayZ",
            isolated ? "DZCLauncher.DayZ" : "DZCLauncher",
            isolated ? "DZCLauncher.DayZ" : "DayZPlatform",
            "dayzplatform",
            isolated);
    }

    /// <summary>
    /// Builds the startup identity: LauncherGame picks the game, defaulting to dayz, and
    /// LauncherVariantBuild set to true marks it isolated.
    /// </summary>
    private static LauncherProductProfile ReadBuiltProfile()
    {
        var gameId = Read(EntryMetadata, "LauncherGame") ?? "dayz";
        var isolated = string.Equals(Read(EntryMetadata, "LauncherVariantBuild"), "true", StringComparison.OrdinalIgnoreCase);
        if (!isolated)
        {
            // A legacy build lets DZC_LAUNCHER_DEBUG_GAME force an isolated game identity.
            var debugGame = Environment.GetEnvironmentVariable("DZC_LAUNCHER_DEBUG_GAME")?.Trim();
            // Only dayz or arma3, ignoring case, overrides; the override also skips the metadata
            // field overrides below.
            if (string.Equals(debugGame, "dayz", StringComparison.OrdinalIgnoreCase)
                || string.Equals(debugGame, "arma3", StringComparison.OrdinalIgnoreCase))
            {
                return ForGame(debugGame, isolated: true);
            }
        }

        // Each metadata value that is present and not blank replaces the matching default; a
        // LauncherStorageFolder entry, for example, moves DataDirectory while the game id still
        // comes from LauncherGame.
        var defaults = ForGame(gameId, isolated);
        return defaults with
        {
            ProductName = Read(EntryMetadata, "LauncherProductName") ?? defaults.ProductName,
            Subtitle = Read(EntryMetadata, "LauncherSubtitle") ?? defaults.Subtitle,
            ApplicationId = Read(EntryMetadata, "LauncherApplicationId") ?? defaults.ApplicationId,
            StorageFolder = Read(EntryMetadata, "LauncherStorageFolder") ?? defaults.StorageFolder,
            ProtocolScheme = Read(EntryMetadata, "LauncherProtocolScheme") ?? defaults.ProtocolScheme,
        };
    }

    /// <summary>
    /// Without an entry assembly the dictionary is empty, so every Read returns null and the
    /// ForGame defaults apply. Keys match ignoring case.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadEntryMetadata()
    {
        return Assembly.GetEntryAssembly()?
                   .GetCustomAttributes<AssemblyMetadataAttribute>()
                   .ToDictionary(
                       attribute => attribute.Key,
                       attribute => attribute.Value,
                       StringComparer.OrdinalIgnoreCase)
               ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats missing, empty and whitespace-only values alike as null and trims the rest, so " true
    /// " still compares equal to true.
    /// </summary>
    private static string? Read(IReadOnlyDictionary<string, string> metadata, string key)
    {
        return metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
    }
}
