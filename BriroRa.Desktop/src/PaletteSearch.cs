using System.Globalization;
using System.Text;
using BriroRa.Core;

namespace BriroRa.Desktop;

internal sealed record PaletteEntry(
    PaletteSection Section,
    string Title,
    string Detail,
    string Key,
    string Icon,
    CatalogItem? Item = null,
    Func<Task>? Run = null,
    bool Adult = false);

internal readonly record struct PaletteQuery(string Text, string[] Tokens, string Compact)
{
    // Lowercase, whitespace-collapse and strip diacritics so that "film" and "Fïlm" rank the same way.
    public static PaletteQuery Parse(string text)
    {
        var normal = PaletteSearch.Fold(text);
        // An empty fold yields no tokens, and Score returns 0 before it reads them.
        var tokens = normal.Length == 0 ? Array.Empty<string>() : normal.Split(' ');
        return new(normal, tokens, normal.Replace(" ", "", StringComparison.Ordinal));
    }
}

// Catalogue search for the command palette: every catalogue item becomes one entry whose
// search key is its folded name and title.
internal static class PaletteSearch
{
    // Letters and digits lowercased; every other run of characters collapses to one space and
    // diacritics drop.
    public static string Fold(string text)
    {
        var folded = new StringBuilder(text.Length);
        // ß has no decomposed form, so it is spelled out before FormD splits accented letters into
        // base letter plus combining mark.
        var normal = text.Replace("ß", "ss", StringComparison.Ordinal).Normalize(NormalizationForm.FormD);

        for (var i = 0; i < normal.Length; i++)
        {
            var c = normal[i];

            // Combining marks from FormD are dropped without a space, so "ï" folds to "i" while
            // punctuation turns into a word break.
            if (char.IsLetterOrDigit(c)) folded.Append(char.ToLowerInvariant(c));
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark
                && folded.Length > 0 && folded[^1] != ' ') folded.Append(' ');
        }

        return folded.ToString().TrimEnd();
    }

    // All-token containment, weighted toward word-start hits. `compact` compares the space-stripped
    // needle so both 'Sky Uno/skyuno' typings meet in one entry.
    public static int Score(string key, PaletteQuery query)
    {
        if (query.Text.Length == 0) return 0;
        if (key == query.Text) return 1000;
        if (key.StartsWith(query.Text, StringComparison.Ordinal))
            return key[query.Text.Length] == ' ' ? 950 : 900;
        if (key.Contains(" " + query.Text, StringComparison.Ordinal)) return 800;

        var wordStarts = 0;

        foreach (var token in query.Tokens)
            if (key.StartsWith(token, StringComparison.Ordinal)
                || key.Contains(" " + token, StringComparison.Ordinal)) wordStarts++;
            else if (!key.Contains(token, StringComparison.Ordinal))
                return ContainsIgnoringSpaces(key, query.Compact) ? 100 : -1;

        // Every token occurs somewhere. 400 when the whole folded query also appears as one run,
        // 200 when the tokens are only scattered.
        if (wordStarts != query.Tokens.Length)
            return key.Contains(query.Text, StringComparison.Ordinal) ? 400 : 200;

        return 600;
    }

    // Scan over the folded key that skips spaces: 'flogspe' must name Flogspels.
    private static bool ContainsIgnoringSpaces(string key, string compact)
    {
        for (var start = 0; start < key.Length; start++)
        {
            if (key[start] == ' ') continue;
            var matched = 0;

            // Spaces in the key are skipped on both sides of the comparison, so "sky uno" in the
            // key meets the compact needle "skyuno".
            for (var i = start; i < key.Length && matched < compact.Length; i++)
            {
                if (key[i] == ' ') continue;
                if (key[i] != compact[matched]) break;
                matched++;
            }

            if (matched == compact.Length) return true;
        }

        return false;
    }

    public static int Limit(PaletteSection section) => section switch
    {
        PaletteSection.Navigation => 4,
        PaletteSection.Actions => 3,
        _ => 5
    };

    // Top N per section, and a blank query lists every non-catalogue entry. Empty sections are
    // omitted so headers don't float.
    public static (PaletteSection Section, PaletteEntry[] Hits)[] Search(
        IReadOnlyList<PaletteEntry> entries, string text, bool adult,
        System.Threading.CancellationToken ct = default)
    {
        var query = PaletteQuery.Parse(text);

        // One bucket per section value, indexed by the enum's integer value; this assumes those
        // values run from 0 without gaps.
        var buckets = new List<(PaletteEntry Entry, int Score)>[Enum.GetValues<PaletteSection>().Length];

        for (var i = 0; i < entries.Count; i++)
        {
            // Cancellation is checked once every 4096 entries, including the first, so a stale
            // search stops early without paying for a check on every item.
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            var entry = entries[i];
            if (entry.Adult && !adult) continue;
            // A blank query hides catalogue items and keeps only commands, which all score 0 and
            // stay in their original order.
            if (query.Text.Length == 0 && entry.Item is not null) continue;
            var score = Score(entry.Key, query);
            if (score < 0) continue;
            (buckets[(int)entry.Section] ??= new()).Add((entry, score));
        }

        // Sections rank by their best hit, then by section.
        return buckets
            .Select((hits, section) => (Section: (PaletteSection)section, Hits: hits is null
                ? []
                : query.Text.Length == 0 ? hits.ToArray()
                : hits.OrderByDescending(h => h.Score).ThenBy(h => h.Entry.Title.Length)
                    .ThenBy(h => h.Entry.Title, StringComparer.CurrentCultureIgnoreCase)
                    .Take(Limit((PaletteSection)section)).ToArray()))
            .Where(group => group.Hits.Length != 0)
            .OrderByDescending(group => group.Hits[0].Score)
            .ThenBy(group => group.Section < PaletteSection.Navigation)
            .ThenBy(group => group.Section)
            .Select(group => (group.Section, Hits: group.Hits.Select(h => h.Entry).ToArray()))
            .ToArray();
    }

    // Built from a catalogue snapshot: key fields only. Entries are flagged adult here and
    // filtered per search, because the toggle can change while an indexer runs off the UI thread.
    public static IEnumerable<PaletteEntry> Index(
        MediaKind kind, IReadOnlyList<CatalogItem> items, IReadOnlyList<Category>? categories)
    {
        var adult = categories?
            .Where(ContentFilter.IsAdultCategory)
            .Select(c => c.Id)
            .ToHashSet();
        // DistinctBy keeps the first category for each Id, so a repeated Id cannot make
        // ToDictionary throw.
        var names = (categories ?? []).DistinctBy(c => c.Id)
            .ToDictionary(c => c.Id, c => c.Name.Trim());
        var section = kind is MediaKind.Movie ? PaletteSection.Movies
            : kind is MediaKind.Live ? PaletteSection.Channels : PaletteSection.Series;

        foreach (var item in items)
        {
            var title = item.DisplayName;
            if (title.Length == 0) continue;
            if (kind is MediaKind.Live && TextTools.IsSeparator(item.Name)) continue; // dividers aren't channels

            // Provider category names ship on each item; the category list fills in the rest.
            var category = item.CategoryName.Length > 0 ? item.CategoryName.Trim()
                : names.GetValueOrDefault(item.CategoryId) ?? "";

            // The bare Name joins the key so a term scores even when the DisplayName renders it
            // differently. Folding happens once per item.
            var foldedName = Fold(TextTools.CleanTitle(item.Name));
            var foldedTitle = Fold(title);

            yield return new(section, title,
                string.Join(" · ", new[] { item.Year, category }.Where(part => part.Length > 0)),
                foldedName.Length == 0 || foldedName == foldedTitle ? foldedTitle : $"{foldedName} {foldedTitle}",
                kind is MediaKind.Live ? "tv" : "episodes", item,
                Adult: adult?.Contains(item.CategoryId) != false
                    || ContentFilter.IsAdult(item, []));
        }
    }
}
