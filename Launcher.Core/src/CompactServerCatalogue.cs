using System.Collections;
using System.Text.Json;
using Launcher.Core.Json;

namespace Launcher.Core.Models;

/// <summary>
/// A server list sized up front for large catalogues, written row by row to the cache.
/// </summary>
public sealed class CompactServerCatalogue : IReadOnlyList<ServerSummary>
{
    private readonly List<ServerSummary> _items;

    public CompactServerCatalogue(int capacity)
    {
        _items = new List<ServerSummary>(capacity);
    }

    public int Count => _items.Count;

    public ServerSummary this[int index] => _items[index];

    public void Add(ServerSummary server) => _items.Add(server);

    /// <summary>
    /// Writes one row in the same JSON shape as a serialized <see cref="ServerSummary"/>.
    /// </summary>
    public void WriteJson(Utf8JsonWriter writer, int index) =>
        JsonSerializer.Serialize(writer, _items[index], CoreJsonContext.Default.ServerSummary);

    public IEnumerator<ServerSummary> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
