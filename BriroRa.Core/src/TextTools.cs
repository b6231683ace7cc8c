using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BriroRa.Core;

/// <summary>Display text, release years and the channel search key, kept in one place so a changed rule reaches every caller.</summary>
public static partial class TextTools
{
    /// <summary>
    /// The run repeats, so "[HD] DE: ZDF" loses both tags; a hyphen counts as a separator only when
    /// whitespace follows it.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:\[[^\]]*\]\s*|(?:DE|GER|DEU|DEUTSCH|AT|CH|EN|ENG|UK|GB|US|USA|FR|IT|ES|PT|BR|NL|BE|PL|TR|RU|UA|AR|GR|SE|NO|DK|FI|HU|CZ|SK|RO|BG|HR|RS|BA|SI|AL|MK|KU|IR|IN|PK|JP|KR|CN|LAT|MULTI|4K|FHD|HD|SD|UHD)\s*(?:[:|•]|-(?=\s))\s*)+", RegexOptions.IgnoreCase)]
    private static partial Regex Prefix();

    /// <summary>
    /// Only codes become captures; quality tags and bracketed words that are no code are consumed
    /// without being reported.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:(?:\[\s*(?<code>DE|GER|DEU|DEUTSCH|AT|CH|EN|ENG|UK|GB|US|USA|FR|IT|ES|PT|BR|NL|BE|PL|TR|RU|UA|AR|GR|SE|NO|DK|FI|HU|CZ|SK|RO|BG|HR|RS|BA|SI|AL|MK|KU|IR|IN|PK|JP|KR|CN|LAT|MULTI)\s*\]|(?<code>DE|GER|DEU|DEUTSCH|AT|CH|EN|ENG|UK|GB|US|USA|FR|IT|ES|PT|BR|NL|BE|PL|TR|RU|UA|AR|GR|SE|NO|DK|FI|HU|CZ|SK|RO|BG|HR|RS|BA|SI|AL|MK|KU|IR|IN|PK|JP|KR|CN|LAT|MULTI)\s*(?:[:|•]|-(?=\s))|\[[^\]]*\]|(?:4K|FHD|HD|SD|UHD)\s*(?:[:|•]|-(?=\s)))\s*)+", RegexOptions.IgnoreCase)]
    private static partial Regex LanguagePrefix();

    /// <summary>
    /// These constants repeat the alternations written inside the two patterns above, so a code
    /// added in one place has to be added in all three.
    /// </summary>
    private const string LanguageCodes = "DE|GER|DEU|DEUTSCH|AT|CH|EN|ENG|UK|GB|US|USA|FR|IT|ES|PT|BR|NL|BE|PL|TR|RU|UA|AR|GR|SE|NO|DK|FI|HU|CZ|SK|RO|BG|HR|RS|BA|SI|AL|MK|KU|IR|IN|PK|JP|KR|CN|LAT|MULTI";
    private const string TagSeparator = @"\s*(?:[:|•]|-(?=\s))";

    /// <summary>Language tags a channel name carries ("DE - ZDF", "[DE] ZDF", …), normalized and distinct.</summary>
    public static string[] LanguageTags(string name)
    {
        // Captures from every repetition gather in the one "code" group, so "[DE] EN: X" gives DE
        // and EN.
        Match prefix = LanguagePrefix().Match(name);
        if (!prefix.Success) return [];
        return prefix.Groups["code"].Captures
            .Select(c => c.Value.ToUpperInvariant() switch { "GER" or "DEU" or "DEUTSCH" => "DE", "ENG" => "EN", "USA" => "US", "GB" => "UK", var same => same })
            .Distinct()
            .ToArray();
    }

    /// <summary>The first value that starts with a plausible year (1888 to 2199); an empty string means "no year", never 0.</summary>
    public static string ReleaseYear(params string[] values)
    {
        foreach (string raw in values)
        {
            string value = raw.Trim();
            // A fifth character has to be '-', '.' or '/', so "2021-05-03" and "1999" pass while
            // "20210" and "1234567" are skipped.
            if (value.Length < 4 || value.Length > 4 && value[4] is not ('-' or '.' or '/')) continue;
            // NumberStyles.None rejects signs and spaces, so "+999" cannot count as a year.
            if (int.TryParse(value.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int year) && year >= 1888 && year <= 2199)
                return value[..4];
        }
        // An empty string also comes back when no values are passed.
        return "";
    }

    /// <summary>What the user searches in — diacritics folded (Shogun finds Shōgun).</summary>
    public static string SearchKey(string text) => Fold(MatchKey(text));

    /// <summary>Folds diacritics away — Ā to A, ß to ss.</summary>
    private static string Fold(string key)
    {
        // The ß replacement runs first because FormD leaves ß whole; decomposition then splits "ō"
        // into "o" plus a mark that the loop drops.
        string decomposed = key.Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        return builder.ToString();
    }

    /// <summary>The whole text lowercased, separators removed and diacritics folded, without any title cleaning.</summary>
    public static string FullSearchKey(string text) => Fold(NonWords().Replace(text.ToLowerInvariant(), ""));

    /// <summary>The query split on separators, each word turned into a search key, empty and repeated ones dropped.</summary>
    public static string[] SearchTokens(string query) =>
        [.. NonWords().Split(query).Select(SearchKey).Where(t => t.Length > 0).Distinct()];

    /// <summary>
    /// Only 19xx or 20xx inside brackets at the very end matches, so "Blade Runner 2049" keeps its
    /// number.
    /// </summary>
    [GeneratedRegex(@"\s*[\[(](?:19|20)\d{2}[\])]\s*$")]
    private static partial Regex TrailingYear();

    [GeneratedRegex(@"[^\p{L}\p{Nd}]+")]
    private static partial Regex NonWords();

    /// <summary>Title cleaning: a leading tag run goes, a trailing "(2021)" or "[2021]" goes — the year is metadata, not part of the name.</summary>
    public static string CleanTitle(string name) => TrailingYear().Replace(Prefix().Replace(name, ""), "").Trim();

    /// <summary>The year tag the cleaning removes.</summary>
    public static string TitleYear(string name)
    {
        Match match = TrailingYear().Match(name);
        // Keeps just the digits, so " (2021)" gives "2021".
        return match.Success ? new string(match.Value.Where(char.IsAsciiDigit).ToArray()) : "";
    }

    /// <summary>True when a name starts with a run of at least three #, =, _, * or - characters, the way group separators are written.</summary>
    public static bool IsSeparator(string name)
        => Regex.IsMatch(name.Trim(), @"^[#=_*\-]{3,}");

    /// <summary>Case, punctuation, grouping tags AND the year tag folded away: the same title is the same key wherever it appears.</summary>
    public static string MatchKey(string name) => NonWords().Replace(TrailingYear().Replace(CleanTitle(name), "").ToLowerInvariant(), "");

    /// <summary>The panel's base64 EPG text decoded as strict UTF-8; text that is not valid base64 or not valid UTF-8 is returned as it came.</summary>
    public static string DecodeEpg(string value)
    {
        // Null and whitespace come back as empty without reaching the decoder.
        if (string.IsNullOrWhiteSpace(value)) return "";
        try
        {
            byte[] bytes = Convert.FromBase64String(value);
            // throwOnInvalidBytes makes bytes that are not UTF-8 fall back to the raw input
            // instead of turning into replacement characters.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes).Trim();
        }
        catch (Exception e) when (e is FormatException or DecoderFallbackException) { return value; }
    }
}
