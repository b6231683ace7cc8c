/*
 * Remembers a per-provider HTTPS flag and endpoint in a JSON file. The constructor loads any saved
 * values, and otherwise keeps the defaults of HTTPS on and no endpoint. The setters write through
 * a temporary file and change the properties only after the file is in place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriroRa.Desktop;

// The HTTP/HTTPS preference and endpoint for the current provider, remembered per source in
// data/connection-<hex sha256(provider)[:24]>.json.
internal sealed class ConnectionPreferences
{
    private sealed record Preference(bool UseHttps, string? Endpoint = null);

    private readonly string _path;
    public bool UseHttps { get; private set; } = true;
    public string? Endpoint { get; private set; }

    public ConnectionPreferences(string directory, string provider)
    {
        // Trailing slashes are trimmed so "host/" and "host" share one file; the name keeps the
        // first 24 hex characters of the hash.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(provider.TrimEnd('/'))))[..24];
        _path = Path.Combine(directory, $"connection-{hash}.json");

        try
        {
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<Preference>(File.ReadAllText(_path)) is { } saved)
            {
                UseHttps = saved.UseHttps;
                Endpoint = saved.Endpoint;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Diagnostics.Record("connection-preference", ex);
            // An unreadable record is removed so the next start falls back to the defaults; a
            // failed delete is ignored.
            try { File.Delete(_path); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }

    // Temp-then-move like every other state record - a crash never leaves a torn preference.
    public Task SetAsync(bool useHttps) => SaveAsync(useHttps, Endpoint);
    /// <summary>
    /// Each setter passes the other field's current value, so only one field changes per save.
    /// </summary>
    public Task SetEndpointAsync(string? endpoint) => SaveAsync(UseHttps, endpoint);

    private async Task SaveAsync(bool useHttps, string? endpoint)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new Preference(useHttps, endpoint)));
        File.Move(temporary, _path, true);
        // The properties change only after the move succeeds, so a failed write leaves memory
        // matching the file.
        UseHttps = useHttps;
        Endpoint = endpoint;
    }
}
