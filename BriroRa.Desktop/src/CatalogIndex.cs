using System.Globalization;
using System.Runtime.CompilerServices;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// Immutable, account-independent sidecar for a catalog. It precomputes
/// searchable title keys, language tags and each item's rank under the
/// culture's case-insensitive title comparer, so filtering never repeats
/// normalization and sorting never repeats collation.
internal sealed class CatalogIndex
{
    /// <summary>
    /// Keyed by list identity and held weakly, so an index lives only as long as its catalog list.
    /// A changed list needs a new instance.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<CatalogItem>, CatalogIndex> Cache = new();
    private readonly string _culture;
    public string[] TitleKeys { get; }
    public string[][] Languages { get; }
    // Per-position flags and ranks used by Sort.
    private readonly bool[] _unnamed;
    private readonly int[] _nameRanks;

    private CatalogIndex(IReadOnlyList<CatalogItem> catalog, CultureInfo culture)
    {
        _culture = culture.Name;
        var count = catalog.Count;
        TitleKeys = new string[count];
        Languages = new string[count][];
        _unnamed = new bool[count];
        _nameRanks = new int[count];
        var names = new string[count];
        var keys = new string[count];
        var titleRank = new int[count];
        for (var i = 0; i < count; i++)
        {
            var item = catalog[i];
            TitleKeys[i] = TextTools.FullSearchKey(item.Name);
            Languages[i] = TextTools.LanguageTags(item.Name);
            names[i] = item.CleanName;
            keys[i] = item.Key;
            _unnamed[i] = string.IsNullOrWhiteSpace(names[i]);
            // The final tie-break on position makes the comparison total, so ranks are unique even
            // for duplicate name and key pairs.
            titleRank[i] = i; // identity order, sorted below
        }
        var comparer = StringComparer.Create(culture, true);
        Array.Sort(titleRank, (a, b) =>
        {
            var byName = comparer.Compare(names[a], names[b]);
            if (byName != 0) return byName;
            var byKey = string.CompareOrdinal(keys[a], keys[b]);
            return byKey != 0 ? byKey : a.CompareTo(b);
        });
        // Inverts the sorted order: _nameRanks[position] is that item's rank in title order.
        for (var r = 0; r < count; r++) _nameRanks[titleRank[r]] = r;
    }

    public static CatalogIndex? Ready(IReadOnlyList<CatalogItem> catalog, CultureInfo culture) =>
        Cache.TryGetValue(catalog, out var index) && index._culture == culture.Name ? index : null;

    public static CatalogIndex For(IReadOnlyList<CatalogItem> catalog, CultureInfo culture)
    {
        if (Ready(catalog, culture) is { } index) return index;
        index = new(catalog, culture);
        // Replaces an entry from a different culture. Concurrent builders can both construct an
        // index, and the last one stored wins.
        Cache.AddOrUpdate(catalog, index);
        return index;
    }

    /// Sorts items by the primary key, then by title rank; positions give each
    /// item's index in the catalog.
    public CatalogItem[] Sort(CatalogItem[] items, int[] positions, CatalogSort sort)
    {
        var keys = new (long Primary, int NameRank)[items.Length];
        // Each position must be the item's index in the same catalog this index was built from.
        // Rank breaks primary ties, matching CatalogOrdering.Sort's name-then-key order.
        for (var i = 0; i < items.Length; i++) keys[i] = (CatalogOrdering.Primary(items[i], sort, _unnamed[positions[i]]), _nameRanks[positions[i]]);
        var order = (CatalogItem[])items.Clone();
        // Sorts the clone by the key tuples, leaving the caller's array unchanged.
        Array.Sort(keys, order);
        return order;
    }

}
