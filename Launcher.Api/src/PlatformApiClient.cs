/*
 * Wraps an HttpClient to call the platform API. Each request URL is a path constant appended to a
 * base URL that SetBaseUrl validates and stores with no trailing slash. The GET calls share
 * GetAsync, which deserializes through a source-generated JsonTypeInfo. GetLaunchManifestAsync
 * reshapes the flat wire record into the core LaunchManifest, nesting the join fields under
 * LaunchManifestFields. ReportInstallAsync posts an analytics event and reports the outcome as a
 * bool instead of throwing on a bad status.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using Launcher.Core.Models;

namespace Launcher.Api;

/// <summary>
/// Client of the platform API. A GET answered 404 gives null; any other failure throws.
/// </summary>
public sealed class PlatformApiClient
{
    /// <summary>
    /// These paths are public so other code can reuse the same routes. The {0} in
    /// LaunchManifestPath is filled by string.Format with the escaped server id.
    /// </summary>
    public const string ConfigPath = "/api/launcher/config";
    public const string LatestReleasePath = "/api/launcher/releases/latest";
    public const string LaunchManifestPath = "/api/servers/{0}/launch-manifest";
    public const string AnalyticsEventsPath = "/api/analytics/events";

    private readonly HttpClient _http;
    /// <summary>
    /// The constructor overwrites this at once through SetBaseUrl, so every request sees a
    /// validated, slash-trimmed base.
    /// </summary>
    private string _baseUrl = "";

    public PlatformApiClient(string baseUrl, HttpClient? http = null)
    {
        // A client built here gets a 30-second timeout, while a client passed in keeps its own
        // settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        SetBaseUrl(baseUrl);
    }

    public void SetBaseUrl(string baseUrl)
    {
        // Relative URLs and other schemes such as ftp are rejected. Because the throw comes before
        // the assignment, a failed call keeps the previous base URL.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException($"API base URL must be an absolute http or https URL: {baseUrl}", nameof(baseUrl));
        // Trimming matters because every path starts with '/': a base ending in '/' would
        // otherwise give '//' in the joined URL.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public Task<LauncherConfigDto?> GetConfigAsync(CancellationToken ct = default) =>
        GetAsync(ConfigPath, PlatformApiJsonContext.Default.LauncherConfigDto, ct);

    public Task<LauncherReleaseDto?> GetLatestReleaseAsync(CancellationToken ct = default) =>
        GetAsync(LatestReleasePath, PlatformApiJsonContext.Default.LauncherReleaseDto, ct);

    public async Task<LaunchManifest?> GetLaunchManifestAsync(string serverId, CancellationToken ct = default)
    {
        // Escaping keeps the id inside one path segment, so 'a/b' is sent as 'a%2Fb'.
        var path = string.Format(LaunchManifestPath, Uri.EscapeDataString(serverId));
        var dto = await GetAsync(path, PlatformApiJsonContext.Default.LaunchManifestDto, ct);
        if (dto is null)
            return null;
        // A missing mods list becomes an empty one, so the core model's Mods is never null.
        var mods = (dto.Mods ?? []).Select(mod => new ModReference(mod.ExternalId, mod.Name)).ToList();
        return new LaunchManifest(
            dto.ServerId,
            dto.GameId,
            new LaunchManifestFields(dto.Host, dto.Port, dto.Password, mods),
            dto.ExpiresAt,
            dto.KeyId,
            dto.Algorithm,
            dto.Signature);
    }

    /// <summary>
    /// Posts the "install" analytics event; true when the server accepted it.
    /// </summary>
    public async Task<bool> ReportInstallAsync(string gameId, string launcherVersion, string platform, CancellationToken ct = default)
    {
        var body = new AnalyticsEventRequestDto("install", gameId, launcherVersion, platform);
        // Only the status code is used; the response is disposed when the method returns.
        using var response = await _http.PostAsJsonAsync(_baseUrl + AnalyticsEventsPath, body, PlatformApiJsonContext.Default.AnalyticsEventRequestDto, ct);
        return response.IsSuccessStatusCode;
    }

    private async Task<T?> GetAsync<T>(string path, JsonTypeInfo<T> type, CancellationToken ct) where T : class
    {
        using var response = await _http.GetAsync(_baseUrl + path, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        // A body that is the JSON literal null also yields null here, just as a 404 does.
        return await response.Content.ReadFromJsonAsync(type, ct);
    }
}
