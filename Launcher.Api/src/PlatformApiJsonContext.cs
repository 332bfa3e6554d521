using System.Text.Json.Serialization;

namespace Launcher.Api;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(LauncherConfigDto))]
[JsonSerializable(typeof(LauncherReleaseDto))]
[JsonSerializable(typeof(PaginatedServersDto))]
[JsonSerializable(typeof(ServerDto))]
[JsonSerializable(typeof(List<ModReferenceDto>))]
[JsonSerializable(typeof(ServerRefreshDto))]
[JsonSerializable(typeof(ServerHistoryDto))]
[JsonSerializable(typeof(ServerIntelligenceDto))]
[JsonSerializable(typeof(LaunchManifestDto))]
[JsonSerializable(typeof(AnalyticsEventRequestDto))]
internal partial class PlatformApiJsonContext : JsonSerializerContext;
