/*
 * Shapes for catalogue rows and for the options that filter, sort and view them. ServerSummary is
 * the row that the catalogue cache writes and reads; a null Endpoint leaves a row with no address
 * to join. CatalogueFilter takes view and sort as required values, and its init-only properties
 * narrow the result.
 */
namespace Launcher.Core.Models;

public sealed record ServerEndpoint(string Host, int Port);

public sealed record ServerSummary(
    string Id,
    string GameId,
    string Name,
    string Map,
    string Region,
    ServerEndpoint? Endpoint,
    int Players,
    int MaxPlayers,
    int ModCount,
    bool Modded,
    bool Verified);

public sealed record ServerVisitSnapshot(string ServerId, string Name, DateTimeOffset VisitedAt);

public enum CatalogueView
{
    All,
    Favorites,
    Recent
}

public enum CatalogueSort
{
    Players,
    Name,
    Map,
    Region,
    Mods
}

/// <summary>
/// Any is the default value, 0, so a filter that leaves ServerType unset keeps both vanilla and
/// modded rows.
/// </summary>
public enum CatalogueServerType
{
    Any,
    Vanilla,
    Modded
}

public enum WorkshopModPlanState
{
    Installed,
    Missing,
    NeedsUpdate,
    Unsupported
}

/// <summary>
/// Blank GameId, Region and Map match every server.
/// </summary>
public sealed record CatalogueFilter(CatalogueView View, CatalogueSort Sort)
{
    /// <summary>
    /// An unset flag stays false and does not filter rows.
    /// </summary>
    public string? GameId { get; init; }
    public string? Region { get; init; }
    public string? Map { get; init; }
    public CatalogueServerType ServerType { get; init; }
    public bool HasPlayers { get; init; }
    public bool HasAvailableSlots { get; init; }
    public bool VerifiedOnly { get; init; }
}
