/*
 * Defines the catalog sort orders, the per-view browse state that the card grid reads and writes,
 * and two orderings. Primary turns an item into one ascending numeric key. Sort orders an item
 * sequence with LINQ and breaks ties by clean name under the current culture ignoring case, then
 * by key ordinally.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// The catalogue orders, in the order of the sort box's options: newest first, title, year, rating.
internal enum CatalogSort { Added, Title, Year, Rating }

internal sealed class CatalogBrowseState
{
    public string CategoryId { get; set; } = "";
    public string Search { get; set; } = "";
    public CatalogSort Sort { get; set; }
    /// <summary>
    /// Vertical scroll offset, saved by the grid and reapplied on restore.
    /// </summary>
    public double Offset { get; set; }
    /// <summary>
    /// Stays 0 until the first layout; while it is 0, the grid does not re-anchor a reflow.
    /// </summary>
    public int Columns { get; set; }
    /// <summary>
    /// Key of the last focused card; null means nothing to refocus.
    /// </summary>
    public string? FocusKey { get; set; }
}

/// Stable ordering for catalog items; missing values sort last.
internal static class CatalogOrdering
{
    /// <summary>
    /// Unparsable years and years outside 1800 to 9999 give 0, which sorts after every real year in
    /// descending order. For example "1999" gives 1999, while "1700" gives 0.
    /// </summary>
    private static int Year(CatalogItem item) =>
        int.TryParse(item.Year, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value is >= 1800 and <= 9999 ? value : 0;

    /// <summary>
    /// Only a decimal point is allowed, so text with a sign, whitespace or separators fails and
    /// counts as 0.
    /// </summary>
    private static double Rating(CatalogItem item) =>
        double.TryParse(Ratings.Normalize(item.Rating), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// The primary, lowest-to-highest, sort key. Absence is represented as the
    /// highest value; ratings use a one-decimal numeric scale.
    internal static long Primary(CatalogItem item, CatalogSort sort, bool unnamed) => sort switch
    {
        CatalogSort.Title => unnamed ? 1 : 0,
        CatalogSort.Year => -Year(item),
        CatalogSort.Rating => -(long)Math.Round(Rating(item) * 10),
        _ => -Math.Max(0L, item.Added),
    };

    /// <summary>
    /// Descending orders keep missing values, scored 0, at the end. Title puts blank names after
    /// named ones because false orders before true.
    /// </summary>
    internal static CatalogItem[] Sort(IEnumerable<CatalogItem> items, CatalogSort sort) => sort switch
    {
        CatalogSort.Title => items
            .OrderBy(i => string.IsNullOrWhiteSpace(i.CleanName))
            .ThenBy(i => i.CleanName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(i => i.Key, StringComparer.Ordinal).ToArray(),
        CatalogSort.Year => items.OrderByDescending(Year)
            .ThenBy(i => i.CleanName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(i => i.Key, StringComparer.Ordinal).ToArray(),
        CatalogSort.Rating => items.OrderByDescending(Rating)
            .ThenBy(i => i.CleanName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(i => i.Key, StringComparer.Ordinal).ToArray(),
        _ => items.OrderByDescending(i => Math.Max(0L, i.Added))
            .ThenBy(i => i.CleanName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(i => i.Key, StringComparer.Ordinal).ToArray()
    };
}
