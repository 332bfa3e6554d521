/*
 * Persists the server catalogue as a JSON file, by default in the local application data folder.
 * One save takes a plain list and uses the source-generated serializer. The other streams a
 * CompactServerCatalogue row by row through Utf8JsonWriter. Both write to a ".tmp" sibling first,
 * then copy it over the cache and delete it. Loading always goes through CatalogueJsonStreamReader
 * into the compact form, and LoadAsync then expands that into a list. The snapshot records wrap
 * the loaded data with its save time, and each has an Empty instance.
 */
using Launcher.Core.Models;
using System.Text.Json;

namespace Launcher.Infrastructure;

public sealed class ServerCatalogueCache
{
    private readonly string _cachePath;

    public ServerCatalogueCache(string? cachePath = null)
    {
        _cachePath = cachePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZPlatform",
            "servers-cache.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
    }

    public string CachePath => _cachePath;

    public async Task SaveAsync(IReadOnlyList<ServerSummary> servers, CancellationToken ct = default)
    {
        var document = new CatalogueCacheWriteDocument(DateTimeOffset.UtcNow, servers);
        // Writing to the temporary file first means a failure mid-serialization leaves the
        // existing cache file unchanged.
        var tmp = _cachePath + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, document, InfrastructureJsonContext.Default.CatalogueCacheWriteDocument, ct);
            await stream.FlushAsync(ct);
        }
        // The copy overwrites the existing cache, and only then is the temporary file removed.
        File.Copy(tmp, _cachePath, true);
        File.Delete(tmp);
    }

    public async Task SaveAsync(CompactServerCatalogue catalogue, CancellationToken ct = default)
    {
        var tmp = _cachePath + ".tmp";
        await using (var stream = File.Create(tmp))
        await using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("SavedAt", DateTimeOffset.UtcNow);
            writer.WriteNumber("Total", catalogue.Count);
            writer.WriteStartArray("Servers");
            for (var index = 0; index < catalogue.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                catalogue.WriteJson(writer, index);
                // Periodic flushing bounds how much JSON the writer buffers; it fires at index
                // 2000, 4000 and so on, and the index > 0 guard skips the first row.
                if (index > 0 && index % 2000 == 0) await writer.FlushAsync(ct);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            // The writer is flushed before the stream so that all buffered JSON reaches the file
            // before the copy.
            await writer.FlushAsync(ct);
            await stream.FlushAsync(ct);
        }
        File.Copy(tmp, _cachePath, true);
        File.Delete(tmp);
    }

    public async Task<CatalogueCacheSnapshot> LoadAsync(CancellationToken ct = default)
    {
        var compact = await LoadCompactAsync(ct);
        // ToList materializes every compact row as a ServerSummary, so this load costs more memory
        // than LoadCompactAsync.
        return new CatalogueCacheSnapshot(compact.Catalogue.ToList(), compact.SavedAt);
    }

    public async Task<CompactCatalogueCacheSnapshot> LoadCompactAsync(CancellationToken ct = default)
    {
        // A missing cache is not an error and yields the shared empty snapshot.
        if (!File.Exists(_cachePath)) return CompactCatalogueCacheSnapshot.Empty;
        await using var stream = File.OpenRead(_cachePath);
        // Estimate a row ceiling from the cached document's byte size
        // (~300 bytes per row), capped at one million rows.
        var maximumRows = (int)Math.Min(1_000_000L, stream.Length / 300L);
        var document = await CatalogueJsonStreamReader.ReadAsync(stream, maximumRows, null, ct);
        // Unlike a missing file, a file without the server array is treated as corrupt and throws.
        if (!document.FoundCatalogueArray)
            throw new JsonException("Catalogue cache did not contain a server array.");
        return new CompactCatalogueCacheSnapshot(document.Catalogue, document.SavedAt);
    }

}

/// <summary>
/// A mutable document shape with a save time and a server list that defaults to empty.
/// </summary>
public sealed class CatalogueCacheDocument
{
    public DateTimeOffset SavedAt { get; set; }
    public List<ServerSummary> Servers { get; set; } = [];
}

/// <summary>
/// Document written by the list-based cache save.
/// </summary>
public sealed record CatalogueCacheWriteDocument(
    DateTimeOffset SavedAt,
    IReadOnlyList<ServerSummary> Servers);

public sealed record CatalogueCacheSnapshot(
    IReadOnlyList<ServerSummary> Servers,
    DateTimeOffset? SavedAt)
{
    /// <summary>
    /// Shared empty instance with a null SavedAt, meaning that no save time is known.
    /// </summary>
    public static CatalogueCacheSnapshot Empty { get; } = new(Array.Empty<ServerSummary>(), null);
    public bool IsEmpty => Servers.Count == 0;
}

public sealed record CompactCatalogueCacheSnapshot(
    CompactServerCatalogue Catalogue,
    DateTimeOffset? SavedAt)
{
    /// <summary>
    /// Returned by LoadCompactAsync when no cache file exists; SavedAt is null.
    /// </summary>
    public static CompactCatalogueCacheSnapshot Empty { get; } = new(new CompactServerCatalogue(0), null);
    public bool IsEmpty => Catalogue.Count == 0;
}
