using BriroRa.Core;
using Avalonia;
using Avalonia.Media;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>Every provider this device knows: servers and logins saved for quick switching.
/// Stored encrypted, like the main session. Survives sign-out on purpose: switching providers is the point.</summary>
internal sealed class ProviderProfiles
{
    public static readonly int[] Hues = [200, 30, 140, 330, 265, 50];  // accent rotation for list and switcher

    private sealed class Stored
    {
        public List<ProviderProfile> Profiles { get; set; } = [];
        public string? ActiveId { get; set; }
    }

    private readonly string _path;
    private readonly bool _persist;

    public List<ProviderProfile> All { get; private set; } = [];
    public string? ActiveId { get; private set; }
    public ProviderProfile? Active => All.FirstOrDefault(p => p.Id == ActiveId);
    public event Action? Changed;

    public ProviderProfiles(string directory, bool persist)
    {
        _path = Path.Combine(directory, "profiles.bin");
        // Without SessionStore protection nothing is read or written and profiles live only in
        // memory.
        _persist = persist && SessionStore.Protected;  // never write plaintext passwords
        if (!_persist || !File.Exists(_path)) return;
        byte[]? plain = null;
        try
        {
            plain = SessionStore.Transform(File.ReadAllBytes(_path), false);
            var stored = JsonSerializer.Deserialize<Stored>(plain);
            // Drops entries without a username, and non-built-in ones without a host, so later
            // lookups never see unusable logins.
            All = (stored?.Profiles ?? []).Where(p => p.Username.Length > 0 && (p.BuiltIn || p.Host.Length > 0)).ToList();
            // An active id pointing at a dropped or missing profile becomes null.
            ActiveId = All.Any(p => p.Id == stored?.ActiveId) ? stored!.ActiveId : null;
        }
        catch (Exception e) when (e is CryptographicException or IOException or JsonException or UnauthorizedAccessException
            || e is System.ComponentModel.Win32Exception)   // a torn file is a fresh start, not a boot crash
        {
            Diagnostics.Record("provider-profiles", e);
            All = [];
            ActiveId = null;
        }
        finally
        {
            // Decrypted JSON holds passwords, so it is wiped even when parsing fails.
            if (plain != null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    public ProviderProfile? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Built-in profiles match on username alone; others also need the host, case-insensitive. The
    /// username is trimmed, compared case-sensitively.
    /// </summary>
    public ProviderProfile? Find(bool builtIn, string host, string username)
        => All.FirstOrDefault(p => p.BuiltIn == builtIn
            && (builtIn || string.Equals(p.Host, host, StringComparison.OrdinalIgnoreCase))
            && string.Equals(p.Username, username.Trim(), StringComparison.Ordinal));

    /// <summary>Accent hue for a new profile: the first palette color no existing one uses.</summary>
    public int NextHue() => Hues.FirstOrDefault(h => All.All(p => p.Hue != h), Hues[All.Count % Hues.Length]);

    public async Task SaveAsync(ProviderProfile profile, bool activate)
    {
        var at = All.FindIndex(p => p.Id == profile.Id);
        // Same id replaces in place, keeping list order.
        if (at >= 0) All[at] = profile;
        else All.Add(profile);
        if (activate) ActiveId = profile.Id;
        await PersistAsync();
    }

    public async Task RemoveAsync(string id)
    {
        All.RemoveAll(p => p.Id == id);
        if (ActiveId == id) ActiveId = null;
        await PersistAsync();
    }

    public async Task DeactivateAsync()  // signed out, but keep the list
    {
        ActiveId = null;
        await PersistAsync();
    }

    // Serialized: overlapping saves would race on the shared ".tmp" path.
    private readonly SemaphoreSlim _writeLock = new(1);

    private async Task PersistAsync()
    {
        // Raised before the write, so listeners see the change even if persisting throws.
        Changed?.Invoke();  // first: the menu must agree with memory whatever happens below
        if (!_persist) return;
        await _writeLock.WaitAsync();
        // Serialized after taking the lock, so the file gets the newest state when saves queue.
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new Stored { Profiles = All, ActiveId = ActiveId });
        try
        {
            var cipher = SessionStore.Transform(plain, true);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            await File.WriteAllBytesAsync(tmp, cipher);
            // Move over the old file keeps it whole if writing the temporary fails.
            File.Move(tmp, _path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            _writeLock.Release();
        }
    }

    /// <summary>Two letters for the avatar circle from a name: "Mein IPTV" → "MI",
    /// "TVIPTV" → "TV".</summary>
    public static string Initials(string name)
    {
        var words = name.Trim().Split([' ', '-', '_', '.'], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        var first = words[0];
        // One word takes its first two letters; a one-letter word gives a single initial.
        var second = words.Length > 1 ? words[1][0].ToString() : first.Length > 1 ? first[1].ToString() : "";
        return (first[0] + second).ToUpperInvariant();
    }

    /// <summary>Suggests a display name from a server host: the registrable name, so
    /// "tv.provider.example/get.php" → "Provider". Users still rename.</summary>
    public static string DefaultName(string host)
    {
        var authority = host.Split('/')[0];
        if (authority.StartsWith('[')) return "Server";  // IPv6 literal
        authority = authority.Split(':')[0];             // a port is not part of the name
        if (IPAddress.TryParse(authority, out _)) return "Server";
        var labels = authority.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A single label is used as is; "localhost" → "Localhost".
        var second = labels.Length >= 2 ? labels[^2] : labels.FirstOrDefault() ?? "Server";
        // country TLDs like .co.uk stay in second place: "provider.co.uk" → "Provider"
        if (second.Length <= 3 && labels.Length >= 3) second = labels[^3];
        // Only the first letter is uppercased; the rest keeps its case.
        return second.Length == 0 ? "Server" : char.ToUpperInvariant(second[0]) + second[1..];
    }

    /// <summary>The profile avatar: a diagonal gradient derived from its hue, deep and
    /// saturated so light initials read on it.</summary>
    public static IBrush Mark(int hue) => new LinearGradientBrush
    {
        StartPoint = new(0, 0, RelativeUnit.Relative), EndPoint = new(1, 1, RelativeUnit.Relative),
        GradientStops = [new(Hsl(hue, 0.62, 0.42), 0), new(Hsl(hue + 40, 0.58, 0.24), 1)],
    };

    public static Color Hsl(double hue, double saturation, double lightness)
    {
        static double Channel(double l1, double l2, double t)
        {
            // The ±1/3 offsets can push t outside 0..1; one wrap brings it back.
            t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
            return t < 1.0 / 6 ? l2 + (l1 - l2) * 6 * t : t < 0.5 ? l1 : t < 2.0 / 3 ? l2 + (l1 - l2) * (2.0 / 3 - t) * 6 : l2;
        }
        // Wraps any hue, negatives included, into 0..1: -30 → 330 → 0.9167.
        hue = ((hue % 360) + 360) % 360 / 360;
        // Standard HSL-to-RGB: l1 is the upper bound and l2 the lower; hue 200, s 0.62, l 0.42
        // gives l1 ≈ 0.68, l2 ≈ 0.16.
        var l1 = lightness < 0.5 ? lightness * (1 + saturation) : lightness + saturation - lightness * saturation;
        var l2 = 2 * lightness - l1;
        return Color.FromRgb((byte)Math.Round(Channel(l1, l2, hue + 1.0 / 3) * 255),
            (byte)Math.Round(Channel(l1, l2, hue) * 255), (byte)Math.Round(Channel(l1, l2, hue - 1.0 / 3) * 255));
    }
}
