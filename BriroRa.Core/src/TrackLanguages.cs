using System.Globalization;
using System.Text.RegularExpressions;

namespace BriroRa.Core;

/// <summary>
/// Normalizes track labels to an ISO 639-1 code so the preference lands as often as the
/// provider allows. Players speak codes (<c>de</c>), providers words (<c>Deutsch</c>,
/// <c>[DE]</c>, <c>Deutsch (Zwangsuntertitel)</c>).
/// </summary>
public static partial class TrackLanguages
{
    /// <summary>Sentinel key for "no subtitles" (not a language).</summary>
    public const string Off = "off";

    /// <summary>Two- and three-letter codes plus English and native language names mapped
    /// to a code; bibliographic ISO 639-2 codes ("ger", "fre") are added explicitly.</summary>
    static readonly Dictionary<string, string> Codes = BuildCodes();

    static Dictionary<string, string> BuildCodes()
    {
        // Case-insensitive, so "DEUTSCH", "deutsch" and "DE" all hit.
        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            var code = culture.TwoLetterISOLanguageName;
            // Cultures without a two-letter code, and the invariant culture, have no code to map
            // to and are skipped.
            if (code.Length != 2 || culture.Equals(CultureInfo.InvariantCulture)) continue;
            // TryAdd keeps the first culture's mapping when two cultures share a name or code, so
            // enumeration order decides ties.
            codes.TryAdd(code, code);
            codes.TryAdd(culture.ThreeLetterISOLanguageName, code);
            codes.TryAdd(BaseName(culture.EnglishName), code);
            codes.TryAdd(BaseName(culture.NativeName), code);
        }

        // Assigned with the indexer, not TryAdd, so these bibliographic codes override any entry
        // the culture loop added for the same key.
        ReadOnlySpan<(string From, string To)> aliases =
        [
            ("ger", "de"), ("fre", "fr"), ("dut", "nl"), ("chi", "zh"), ("cze", "cs"),
            ("gre", "el"), ("per", "fa"), ("rum", "ro"), ("slo", "sk"), ("alb", "sq"),
            ("arm", "hy"), ("baq", "eu"), ("bur", "my"), ("geo", "ka"), ("ice", "is"),
            ("mac", "mk"), ("may", "ms"), ("wel", "cy"),
        ];
        foreach (var (from, to) in aliases) codes[from] = to;
        return codes;
    }

    /// <summary>.NET parenthesizes scripts ("Serbian (Latin)") and sublanguages ("Kurdish
    /// (Northern)") — neither belongs in a provider name.</summary>
    static string BaseName(string name) => name.Split('(')[0].Trim();

    /// <summary>Matches a bracketed tag such as "[DE]".</summary>
    [GeneratedRegex(@"\[([^\]]+)\]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"[^\p{L}]+")]
    private static partial Regex NonLetters();

    /// <summary>Returns the language code, or "" when the label names no known language —
    /// unreadable labels fall through to the player's default instead of failing.</summary>
    public static string Normalize(string? language, string? name = null)
    {
        // The tag's first subtag decides ("de-DE", "pt_BR" → "de", "pt"); a known tag wins over
        // anything in the name.
        if (language is { Length: > 0 }
            && Codes.TryGetValue(language.Trim().Split('-', '_')[0], out var byTag))
            return byTag;
        if (string.IsNullOrWhiteSpace(name)) return "";

        // Bracket contents only match as a whole.
        foreach (Match bracket in Bracketed().Matches(name))
            if (Codes.TryGetValue(BaseName(bracket.Groups[1].Value), out var code)) return code;
        // Words shorter than three letters are skipped, so stray two-letter fragments in a title
        // cannot match a code; a three-letter code such as "ger" still does.
        foreach (var word in NonLetters().Split(name))
            if (word.Length >= 3 && Codes.TryGetValue(word, out var code3)) return code3;
        return "";
    }

    /// <summary>Forced tracks translate on-screen signage and one-liners only.</summary>
    public static bool IsForced(string? name)
        => name?.Contains("forced", StringComparison.OrdinalIgnoreCase) == true
        || name?.Contains("erzwungen", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Returns the id of the track matching a stored key: an exact key first, then
    /// the same language with non-forced tracks ahead; null when nothing is preferred or fits.</summary>
    public static int? Pick(IReadOnlyList<TrackLanguage> tracks, string preferred)
    {
        // An empty preference means the player's default, so no track is chosen.
        if (preferred.Length == 0) return null;
        // A stored "de:forced" only matches exactly here; the fallback below drops the suffix.
        var exact = tracks.Where(t => t.Key == preferred).Select(t => (int?)t.Id).FirstOrDefault();
        if (exact.HasValue) return exact;

        // "de:forced" falls back to "de"; OrderBy puts false before true, so a full track beats a
        // forced one.
        var language = preferred.Split(':')[0];
        return tracks.Where(t => t.Language == language)
            .OrderBy(t => t.Forced)
            .Select(t => (int?)t.Id)
            .FirstOrDefault();
    }
}

/// <summary>One normalized track: its real id, language code and whether it is forced.</summary>
public readonly record struct TrackLanguage(int Id, string Language, bool Forced = false)
{
    /// <summary>"de", "de:forced" — the form preferences store.</summary>
    public string Key => Forced && Language.Length > 0 ? $"{Language}:forced" : Language;
}
