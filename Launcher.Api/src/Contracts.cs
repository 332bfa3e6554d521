namespace Launcher.Api;

public sealed record LauncherConfigDto(LauncherFeaturesDto Features);

public sealed record LauncherFeaturesDto(bool WorkshopDownloads);

public sealed record LauncherReleaseDto(
    string Version,
    string? Notes,
    LauncherChangelogDto? Changelog,
    List<LauncherArtifactDto> Artifacts);

public sealed record LauncherChangelogDto(string? Summary);

public sealed record LauncherArtifactDto(string Platform, string Url, string? Sha256);

public sealed record ModReferenceDto(string ExternalId, string Name);

/// <summary>
/// Wire form of a launch manifest: the join fields flat beside the signature.
/// </summary>
public sealed record LaunchManifestDto(
    string ServerId,
    string GameId,
    string Host,
    int Port,
    string? Password,
    List<ModReferenceDto>? Mods,
    DateTimeOffset ExpiresAt,
    string? KeyId,
    string? Algorithm,
    string? Signature);

public sealed record AnalyticsEventRequestDto(string Event, string GameId, string LauncherVersion, string Platform);

// Listed in the JSON context for the catalogue endpoints, which this client does not call.
public sealed record PaginatedServersDto;

public sealed record ServerDto;

public sealed record ServerRefreshDto;

public sealed record ServerHistoryDto;

public sealed record ServerIntelligenceDto;
