using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>The remembered sign-in of one provider, in session/session-&lt;hex sha256(provider)[:24]&gt;.bin,
/// encrypted. The key is the Keychain's on macOS and elsewhere a per-user key file readable only by
/// its owner, kept beside the application data (outside the folders that signing out clears).</summary>
internal sealed class SessionStore
{
    public sealed record Saved(string Username, string Password);

    const int KeySize = 32;
    static readonly object Gate = new();
    static byte[]? _key;
    static readonly string KeyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALDEZA PLAY", "local-data.key");

    private readonly string _path;

    public SessionStore(string directory, string provider)
    {
        // Keyed by provider like the connection preferences: a trailing slash shares the file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(provider.TrimEnd('/'))))[..24];
        _path = Path.Combine(directory, $"session-{hash}.bin");
    }

    public bool Exists => File.Exists(_path);

    /// <summary>Whether this device can protect what is stored; without it nothing is written.</summary>
    public static bool Protected
    {
        get
        {
            try { Transform([], true); return true; }
            catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException or DllNotFoundException)
            {
                Diagnostics.Record("session-key", e);
                return false;
            }
        }
    }

    /// <summary>The remembered sign-in, or null when there is none or it can no longer be read.</summary>
    public async Task<Saved?> LoadAsync()
    {
        if (!Exists) return null;
        byte[]? plain = null;
        try
        {
            plain = Transform(await File.ReadAllBytesAsync(_path), false);
            return JsonSerializer.Deserialize<Saved>(plain);
        }
        catch (Exception e) when (e is CryptographicException or JsonException)
        {
            // A torn file or a lost key means signing in afresh, not a failed start.
            Diagnostics.Record("session-read", e);
            Clear();
            return null;
        }
        finally
        {
            if (plain != null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    public async Task SaveAsync(string username, string password)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Saved(username, password));
        try
        {
            var cipher = Transform(plain, true);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllBytesAsync(_path + ".tmp", cipher);
            File.Move(_path + ".tmp", _path, true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void Clear()
    {
        try { File.Delete(_path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diagnostics.Record("session-clear", e); }
    }

    /// <summary>Encrypts (<paramref name="protect"/>) or decrypts local data: (format=1) · 12-byte nonce ·
    /// 16-byte tag · ciphertext, AES-256-GCM, as the macOS Keychain store writes it.</summary>
    public static byte[] Transform(byte[] bytes, bool protect) =>
        OperatingSystem.IsMacOS() ? MacKeychain.Transform(bytes, protect) : MacKeychain.Transform(Key(), bytes, protect);

    static byte[] Key()
    {
        lock (Gate)
        {
            if (_key is not null) return _key;
            if (!File.Exists(KeyFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
                var fresh = RandomNumberGenerator.GetBytes(KeySize);
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                try { using var file = new FileStream(KeyFile, options); file.Write(fresh); }
                catch (IOException) when (File.Exists(KeyFile)) { }  // another process made it first: that key wins
            }
            var key = File.ReadAllBytes(KeyFile);
            // A key of any other length is refused rather than truncated or padded.
            if (key.Length != KeySize) throw new CryptographicException("Unexpected local data key.");
            return _key = key;
        }
    }
}
