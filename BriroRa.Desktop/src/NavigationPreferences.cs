using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>
/// The window's look on this PC: the new design, the dock or the classic bar, a collapsed sidebar
/// and the accent colour, kept in navigation.json beside the language preference.
/// </summary>
static class NavigationPreferences
{
    static readonly SemaphoreSlim WriteLock = new(1);
    static Preferences? _current;

    static string FilePath => Path.Combine(LanguagePreferences.StorageDirectory, "navigation.json");
    /// <summary>Read on first use, and again after the storage directory changes.</summary>
    static Preferences Current => _current ??= Load();

    public static bool NewDesign => Current.NewDesign;
    public static bool Dock => Current.Dock;
    public static bool SidebarCollapsed => Current.SidebarCollapsed;
    /// <summary>The id of the chosen <see cref="Accent"/> palette.</summary>
    public static string AccentId => Current.Accent;

    internal static void Reset() => _current = null;

    static Preferences Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) is { } saved)
                return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Diagnostics.Record("navigation-load", ex); }
        return new();
    }

    /// <summary>Dock (true) or the classic bar (false).</summary>
    public static Task SetAsync(bool dock) => SaveAsync(p => p with { Dock = dock });
    public static Task SetNewDesignAsync(bool on) => SaveAsync(p => p with { NewDesign = on });
    public static Task SetSidebarCollapsedAsync(bool collapsed) => SaveAsync(p => p with { SidebarCollapsed = collapsed });
    public static Task SetAccentAsync(string id) => SaveAsync(p => p with { Accent = id });

    static async Task SaveAsync(Func<Preferences, Preferences> change)
    {
        await WriteLock.WaitAsync();
        try
        {
            var next = change(Current);
            Directory.CreateDirectory(LanguagePreferences.StorageDirectory);
            // Temporary file and move, like the language preference; the value changes only once
            // it is saved.
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(next));
            File.Move(temporary, FilePath, true);
            _current = next;
        }
        finally { WriteLock.Release(); }
    }

    sealed record Preferences(bool NewDesign = false, bool Dock = true, bool SidebarCollapsed = false, string Accent = "violet");
}
