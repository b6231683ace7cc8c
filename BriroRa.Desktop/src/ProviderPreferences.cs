/*
 * Keeps one server address as JSON in provider.json under the given folder. The constructor keeps
 * a saved value only if AppConfig.TryNormalizeServer accepts it, and it records I/O, access and
 * JSON errors. SetAsync writes to a temporary file and moves it over the old one.
 */
using BriroRa.Core;
using System.IO;
using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>Remembers which server URL this device last used.</summary>
internal sealed class ProviderPreferences
{
    private readonly string _path;

    public string? CustomServer { get; private set; }

    public ProviderPreferences(string directory)
    {
        _path = Path.Combine(directory, "provider.json");
        try
        {
            if (File.Exists(_path) && JsonSerializer.Deserialize<Preference>(File.ReadAllText(_path))?.Server is string server
                && AppConfig.TryNormalizeServer(server, out var normalized))
                CustomServer = normalized;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { Diagnostics.Record("provider-preference", e); }
    }

    public async Task SetAsync(string server)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new Preference(server)));
        File.Move(temporary, _path, overwrite: true);
        // The string is stored as given: normalization happens only when loading, and write errors
        // from SetAsync reach the caller.
        CustomServer = server;
    }

    private sealed record Preference(string Server);
}
