namespace Launcher.Api;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[System.Text.Json.Serialization.JsonSerializable(typeof(LauncherConfigDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LauncherReleaseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PaginatedServersDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ServerDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<ModReferenceDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ServerRefreshDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ServerHistoryDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ServerIntelligenceDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LaunchManifestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AnalyticsEventRequestDto))]
internal partial class PlatformApiJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
