using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>
/// Where recorded programmes are kept: a folder under Videos until one is chosen, and the chosen one from then on.
/// </summary>
internal sealed class DownloadPreferences
{
    private readonly string _path;

    public DownloadPreferences(string path, string? defaultFolder = null)
    {
        _path = path;
        // An explicitly given default folder wins over the Videos one. Either is replaced only by
        // a non-empty stored folder.
        Folder = defaultFolder ?? DefaultFolder;
        try
        {
            if (File.Exists(_path))
            {
                // A file holding just "null" deserializes to null and leaves the defaults in
                // place.
                var preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(_path));
                if (preference?.Folder is { Length: > 0 } folder)
                {
                    Folder = folder;
                    Chosen = preference.Chosen;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // Without the preference the recordings carry on to the default folder rather than not happening at all.
            Diagnostics.Record("download-preference", error);
        }
    }

    public string Folder { get; private set; }
    /// <summary>Set by a choice the user made, as opposed to the folder being the application's own default.</summary>
    public bool Chosen { get; private set; }

    public async Task SetAsync(string folder)
    {
        // The preference is made durable first, through a temporary file and a move. If writing
        // throws, Folder and Chosen keep their old values.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new Preference(folder, Chosen: true)));
        File.Move(temporary, _path, overwrite: true);
        Folder = folder;
        Chosen = true;
    }

    public static bool IsWritable(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".raldeza-write-test");
            // The folder counts as writable only if a file can really be created and deleted in
            // it. Creating the directory alone proves nothing about writing inside it.
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { return false; }
    }

    public static string DefaultFolder
    {
        get
        {
            var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // On systems where no Videos folder is known, a "Videos" folder under the user profile
            // is used instead.
            if (string.IsNullOrEmpty(videos)) videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
            return Path.Combine(videos, "RALDEZA-Downloads");
        }
    }

    private sealed record Preference(string Folder, bool Chosen);
}
