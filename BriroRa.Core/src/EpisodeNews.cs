namespace BriroRa.Core;

/// <summary>
/// Which series have episodes you haven't seen yet. Xtream serves no release
/// dates, so <c>added</c> (when the file landed in the playlist) is the
/// newest signal there is: a series you've watched before counts as new when the
/// provider added to it after your last session on it, and an episode counts as
/// unseen when it was added after that session and you never started it. Nothing
/// is stored - the recorded progress already timestamps both the watermark and
/// what was seen.
/// </summary>
public static class EpisodeNews {
    /// <summary>Series with unseen episodes, most recently watched first.</summary>
    /// <param name="limit">Cap on the result.</param>
    public static IReadOnlyList<(CatalogItem Item, DateTimeOffset LastWatched)> Candidates(
        IEnumerable<WatchProgress> progress, IEnumerable<CatalogItem> catalog,
        Func<CatalogItem, bool> include, int limit = 12) {
        // Ordinal keys; TryAdd keeps the first catalog entry when a series key repeats.
        var current = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
        foreach (var item in catalog)
            if (item.Kind == MediaKind.Series)
                current.TryAdd(item.Key, item);

        // The watermark is the newest Updated across all progress rows of the series. A series
        // gone from the catalog or rejected by include drops out. Added of zero or less means
        // unknown and counts as new rather than hiding the series.
        return progress.Where(p => p.Item.Kind == MediaKind.Series)
            .GroupBy(p => p.Item.Key)
            .Select(g => (Key: g.Key, LastWatched: g.Max(p => p.Updated)))
            .Where(x => current.TryGetValue(x.Key, out var i) && include(i)
                        && (i.Added <= 0 || DateTimeOffset.FromUnixTimeSeconds(i.Added) > x.LastWatched))
            .OrderByDescending(x => x.LastWatched)
            .Take(limit)
            .Select(x => (Item: current[x.Key], x.LastWatched))
            .ToArray();
    }

    /// <summary>Episodes the provider added after the last watch and that no saved
    /// progress of this series names, ordered by season and number.</summary>
    public static IReadOnlyList<Episode> Unseen(IEnumerable<Episode> episodes,
        IEnumerable<WatchProgress> progress, string seriesKey, DateTimeOffset lastWatched) {
        // Any progress row naming an episode marks it started, whatever its age.
        var started = progress.Where(p => p.Item.Key == seriesKey && p.Episode is not null)
                              .Select(p => p.Episode!.Id)
                              .ToHashSet(StringComparer.Ordinal);
        // Whole seconds: an episode added in the same second as the last watch is not unseen. An
        // Added of zero or less is never unseen, unlike in Candidates.
        var since = lastWatched.ToUnixTimeSeconds();
        return episodes.Where(e => e.Added > since && !started.Contains(e.Id))
                       .OrderBy(e => e.Season)
                       .ThenBy(e => e.Number)
                       .ToArray();
    }
}
