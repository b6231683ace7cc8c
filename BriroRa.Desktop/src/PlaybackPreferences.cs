using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>The stream buffer on this PC, kept in playback.json beside the language preference.</summary>
static class PlaybackPreferences
{
    /// <summary>The offered buffers in milliseconds; LibVLC's network caching takes the chosen one.</summary>
    public static readonly int[] BufferChoices = [1500, 3000, 5000, 10000];
    const int DefaultBuffer = 1500;
    static readonly SemaphoreSlim WriteLock = new(1);
    static int? _bufferMs;

    static string FilePath => Path.Combine(LanguagePreferences.StorageDirectory, "playback.json");

    /// <summary>Read on first use, and again after the storage directory changes.</summary>
    public static int BufferMs => _bufferMs ??= Load();

    internal static void Reset() => _bufferMs = null;

    static int Load()
    {
        try
        {
            // Only an offered buffer is accepted; anything else in the file falls back to the
            // default.
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) is { } saved
                && BufferChoices.Contains(saved.BufferMs)) return saved.BufferMs;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Diagnostics.Record("playback-load", ex); }
        return DefaultBuffer;
    }

    public static async Task SetBufferAsync(int milliseconds)
    {
        if (!BufferChoices.Contains(milliseconds)) throw new ArgumentOutOfRangeException(nameof(milliseconds));
        await WriteLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(LanguagePreferences.StorageDirectory);
            // Temporary file and move, like the language preference; the value changes only once
            // it is saved.
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new Preferences(milliseconds)));
            File.Move(temporary, FilePath, true);
            _bufferMs = milliseconds;
        }
        finally { WriteLock.Release(); }
    }

    sealed record Preferences(int BufferMs = DefaultBuffer);
}
