/*
 * Holds the app-wide choice between German and English, and T picks between two inline strings.
 * SetLanguage resolves "de", "en" or "auto" and pushes the resulting culture into the process
 * defaults and the calling thread.
 */
using System.Globalization;

namespace BriroRa.Core;

/// <summary>
/// Single-language strings (german or english only): Places that noticeably
/// depend on the language write `Localization.T("Filme", "Movies")` directly in the spot –
/// anyone reading the code sees both languages there.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Captured once when the type loads, so "auto" keeps meaning the operating system's language
    /// after SetLanguage overwrites CurrentUICulture.
    /// </summary>
    private static readonly CultureInfo SystemCulture = CultureInfo.CurrentUICulture;
    public static string Preference { get; private set; } = "auto";
    public static CultureInfo Culture { get; private set; } = ResolveCulture("auto", SystemCulture);
    public static bool IsGerman => Culture.TwoLetterISOLanguageName == "de";
    public static string T(string german, string english) => IsGerman ? german : english;

    public static CultureInfo ResolveCulture(string preference, CultureInfo systemCulture) => preference switch
    {
        "de" => CultureInfo.GetCultureInfo("de-DE"),
        "en" => CultureInfo.GetCultureInfo("en-US"),
        "auto" when systemCulture.TwoLetterISOLanguageName == "de" => CultureInfo.GetCultureInfo("de-DE"),
        "auto" => CultureInfo.GetCultureInfo("en-US"),
        _ => throw new ArgumentOutOfRangeException(nameof(preference)),
    };

    public static void SetLanguage(string preference, CultureInfo? systemCulture = null)
    {
        // Resolving first means an unknown preference throws before any state changes.
        var culture = ResolveCulture(preference, systemCulture ?? SystemCulture);
        Preference = preference;
        Culture = culture;
        // The defaults cover threads started later, while the two Current assignments affect only
        // the calling thread.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}
