/*
 * Defines the catalog records and adds helpers that normalize ratings and detect 4K labels.
 * CatalogItem derives its labels from these helpers and from Localization, so they switch with the
 * chosen language.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BriroRa.Core;

public enum MediaKind { Live, Movie, Series }

public sealed record Category(string Id, string Name, bool IsAdult = false)
{
    public override string ToString() => Name;
}

public sealed record CatalogItem(
    string Id, MediaKind Kind, string Name, string CategoryId, string Poster, string Extension = "mp4",
    string TmdbId = "", string Plot = "", string Backdrop = "", string Rating = "", string Year = "",
    int ArchiveDays = 0, long Added = 0, string EpgId = "", bool IsAdult = false,
    string CategoryName = "", string Resolution = "")
{
    /// <summary>
    /// Prefixing the kind keeps equal ids of different kinds apart, e.g. "Movie:42" and
    /// "Series:42".
    /// </summary>
    public string Key => $"{Kind}:{Id}";

    public string DisplayName => Name.Trim();
    public string CleanName => TextTools.CleanTitle(Name);

    /// <summary>4K/UHD label in the title, a qualifying category, or in the metadata.</summary>
    public bool Is4K => Kind is MediaKind.Movie && (MediaQuality.Is4K(Name) || MediaQuality.Is4K(CategoryName) || MediaQuality.Is4K(Resolution));
    /// <summary>
    /// Is4K is true only for movies, so only the default branch shows a 4K label.
    /// </summary>
    public string KindLabel => Kind switch
    {
        MediaKind.Series => Localization.T("Serie", "Series"),
        MediaKind.Live => "Live TV",
        _ => Is4K ? Localization.T("4K Film", "4K Movie") : Localization.T("Film", "Movie"),
    };
}

public static class Ratings
{
    /// <summary>IPTV APIs expose either xx.x or x.x (five-based): compare and display on a 10 basis.</summary>
    public static string Normalize(string rating, string fiveBased = "")
    {
        var value = ParseInvariant(rating);
        // An out-of-range primary value falls back to the five-based one, doubled, so ("0", "4")
        // gives "8.0", "7,5" gives "7.5", and ("12", "") gives "".
        if (value is <= 0 or > 10)
        {
            var five = ParseInvariant(fiveBased);
            value = five is > 0 and <= 5 ? five * 2 : 0;
        }
        return value is > 0 and <= 10 ? value.ToString("0.0", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// Whitespace is trimmed and commas become dots because only a decimal point is allowed, so a
    /// sign fails to parse and yields 0.
    /// </summary>
    internal static double ParseInvariant(string value) =>
        double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) ? number : 0;
}

public static partial class MediaQuality
{
    /// <summary>
    /// The label must be bounded by non-letter, non-digit characters, so "Ultra-HD" and "3840x2160"
    /// match but "Movie4K" does not.
    /// </summary>
    [GeneratedRegex(@"(?:^|[^\p{L}\p{N}])(?:4\s?K|UHD|2160p?|Ultra[\s.-]*HD|3840\s*[x×]\s*2160|4096\s*[x×]\s*2160)(?:$|[^\p{L}\p{N}])", RegexOptions.IgnoreCase)]
    private static partial Regex FourKLabel();

    public static bool Is4K(string value) => FourKLabel().IsMatch(value);
}

public sealed record Account(string Username, DateTimeOffset? Expires, int MaxConnections, string Status);
