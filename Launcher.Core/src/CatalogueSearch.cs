/*
 * Filters a server catalogue by game, view, search text and attribute filters, and returns at most
 * a capped number of matches in display order. The main Filter builds one display comparer and
 * streams each surviving item through a bounded priority queue that evicts the worst-ranked entry
 * once over the cap, then sorts what remains. Query splits the search into terms for word-prefix
 * matching on name, map and region, and matches the whole trimmed search as a substring of the
 * endpoint host. The short overload uses the All view sorted by players with no recents.
 */
namespace Launcher.Core.Models;

public static class CatalogueSearch
{
    public const int DefaultMaxResults = 400;

    public static IReadOnlyList<ServerSummary> Filter(
        IReadOnlyList<ServerSummary> catalogue,
        string? search,
        IReadOnlySet<string> favoriteIds,
        int maxResults = DefaultMaxResults)
    {
        return Filter(catalogue, search, favoriteIds, Array.Empty<string>(), new CatalogueFilter(CatalogueView.All, CatalogueSort.Players), maxResults);
    }

    public static IReadOnlyList<ServerSummary> Filter(
        IReadOnlyList<ServerSummary> catalogue,
        string? search,
        IReadOnlySet<string> favoriteIds,
        IReadOnlyList<string> recentIds,
        CatalogueFilter filter,
        int maxResults = DefaultMaxResults)
    {
        // Zero or negative caps become 1, so the queue always keeps at least one item.
        maxResults = Math.Max(1, maxResults);
        Query query = Query.Create(search);
        // Maps each id to its first index, so duplicates keep the earliest position: ["a","b","a"]
        // gives a→0, b→1, and lower ranks sort first.
        Dictionary<string, int> recentRanks = recentIds
            .Select((id, index) => (Id: id, Index: index))
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.Ordinal);
        Comparer<ServerSummary> displayComparer = Comparer<ServerSummary>.Create((left, right) =>
        {
            if (filter.View == CatalogueView.Recent)
            {
                // The indexer relies on the Recent view admitting only ids present in recentRanks;
                // the loop's Recent check enforces that.
                int byRecency = recentRanks[left.Id].CompareTo(recentRanks[right.Id]);
                if (byRecency != 0)
                {
                    return byRecency;
                }
            }
            else if (filter.View == CatalogueView.All
                     && favoriteIds.Contains(right.Id).CompareTo(favoriteIds.Contains(left.Id)) != 0)
            {
                // Comparing right's flag to left's puts favourites first: a favourite left and a
                // non-favourite right give false.CompareTo(true), which is -1.
                return favoriteIds.Contains(right.Id).CompareTo(favoriteIds.Contains(left.Id));
            }

            // Text sorts ascend case-insensitively; Mods and the default Players sort descend
            // because the operands are swapped.
            int primary = filter.Sort switch
            {
                CatalogueSort.Name => StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name),
                CatalogueSort.Map => StringComparer.OrdinalIgnoreCase.Compare(left.Map, right.Map),
                CatalogueSort.Region => StringComparer.OrdinalIgnoreCase.Compare(left.Region, right.Region),
                CatalogueSort.Mods => right.ModCount.CompareTo(left.ModCount),
                _ => right.Players.CompareTo(left.Players)
            };
            if (primary != 0)
            {
                return primary;
            }

            int byName = StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
            // The ordinal id tiebreak makes the order total, so equal names still sort the same
            // way each time.
            return byName != 0 ? byName : StringComparer.Ordinal.Compare(left.Id, right.Id);
        });
        // PriorityQueue dequeues its smallest element, so negating the display order puts the item
        // that would show last at the root. With a cap of 2 and player counts 10, 5 and 8, adding
        // 8 makes Count 3, and Dequeue drops 5.
        PriorityQueue<ServerSummary, ServerSummary> best = new(
            Comparer<ServerSummary>.Create((left, right) => -displayComparer.Compare(left, right)));
        foreach (ServerSummary item in catalogue)
        {
            if (!string.IsNullOrWhiteSpace(filter.GameId)
                && !string.Equals(item.GameId, filter.GameId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (filter.View == CatalogueView.Favorites && !favoriteIds.Contains(item.Id)) continue;
            if (filter.View == CatalogueView.Recent && !recentRanks.ContainsKey(item.Id)) continue;

            // The host check uses the whole raw search, not the individual terms.
            bool matchesSearch = query.IsEmpty
                || query.MatchesText(item.Name)
                || query.MatchesText(item.Map)
                || query.MatchesText(item.Region)
                || item.Endpoint is { } endpoint && query.MatchesHost(endpoint.Host);
            if (!matchesSearch) continue;

            if (!string.IsNullOrWhiteSpace(filter.Region)
                && !string.Equals(item.Region, filter.Region, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(filter.Map)
                && !string.Equals(item.Map, filter.Map, StringComparison.OrdinalIgnoreCase)) continue;

            // A server counts as modded if it is flagged modded or reports any mods.
            bool modded = item.Modded || item.ModCount > 0;
            if (filter.ServerType == CatalogueServerType.Vanilla && modded) continue;
            if (filter.ServerType == CatalogueServerType.Modded && !modded) continue;
            if (filter.HasPlayers && item.Players <= 0) continue;
            // When HasAvailableSlots is set, servers with a MaxPlayers of zero or less are
            // excluded.
            if (filter.HasAvailableSlots && (item.MaxPlayers <= 0 || item.Players >= item.MaxPlayers)) continue;
            if (filter.VerifiedOnly && !item.Verified) continue;
            best.Enqueue(item, item);
            if (best.Count > maxResults)
            {
                best.Dequeue();
            }
        }

        // UnorderedItems is in heap order, so the survivors need a full sort.
        List<ServerSummary> result = best.UnorderedItems.Select(item => item.Element).ToList();
        result.Sort(displayComparer);
        return result;
    }

    internal readonly record struct Query(string Raw, string[] Terms)
    {
        public bool IsEmpty => Terms.Length == 0;

        public static Query Create(string? search)
        {
            string raw = search?.Trim() ?? "";
            // A null separator array makes Split break on whitespace; a null or blank search
            // becomes an empty query that matches everything.
            return raw.Length == 0
                ? new Query("", Array.Empty<string>())
                : new Query(raw, raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        /// <summary>
        /// Every term must match within this one field: "de du" matches "de_dust".
        /// </summary>
        public bool MatchesText(string value)
        {
            foreach (string term in Terms)
            {
                if (!ContainsTokenPrefix(value, term)) return false;
            }

            return true;
        }

        public bool MatchesHost(string value) => Raw.Length > 0
            && value.Contains(Raw, StringComparison.OrdinalIgnoreCase);

        private static bool ContainsTokenPrefix(string value, string term)
        {
            ReadOnlySpan<char> needle = term.AsSpan();
            for (int index = 0; index < value.Length; index++)
            {
                // A match may start only at index 0 or after a non-letter-or-digit, so "ust" fails
                // against "de_dust".
                if (index > 0 && char.IsLetterOrDigit(value[index - 1])) continue;
                if (value.AsSpan(index).StartsWith(needle, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }
    }
}
