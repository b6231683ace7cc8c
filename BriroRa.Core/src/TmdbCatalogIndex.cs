namespace BriroRa.Core;

/// <summary>
/// TMDB -> playlist resolution: TMDB id first, then normalized title plus release
/// year compatibility. Year-bearing titles ("Dune (2021)") are decoded too.
/// </summary>
public sealed class TmdbCatalogIndex {
    private readonly Dictionary<string, CatalogItem> _byId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<CatalogItem>> _byName = new(StringComparer.Ordinal);

    public TmdbCatalogIndex(IEnumerable<CatalogItem> catalog) {
        foreach (var item in catalog) {
            // An empty TmdbId is never indexed by id; the first item wins on a duplicate kind:id.
            if (item.TmdbId.Length > 0)
                _byId.TryAdd($"{item.Kind}:{item.TmdbId}", item);
            // Kind is part of both keys, so a movie and a series with the same title never match
            // each other.
            var nameKey = $"{item.Kind}:{TextTools.MatchKey(item.Name)}";
            if (!_byName.TryGetValue(nameKey, out var list)) _byName[nameKey] = list = [];
            list.Add(item);
        }
    }

    public CatalogItem? Match(TmdbTitle title) {
        if (_byId.TryGetValue($"{title.Kind}:{title.Id}", out var exact)) return exact;
        // Distinct skips the second lookup when Name equals OriginalName.
        foreach (var name in new[] { title.Name, title.OriginalName }.Distinct()) {
            if (!_byName.TryGetValue($"{title.Kind}:{TextTools.MatchKey(name)}", out var matches)) continue;
            // A year-bearing playlist title counts as its year, not as a year-free name.
            var same = matches.FirstOrDefault(i => TmdbClient.CompatibleYear(
                i.Year.Length == 4 ? i.Year : TextTools.TitleYear(i.Name), title.Year));
            if (same is not null) return same;
        }
        return null;
    }
}
