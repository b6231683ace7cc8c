/*
 * Holds session-side rules and configuration: when to show an account-expiry reminder, how a
 * numeric adult PIN is hashed and checked with PBKDF2, and how provider server addresses are
 * loaded and resolved. AppConfig.Load reads appsettings.local.json, lets an environment variable
 * replace the TMDB token, then calls Endpoints so that a bad server, mirror or HTTPS address
 * throws at load time. Endpoints lists the primary endpoint first, then the mirrors with duplicate
 * hosts removed. Each secure address comes from ResolveSecure, which only accepts HTTPS on the
 * same host as its plain server.
 */
using System.Text.Json;

namespace BriroRa.Core;

public sealed record ExpiryReminder(long ExpiresAt, DateOnly LocalDay);

public static class AccountExpiry
{
    /// <summary>
    /// True only when the expiry is known, still ahead, at most 7 days away, and no reminder was
    /// stamped for this exact expiry on today's date in zone. Example: expiry in 3 days with a
    /// stamp from yesterday gives true; a stamp from today with the same expiry gives false.
    /// Because the expiry is compared in Unix seconds, a renewed expiry date triggers the reminder
    /// again on the same day.
    /// </summary>
    public static bool Due(DateTimeOffset? expires, ExpiryReminder? previous, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (expires is not { } value || value <= now || value - now > TimeSpan.FromDays(7)) return false;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        return previous is null || previous.ExpiresAt != value.ToUnixTimeSeconds() || previous.LocalDay != today;
    }

    /// <summary>
    /// Builds the values Due compares against, so it should be stored once the reminder has been
    /// shown.
    /// </summary>
    public static ExpiryReminder Stamp(DateTimeOffset expires, DateTimeOffset now, TimeZoneInfo zone) =>
        new(expires.ToUnixTimeSeconds(), DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime));
}

/// <summary>
/// Iterations is kept with each credential so Verify repeats the count the hash was made with.
/// FailedAttempts and LockedUntil are not read anywhere in this file.
/// </summary>
public sealed record AdultPinCredential(string Salt, string Hash, int Iterations = 210_000)
{
    public int FailedAttempts { get; init; }
    public DateTimeOffset? LockedUntil { get; init; }
}

internal static class AdultPin
{
    /// <summary>
    /// Accepts 4 to 8 ASCII digits only, so "0000" passes and "12a4" fails. The explicit range
    /// check excludes other Unicode digits.
    /// </summary>
    public static bool IsValid(string pin) => pin.Length is >= 4 and <= 8 && pin.All(c => c is >= '0' and <= '9');

    public static AdultPinCredential Create(string pin)
    {
        // A fresh 24-byte salt on each call gives the same PIN a different hash every time. Salt
        // and hash are stored as Base64.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(24);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(pin, salt, 210_000,
            System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        return new AdultPinCredential(Convert.ToBase64String(salt), Convert.ToBase64String(hash), 210_000);
    }

    public static bool Verify(string pin, AdultPinCredential credential)
    {
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(pin, Convert.FromBase64String(credential.Salt),
            credential.Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false when
        // the lengths differ. Malformed Base64 in the stored values makes Convert.FromBase64String
        // throw a FormatException.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(credential.Hash));
    }
}

public sealed class AppConfig
{
    const string BuiltInHost = "stream-provider.example";
    /// <summary>
    /// Used only when Mirrors is null and the primary host equals BuiltInHost; an empty Mirrors
    /// list turns them off.
    /// </summary>
    static readonly ServerMirror[] BuiltInMirrors =
        [new("Cloudflare", "http://mirror-cdn.example:8080", "https://mirror-cdn.example:443")];
    public string Server { get; set; } = "http://stream-provider.example:8080";
    public string? HttpsServer { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SecureServer => ResolveSecure(Server, HttpsServer, "https://stream-provider.example:443");
    public string TmdbToken { get; set; } = "";
    /// <summary>Another address for TMDB's API and images; unset keeps the ones TmdbClient names.</summary>
    public string? TmdbApiUrl { get; set; }
    public string? TmdbImageUrl { get; set; }
    public List<ServerMirror>? Mirrors { get; set; }
    public const string WebsiteUrl = "https://tv-portal.example";
    public const string RenewUrl = "https://tv-portal.example/dashboard";
    public string PanelUrl { get; set; } = "https://reseller-panel.example/play/";
    public string UpdatePublicKey { get; set; } = "";

    public IReadOnlyList<ProviderEndpoint> Endpoints()
    {
        var primary = new ProviderEndpoint("main", "", Server.TrimEnd('/'), SecureServer);
        if (!Uri.TryCreate(Server, UriKind.Absolute, out var primaryUri)) return [primary];

        var configured = Mirrors ?? (string.Equals(primaryUri.IdnHost, BuiltInHost, StringComparison.OrdinalIgnoreCase)
            ? BuiltInMirrors.ToList()
            : []);
        var result = new List<ProviderEndpoint> { primary };
        foreach (var mirror in configured)
        {
            if (!Uri.TryCreate(mirror.Server, UriKind.Absolute, out var mirrorUri) || !IsServerEndpoint(mirrorUri))
                throw new InvalidOperationException(Localization.T("Eine alternative Serveradresse ist ungültig.", "An alternative server address is invalid."));
            // A mirror is skipped when its host matches any endpoint already listed, the primary
            // included. The id comes from result.Count, so the first mirror added is "mirror-1".
            if (result.Any(e => string.Equals(e.Host, mirrorUri.IdnHost, StringComparison.OrdinalIgnoreCase))) continue;
            result.Add(new($"mirror-{result.Count}", mirror.Name ?? "", mirror.Server.TrimEnd('/'),
                ResolveSecure(mirror.Server, mirror.HttpsServer, null)));
        }
        return result;
    }

    static string? ResolveSecure(string server, string? https, string? builtIn)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out var root) || !IsServerEndpoint(root))
            throw new InvalidOperationException(Localization.T("Die vorkonfigurierte Serveradresse ist ungültig.", "The configured server address is invalid."));
        var configured = !string.IsNullOrWhiteSpace(https) ? https
            : root.Scheme == Uri.UriSchemeHttps ? server
            : builtIn is not null && string.Equals(root.IdnHost, BuiltInHost, StringComparison.OrdinalIgnoreCase) ? builtIn
            : null;
        if (configured is null) return null;
        // Only the hosts must match, so the port may differ from the plain server's.
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var secure) || !IsServerEndpoint(secure) ||
            secure.Scheme != Uri.UriSchemeHttps || !string.Equals(secure.IdnHost, root.IdnHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(Localization.T(
                "Die HTTPS-Adresse muss eine gültige HTTPS-Adresse desselben Anbieters sein.",
                "The HTTPS endpoint must be a valid HTTPS address on the same provider host."));
        }
        return configured.TrimEnd('/');
    }

    public static AppConfig Load(string directory)
    {
        var path = Path.Combine(directory, "appsettings.local.json");
        var config = File.Exists(path)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
            : new AppConfig();
        // An environment variable that is set takes precedence over the token in the file.
        config.TmdbToken = Environment.GetEnvironmentVariable("BRIRORA_TMDB_TOKEN") ?? config.TmdbToken;
        // The result is discarded; the call is there so an invalid address throws during load.
        config.Endpoints();
        return config;
    }

    public static bool TryNormalizeServer(string input, out string server)
    {
        server = "";
        var value = input?.Trim() ?? "";
        if (value.Length == 0 || value.Any(char.IsWhiteSpace)) return false;
        if (!value.Contains("://", StringComparison.Ordinal)) value = "http://" + value;
        // CheckHostName rejects Unknown and Basic, leaving DNS names and IPv4 or IPv6 addresses.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") ||
            uri.Host.Length == 0 || uri.UserInfo.Length > 0 ||
            Uri.CheckHostName(uri.IdnHost) is UriHostNameType.Unknown or UriHostNameType.Basic)
            return false;

        var path = uri.AbsolutePath.TrimEnd('/');
        foreach (var endpoint in new[] { "/player_api.php", "/get.php", "/xmltv.php", "/panel_api.php" })
            if (path.EndsWith(endpoint, StringComparison.OrdinalIgnoreCase))
            { path = path[..^endpoint.Length]; break; }
        server = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + path.TrimEnd('/');
        return true;
    }

    /// <summary>
    /// A query or fragment is rejected here, whereas TryNormalizeServer only drops them.
    /// </summary>
    internal static bool IsServerEndpoint(Uri uri) =>
        uri.Scheme is "http" or "https" && uri.Host.Length > 0 && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;
}

public sealed record ServerMirror(string Name, string Server, string? HttpsServer = null);
