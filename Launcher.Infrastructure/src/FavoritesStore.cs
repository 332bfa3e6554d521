/*
 * Two small JSON file stores hold lists of server ids under the local application data folder, or
 * under a caller-supplied path. Both serialize through InfrastructureJsonContext and rewrite the
 * whole file on each save. FavoritesStore treats ids as an unordered set. RecentServersStore keeps
 * them ordered most-recent-first and capped at 20. Neither store holds ids in memory between
 * calls, so every operation reads or writes the file.
 */
using System.Text.Json;

namespace Launcher.Infrastructure;

public sealed class FavoritesStore
{
    private readonly string _path;

    public FavoritesStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZPlatform", "favorites.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<HashSet<string>> LoadAsync(CancellationToken ct = default)
    {
        // A missing file, or a file holding JSON null, loads as an empty set.
        if (!File.Exists(_path)) return [];
        var raw = await File.ReadAllTextAsync(_path, ct);
        var values = JsonSerializer.Deserialize<List<string>>(raw, InfrastructureJsonContext.Default.ListString) ?? [];
        // Duplicates in the file collapse, and the order written by SaveAsync is not kept.
        return values.ToHashSet();
    }

    public async Task SaveAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        // Distinct keeps the first occurrence of each id in its original order.
        var json = JsonSerializer.Serialize(ids.Distinct().ToList(), InfrastructureJsonContext.Default.ListString);
        await File.WriteAllTextAsync(_path, json, ct);
    }
}

public sealed class RecentServersStore
{
    private readonly string _path;

    public RecentServersStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZPlatform", "recent.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<List<string>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return [];
        var raw = await File.ReadAllTextAsync(_path, ct);
        return JsonSerializer.Deserialize<List<string>>(raw, InfrastructureJsonContext.Default.ListString) ?? [];
    }

    /// <summary>
    /// Load, modify and rewrite: adding "a" to [b, a, c] gives [a, b, c], because the old entry is
    /// removed before the id is placed at the front.
    /// </summary>
    public async Task AddAsync(string serverId, CancellationToken ct = default)
    {
        var values = await LoadAsync(ct);
        values.Remove(serverId);
        values.Insert(0, serverId);
        // With 21 entries after the insert, the oldest one at the end is dropped.
        if (values.Count > 20) values = values.Take(20).ToList();
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(values, InfrastructureJsonContext.Default.ListString), ct);
    }

    /// <summary>
    /// Replace the recent-server list with the supplied ordering (most recent
    /// first), deduplicated and trimmed to the same 20-entry window
    /// AddAsync enforces.
    /// </summary>
    public async Task SaveAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        // Distinct runs before Take, so the result holds up to 20 unique ids, not 20 entries minus
        // duplicates.
        var values = ids.Distinct().Take(20).ToList();
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(values, InfrastructureJsonContext.Default.ListString), ct);
    }
}
