/*
 * Loads a saved catalogue by first buffering the whole stream in memory and then walking it with a
 * Utf8JsonReader, which needs one contiguous span and cannot await. Root properties are handled in
 * document order: SavedAt sets the timestamp, Total sizes the list only if it comes before
 * Servers, and Servers is deserialized row by row into a CompactServerCatalogue. Other properties
 * are skipped. Between rows the reader checks for cancellation and reports progress. The result
 * tells callers whether a Servers array was seen, so an empty list can be told apart from a
 * document without one.
 */
using System.Text.Json;
using Launcher.Core.Json;

namespace Launcher.Core.Models;

/// <summary>
/// FoundCatalogueArray is false when the root is not an object or no Servers array appeared;
/// Catalogue is then an empty list, not null.
/// </summary>
public sealed record CatalogueJsonReadResult(
    CompactServerCatalogue Catalogue,
    DateTimeOffset? SavedAt,
    bool FoundCatalogueArray);

/// <summary>
/// Reads a saved catalogue document: an object with SavedAt, an optional Total written before the
/// rows, and the Servers array.
/// </summary>
public static class CatalogueJsonStreamReader
{
    public static async Task<CatalogueJsonReadResult> ReadAsync(
        Stream stream,
        int maximumRows,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken);
        // GetBuffer returns the whole backing array, which can be longer than the data written, so
        // the span is cut to Length.
        return Read(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), maximumRows, progress, cancellationToken);
    }

    private static CatalogueJsonReadResult Read(ReadOnlySpan<byte> json, int maximumRows, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var reader = new Utf8JsonReader(json);
        DateTimeOffset? savedAt = null;
        CompactServerCatalogue? catalogue = null;
        // This stays 0 unless a Total property is read before Servers.
        var capacity = 0;
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            return new CatalogueJsonReadResult(new CompactServerCatalogue(0), null, false);

        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            var name = reader.GetString();
            // This moves onto the value. Each branch must leave the reader on that value's last
            // token, so the loop's next Read lands on a property name or the root's end.
            reader.Read();
            if (name == "SavedAt" && reader.TokenType == JsonTokenType.String)
            {
                // GetDateTimeOffset throws FormatException for a string that is not an ISO 8601
                // date.
                savedAt = reader.GetDateTimeOffset();
            }
            else if (name == "Total" && reader.TokenType == JsonTokenType.Number)
            {
                // Total only pre-sizes the list; rows beyond it are still read.
                capacity = Math.Clamp(reader.GetInt32(), 0, Math.Max(0, maximumRows));
            }
            else if (name == "Servers" && reader.TokenType == JsonTokenType.StartArray)
            {
                // For example, Total 1,000,000 with maximumRows 50,000 pre-sizes the list to
                // 50,000; a negative Total gives 0.
                catalogue = new CompactServerCatalogue(capacity);
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Deserialize leaves the reader on the row's closing token, so the next Read
                    // finds the next row or the array's end. A row that is JSON null is rejected.
                    catalogue.Add(JsonSerializer.Deserialize(ref reader, CoreJsonContext.Default.ServerSummary)
                                  ?? throw new JsonException("Catalogue row was null."));
                    // The count reported grows by one per row: 1, 2, 3 and so on.
                    progress?.Report(catalogue.Count);
                }
            }
            else
            {
                // This steps over unknown properties, and also over known names whose value has
                // the wrong token type, including whole nested objects or arrays.
                reader.Skip();
            }
        }

        return new CatalogueJsonReadResult(catalogue ?? new CompactServerCatalogue(0), savedAt, catalogue is not null);
    }
}
