/*
 * xUnit tests for catalogue search, the workshop mod plan and the catalogue cache. Rows are built
 * with Make.Server, giving only the fields each test needs, and cache files live in a TempDir. The
 * search tests pin down how free-text terms match, how views order results, how the type, slot and
 * verified filters narrow rows, and how a result cap is applied. The plan test checks counts and
 * size arithmetic. The cache tests round-trip both the list and compact save formats, and tell a
 * missing file apart from one without a Servers array.
 */
using System.Text.Json;
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Tests;

public class CatalogueSearchTests
{
    /// <summary>
    /// With an empty set, no row is promoted as a favourite.
    /// </summary>
    private static readonly HashSet<string> NoFavorites = [];

    private static string[] Ids(IEnumerable<ServerSummary> servers) => servers.Select(server => server.Id).ToArray();

    [Fact]
    public void Terms_match_at_a_token_start_within_one_field_and_the_host_by_substring()
    {
        ServerSummary[] servers =
        [
            Make.Server("a", name: "Alpha de_dust2"),
            Make.Server("b", name: "Bravo", map: "livonia", host: "play.bravo-hosting.net"),
        ];

        // 'dust' starts a token inside 'de_dust2', while 'ust' in the next check appears only
        // mid-token and finds nothing.
        Assert.Equal(["a"], Ids(CatalogueSearch.Filter(servers, "dust", NoFavorites)));
        Assert.Empty(CatalogueSearch.Filter(servers, "ust", NoFavorites));
        // The terms sit in different fields, name and map, so the row is not matched.
        Assert.Empty(CatalogueSearch.Filter(servers, "bravo livonia", NoFavorites));
        // Case and surrounding spaces in the query are ignored.
        Assert.Equal(["b"], Ids(CatalogueSearch.Filter(servers, "  LIVONIA ", NoFavorites)));
        // The host is matched by plain substring, even when the match starts mid-word.
        Assert.Equal(["b"], Ids(CatalogueSearch.Filter(servers, "avo-host", NoFavorites)));
    }

    [Fact]
    public void All_view_puts_favourites_first_and_Recent_view_keeps_recent_order_only()
    {
        ServerSummary[] servers = [Make.Server("a", players: 5), Make.Server("b", players: 50), Make.Server("c", players: 10)];

        // Sorted by players, b (50) would lead, but the favourite a (5) comes first and b and c
        // follow by player count.
        var all = CatalogueSearch.Filter(servers, null, new HashSet<string> { "a" }, [], new CatalogueFilter(CatalogueView.All, CatalogueSort.Players));
        // The unknown id 'gone' is dropped, the repeated 'a' appears once, and b, which is not in
        // the recent list, is excluded.
        var recent = CatalogueSearch.Filter(servers, null, NoFavorites, ["gone", "a", "c", "a"], new CatalogueFilter(CatalogueView.Recent, CatalogueSort.Players));

        Assert.Equal(["a", "b", "c"], Ids(all));
        Assert.Equal(["a", "c"], Ids(recent));
    }

    [Fact]
    public void Server_type_slot_and_verified_filters()
    {
        ServerSummary[] servers =
        [
            Make.Server("vanilla", players: 10, verified: true),
            Make.Server("flagged", modded: true, players: 60),
            Make.Server("counted", mods: 3, maxPlayers: 0),
        ];
        string[] Run(CatalogueFilter filter) => Ids(CatalogueSearch.Filter(servers, null, NoFavorites, [], filter));
        var any = new CatalogueFilter(CatalogueView.All, CatalogueSort.Name);

        // counted is left out even though its Modded flag is unset, because it has mods.
        Assert.Equal(["vanilla"], Run(any with { ServerType = CatalogueServerType.Vanilla }));
        // Modded covers both the Modded flag and a nonzero mod count. Rows come in name order
        // because the filter sorts by Name.
        Assert.Equal(["counted", "flagged"], Run(any with { ServerType = CatalogueServerType.Modded }));
        // counted, with MaxPlayers 0, has no free slot.
        Assert.Equal(["vanilla"], Run(any with { HasAvailableSlots = true }));
        Assert.Equal(["vanilla"], Run(any with { VerifiedOnly = true }));
    }

    [Fact]
    public void MaxResults_keeps_the_best_rows_in_display_order()
    {
        // Rows s1 to s6 have 1 to 6 players.
        var servers = Enumerable.Range(1, 6).Select(players => Make.Server($"s{players}", players: players)).ToArray();

        // An empty query matches every row. Capped at 2, the two rows with the most players
        // remain, highest first.
        Assert.Equal(["s6", "s5"], Ids(CatalogueSearch.Filter(servers, "", NoFavorites, maxResults: 2)));
    }
}

public class WorkshopModPlanTests
{
    /// <summary>
    /// Only the state and the size estimate vary between items; the other fields are fixed values.
    /// </summary>
    private static WorkshopModPlanItem Item(WorkshopModPlanState state, long? estimate) =>
        new("1", "mod", state, 0, estimate, "", 0);

    [Fact]
    public void Counts_sizes_and_disk_space()
    {
        WorkshopModPlanItem[] items =
        [
            Item(WorkshopModPlanState.Installed, 100),
            Item(WorkshopModPlanState.Missing, 200),
            Item(WorkshopModPlanState.NeedsUpdate, 300),
            Item(WorkshopModPlanState.Missing, null),
            Item(WorkshopModPlanState.NeedsUpdate, 0),
            Item(WorkshopModPlanState.Missing, -5),
            Item(WorkshopModPlanState.Unsupported, 1000),
        ];
        var plan = new WorkshopModPlan(items, null);

        // Of 7 items, 1 is installed, 3 are missing, 2 need an update and 1 is unsupported.
        Assert.Equal((7, 1, 3, 2, 1), (plan.RequiredCount, plan.InstalledCount, plan.MissingCount, plan.UpdateCount, plan.UnsupportedCount));
        // Only positive estimates of missing and updating items are summed: 200 + 300 = 500. The
        // installed 100 and unsupported 1000 are left out.
        Assert.Equal(500, plan.KnownPreparationBytes);
        // The null, 0 and -5 estimates count as unknown, giving 3.
        Assert.Equal(3, plan.UnknownPreparationSizeCount);
        Assert.True(plan.NeedsPreparation);
        // With AvailableDiskBytes null, the check passes.
        Assert.True(plan.HasEnoughKnownDiskSpace);
        // Exactly 500 bytes available is enough; 499 is not.
        Assert.True((plan with { AvailableDiskBytes = 500 }).HasEnoughKnownDiskSpace);
        Assert.False((plan with { AvailableDiskBytes = 499 }).HasEnoughKnownDiskSpace);
        Assert.False(WorkshopModPlan.Empty.NeedsPreparation);
    }
}

public class ServerCatalogueCacheTests
{
    /// <summary>
    /// Row c has no endpoint, so both round trips must keep a null Endpoint.
    /// </summary>
    private static readonly ServerSummary[] Rows =
        [Make.Server("a", players: 3), Make.Server("b", mods: 2), Make.Server("c") with { Endpoint = null }];

    [Fact]
    public async Task List_save_loads_back()
    {
        using var dir = new TempDir();
        var cache = new ServerCatalogueCache(dir.File("cache.json"));

        await cache.SaveAsync(Rows);
        var loaded = await cache.LoadAsync();

        // Record equality compares every field, including the nested endpoint record.
        Assert.Equal(Rows, loaded.Servers);
        Assert.NotNull(loaded.SavedAt);
    }

    [Fact]
    public async Task Compact_save_loads_back_every_row_and_the_save_time()
    {
        using var dir = new TempDir();
        var cache = new ServerCatalogueCache(dir.File("cache.json"));
        var catalogue = new CompactServerCatalogue(Rows.Length);
        foreach (var row in Rows) catalogue.Add(row);
        var before = DateTimeOffset.UtcNow;

        await cache.SaveAsync(catalogue);
        var loaded = await cache.LoadCompactAsync();

        // Rows are smaller than the cache's 300-byte estimate, so Total is above the pre-size cap.
        Assert.Equal(Rows, loaded.Catalogue);
        Assert.InRange(loaded.SavedAt!.Value, before, DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Missing_file_is_empty_and_a_file_without_servers_is_corrupt()
    {
        using var dir = new TempDir();
        var cache = new ServerCatalogueCache(dir.File("cache.json"));

        // A missing file gives the shared Empty snapshot instance rather than an exception.
        Assert.Same(CompactCatalogueCacheSnapshot.Empty, await cache.LoadCompactAsync());
        await File.WriteAllTextAsync(cache.CachePath, """{"SavedAt":"2026-01-01T00:00:00+00:00","Total":0}""");
        // The document has SavedAt and Total but no Servers array, so LoadAsync treats it as
        // corrupt.
        await Assert.ThrowsAsync<JsonException>(() => cache.LoadAsync());
    }
}
