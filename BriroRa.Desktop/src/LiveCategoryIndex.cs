/*
 * Turns a source's categories, per-category counts, pinned and recent ids and a search query into
 * the flat row list a category picker shows. Build hides categories with no positive count. It
 * then either returns ranked search matches or, for an empty query, returns an all-categories row
 * followed by the Pinned, Recently chosen and Categories sections, each with a header. Query and
 * names both pass through Normalize, so accents, case and punctuation don't affect matching.
 */
using System.Text;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>The one search-and-pick representation of a source: the full category picker and the
/// compact one filter the same data, so wording, counts and ranking never diverge. The
/// sections keep their order and drop out when empty; "All categories" heads the empty-query list
/// and is absent while searching.</summary>
internal static class LiveCategoryIndex
{
    /// <summary>
    /// Id given to the all-categories row that heads the empty-query list.
    /// </summary>
    public const string All = "";

    public static IReadOnlyList<LiveCategoryEntry> Build(
        IReadOnlyList<Category> categories, IReadOnlyDictionary<string, int> counts,
        IReadOnlyList<string> pinned, IReadOnlyList<string> recent, string query)
    {
        // A category missing from counts gets 0 and is hidden, so every later counts[c.Id] lookup
        // on a visible category finds its key.
        var visible = categories.Where(c => counts.GetValueOrDefault(c.Id) > 0).ToArray();
        // "Café-Bar " becomes "cafe bar" and splits to ["cafe","bar"]; a query of only spaces or
        // punctuation yields no words and falls through to the sectioned list.
        var words = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0)
        {
            // Search results are flat, with no headers and no all row: zero-rank names drop out,
            // higher rank comes first, and ties go to the shorter name.
            return visible
                .Select(c => (c, rank: Rank(Normalize(c.Name), words)))
                .Where(x => x.rank > 0)
                .OrderByDescending(x => x.rank).ThenBy(x => x.c.Name.Length)
                .Select(x => Entry(x.c, counts, pinned))
                .ToArray();
        }
        // The all row's count sums only visible categories.
        var rows = new List<LiveCategoryEntry>
        {
            new(LiveCategoryRow.Item, All, L.T("Alle Kategorien", "All categories"),
                visible.Sum(c => counts[c.Id]), false),
        };
        // Category ids must be unique, or ToDictionary throws.
        var byId = visible.ToDictionary(c => c.Id);
        // A header is added only with at least one entry under it, so empty sections leave no
        // orphan header.
        void Section(string title, IEnumerable<Category> section)
        {
            var shown = section.ToArray();
            if (shown.Length == 0) return;
            rows.Add(new(LiveCategoryRow.Header, "", title, 0, false));
            rows.AddRange(shown.Select(c => Entry(c, counts, pinned)));
        }
        Section(L.T("Angeheftet", "Pinned"), pinned.Where(byId.ContainsKey).Select(id => byId[id]));
        // At most four recent ids are kept, after skipping hidden, pinned and adult-flagged ones,
        // so a pinned category never shows twice above the full list.
        Section(L.T("Zuletzt gewählt", "Recently chosen"), recent
            .Where(id => byId.ContainsKey(id) && !pinned.Contains(id) && !ContentFilter.IsAdultCategory(byId[id]))
            .Take(4).Select(id => byId[id]));
        Section(L.T("Kategorien", "Categories"), visible);
        return rows;
    }

    private static LiveCategoryEntry Entry(
        Category category, IReadOnlyDictionary<string, int> counts, IReadOnlyList<string> pinned) =>
        new(LiveCategoryRow.Item, category.Id, category.Name, counts[category.Id], pinned.Contains(category.Id));

    /// <summary>
    /// For "sports news uk": words ["sports","news"] give 3 (prefix), ["news","uk"] give 2 (each
    /// starts a token), ["ews"] gives 1 (substring), ["film"] gives 0.
    /// </summary>
    private static int Rank(string name, string[] words)
    {
        string phrase = string.Join(' ', words);
        if (name == phrase) return 4;
        if (name.StartsWith(phrase, StringComparison.Ordinal)) return 3;
        var tokens = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.All(w => tokens.Any(t => t.StartsWith(w, StringComparison.Ordinal)))) return 2;
        return words.All(w => name.Contains(w, StringComparison.Ordinal)) ? 1 : 0;
    }

    /// <summary>
    /// FormD splits accented letters into base letter plus combining mark, the marks are dropped,
    /// other non-alphanumerics become spaces, and space runs collapse: "Crème-Brûlée!" becomes
    /// "creme brulee".
    /// </summary>
    public static string Normalize(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var c in value.Normalize(NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
