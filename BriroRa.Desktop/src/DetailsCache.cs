using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>
/// A local copy of the last details viewed for each title, keyed by the title itself (the server identifier and the family).
/// If the server is unreachable the player still knows the resolutions, the versions' languages and the subtitles, and the
/// version that was playing is reopened by name.
///
/// Only what identifies the title and its streams is kept — never the credentials: the origin is entered into the request by
/// the connection that made it and is part of the key.
/// </summary>
internal sealed class DetailsCache
{
    private readonly string _directory;
    /// <summary>Plenty for the titles a library holds, without growing on its own.</summary>
    private const int Limit = 400;
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(21);
    private readonly SemaphoreSlim _writeLock = new(1);

    public DetailsCache(string directory) => _directory = directory;

    /// <summary>What was kept for the title, when there is any that is still usable.</summary>
    public async Task<TitleDetails?> LoadAsync(CatalogItem item)
    {
        // The file name is a hash of the key, so two keys can share a file; the key check after
        // reading keeps one title from receiving another's details.
        var path = PathOf(item.Key);
        if (!File.Exists(path)) return null;
        try
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
            var stored = await JsonSerializer.DeserializeAsync<Stored>(file);
            // A file older than three weeks, or one written for a different key under the same
            // hashed name, counts as no copy at all.
            if (stored is null || DateTimeOffset.UtcNow - stored.Saved > MaxAge || stored.Details.Item.Key != item.Key) return null;
            // The most recent poster, title and category arrived with the catalogue.
            return stored.Details with { Item = stored.Details.Item with { Name = item.Name, CategoryId = item.CategoryId, Poster = item.Poster.Length > 0 ? item.Poster : stored.Details.Item.Poster } };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }

    public async Task SaveAsync(TitleDetails details)
    {
        // Channels are never cached, so their details are never kept on disk.
        if (details.Item.Kind == MediaKind.Live) return;
        // Writes are serialized so two saves of the same title never share the temporary file, and
        // trimming never races a write.
        await _writeLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(_directory);
            var path = PathOf(details.Item.Key);
            var temporary = path + ".tmp";
            await using (var file = File.Create(temporary))
                await JsonSerializer.SerializeAsync(file, new Stored(DateTimeOffset.UtcNow, details));
            // The details are written in full to the temporary file first and only then moved over
            // the real one, so a reader sees either the old copy or the new one, never a
            // half-written file.
            File.Move(temporary, path, overwrite: true);
            var files = new DirectoryInfo(_directory).GetFiles("*.json");
            if (files.Length <= Limit) return;
            // Trimming removes 40 more files than the overflow, so the next saves do not each
            // trigger a directory scan and delete. With 401 files, the 41 oldest go, leaving 360.
            foreach (var old in files.OrderBy(f => f.LastWriteTimeUtc).Take(files.Length - Limit + 40)) old.Delete();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The cache is only a convenience: failing to keep or trim it must not cost the details of the title that was
            // opened. The cause is kept in the diagnostic folder.
            Diagnostics.Record("details-cache", error);
        }
        finally { _writeLock.Release(); }
    }

    private string PathOf(string key)
    {
        // Only the first 24 hex characters are kept, which is 96 bits of the hash, so the title's
        // key itself never appears in a file name.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24];
        return Path.Combine(_directory, name + ".json");
    }

    private sealed record Stored(DateTimeOffset Saved, TitleDetails Details);
}
