/*
 * Loads and saves the interface language as JSON in a preferences file under local application
 * data or a given directory. Initialize also resets the playback and navigation preferences, and
 * it falls back to "auto" on any missing, unreadable or unknown value. SetAsync writes the choice,
 * then applies it.
 */
using BriroRa.Core;
using System.Text.Json;

namespace BriroRa.Desktop;

static class LanguagePreferences
{
    static readonly string DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALDEZA PLAY");
    static readonly SemaphoreSlim WriteLock = new(1);

    internal static string StorageDirectory { get; private set; } = DefaultDirectory;
    public static string Preference => L.Preference;
    static string FilePath => Path.Combine(StorageDirectory, "preferences.json");

    public static void Initialize(string? directory = null)
    {
        // A relative directory is turned into an absolute path.
        StorageDirectory = directory is null ? DefaultDirectory : Path.GetFullPath(directory);
        PlaybackPreferences.Reset();
        NavigationPreferences.Reset();
        var preference = "auto";
        try
        {
            if (File.Exists(FilePath))
            {
                var candidate = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath))?.Language;
                // Any value other than auto, de or en is ignored, which leaves "auto".
                if (candidate is "auto" or "de" or "en") preference = candidate;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Diagnostics.Record("language-load", ex); }
        L.SetLanguage(preference);
    }

    public static async Task SetAsync(string preference)
    {
        L.ResolveCulture(preference, L.Culture);
        // Saves are serialised so that overlapping calls never share the temporary file.
        await WriteLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(StorageDirectory);
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new Preferences(preference)));
            // Writing to a temporary file and then overwriting by moving it replaces the
            // preferences in one step.
            File.Move(temporary, FilePath, true);
            // The language changes only after the file has been saved.
            L.SetLanguage(preference);
        }
        finally { WriteLock.Release(); }
    }

    sealed record Preferences(string Language = "auto");
}
