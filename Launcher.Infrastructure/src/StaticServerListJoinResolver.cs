/*
 * Looks up a server id in the locally cached catalogue and wraps the matching row's endpoint in a
 * LaunchManifest.
 */
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Last-known-good join data: the saved server catalogue. Manifests built here are unsigned and
/// carry no mods.
/// </summary>
public sealed class StaticServerListJoinResolver
{
    private readonly ServerCatalogueCache _cache;

    public StaticServerListJoinResolver(ServerCatalogueCache? cache = null)
    {
        _cache = cache ?? new ServerCatalogueCache();
    }

    public async Task<LaunchManifest?> ResolveAsync(string serverId, CancellationToken ct = default)
    {
        var snapshot = await _cache.LoadCompactAsync(ct);
        // Matching is ordinal, so ids that differ only in case do not match; the first matching
        // row wins.
        var server = snapshot.Catalogue.FirstOrDefault(item => string.Equals(item.Id, serverId, StringComparison.Ordinal));
        // A missing row and a row without an endpoint both give null.
        if (server?.Endpoint is not { } endpoint)
            return null;

        // MaxValue means the manifest never expires. The null signature fields make
        // ManifestVerifier report it as missing a signature.
        return new LaunchManifest(
            server.Id,
            server.GameId,
            new LaunchManifestFields(endpoint.Host, endpoint.Port, null, []),
            DateTimeOffset.MaxValue,
            null,
            null,
            null);
    }
}
