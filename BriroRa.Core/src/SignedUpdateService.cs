/*
 * Fetches a signed release feed over HTTPS, checks its RSA signature and its contents, and keeps
 * the last accepted envelope in a cache file. CheckAsync first reads and verifies the cache under
 * a semaphore and may return it without any network call. Otherwise it downloads release-feed.json
 * under a size cap, refuses a feed whose revision goes backwards, verifies the new feed, and
 * replaces the cache through a staging file. ReleaseVersions supplies the strict version format
 * and the HTTPS test used by Verify, the constructor and UpdateStatus.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroRa.Core;
using System.Text.RegularExpressions;

public sealed record ReleaseFeed(long Revision, long IssuedAt, long ExpiresAt, string MinimumVersion, AppRelease? Release, AppNotice[] Announcements);
public sealed record SignedFeed(string Payload, string Signature);
public sealed record UpdateStatus(string CurrentVersion, string Message, bool Configured, ReleaseFeed? Feed = null, bool FromCache = false)
{
    /// <summary>
    /// Versions are parsed here, so a malformed current or minimum version throws
    /// InvalidDataException instead of yielding false.
    /// </summary>
    public bool Required => Feed is not null && ReleaseVersions.Parse(CurrentVersion) < ReleaseVersions.Parse(Feed.MinimumVersion);
    /// <summary>
    /// True only for a release strictly newer than the running version, e.g. 1.3.0 against 1.2.9.
    /// </summary>
    public bool Available => Feed?.Release is { } release && ReleaseVersions.Parse(release.Version) > ReleaseVersions.Parse(CurrentVersion);
}

public static partial class ReleaseVersions
{
    [GeneratedRegex("^(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})$")]
    private static partial Regex Pattern();

    /// <summary>
    /// The pattern runs first, so Version.Parse never sees the two- or four-part strings it would
    /// otherwise accept.
    /// </summary>
    public static Version Parse(string value)
        => Pattern().IsMatch(value) ? Version.Parse(value) : throw new InvalidDataException("Invalid release version.");

    /// <summary>
    /// Rejects relative URLs, any scheme but https, and URLs that carry user information.
    /// </summary>
    public static bool IsHttps(string? url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo);
}

public sealed class SignedUpdateService : IUpdateService, IDisposable
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _publicKey;
    private readonly string _version;
    private readonly string _cachePath;
    private readonly bool _ownsHttp;
    private readonly SemaphoreSlim _gate = new(1);

    public SignedUpdateService(string baseUrl, string publicKey, string version, string cachePath, HttpClient? http = null)
    {
        if (!ReleaseVersions.IsHttps(baseUrl)) throw new ArgumentException("HTTPS required.");
        _ = ReleaseVersions.Parse(version);
        // Normalized to exactly one trailing slash, so appending release-feed.json yields the
        // right path.
        _baseUrl = baseUrl.TrimEnd('/') + "/";
        _publicKey = publicKey;
        _version = version;
        _cachePath = cachePath;
        // Records whether the client is created here, so Dispose leaves a caller's HttpClient
        // alone.
        _ownsHttp = http is null;
        // Updates must not follow cross-origin or HTTPS-to-HTTP redirects.
        _http = AppIdentity.Identify(http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) });
    }

    /// <summary>
    /// The signature is checked over the decoded payload bytes before any JSON is parsed, so the
    /// field rules below only ever see signed content. Passing requireFresh as false skips only the
    /// expiry-against-now test.
    /// </summary>
    public ReleaseFeed Verify(SignedFeed envelope, bool requireFresh = true)
    {
        if (envelope?.Payload is null || envelope.Signature is null || envelope.Payload.Length > 2_097_152 || envelope.Signature.Length > 2048)
            throw new InvalidDataException("Invalid envelope.");
        byte[] bytes = Convert.FromBase64String(envelope.Payload);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(_publicKey);
        if (!rsa.VerifyData(bytes, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Invalid release signature.");

        ReleaseFeed feed = JsonSerializer.Deserialize<ReleaseFeed>(bytes, Json) ?? throw new InvalidDataException("Empty feed.");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The feed may be issued at most five minutes ahead and must last a positive span of at
        // most one day: IssuedAt 1000 with ExpiresAt 90000 spans 89000 seconds and fails.
        if (feed.Revision < 0 || feed.IssuedAt > now + 300 || feed.ExpiresAt <= feed.IssuedAt || feed.ExpiresAt - feed.IssuedAt > 86_400 || (requireFresh && feed.ExpiresAt <= now))
            throw new InvalidDataException("Expired or invalid feed.");
        if (feed.MinimumVersion is null) throw new InvalidDataException("Missing minimum version.");
        Version minimum = ReleaseVersions.Parse(feed.MinimumVersion);
        // At most 30 notices, each with all fields present and bounded; an empty Url is allowed,
        // and any other Url must be HTTPS.
        if (feed.Announcements is null || feed.Announcements.Length > 30 || feed.Announcements.Any(n => n is null || n.Id is null || n.Title is null || n.Body is null || n.Url is null || n.Id.Length > 80 || n.Title.Length > 320 || n.Body.Length > 8000 || (n.Url.Length > 0 && !ReleaseVersions.IsHttps(n.Url))))
            throw new InvalidDataException("Invalid notices.");
        // A release may not be older than the feed's minimum. Without a release, a minimum above
        // the running version is refused, because nothing could be installed to meet it.
        if (feed.Release is { } rel)
        {
            if (rel.Version is null || rel.DownloadUrl is null || rel.Sha256 is null || rel.Notes is null || ReleaseVersions.Parse(rel.Version) < minimum || !ReleaseVersions.IsHttps(rel.DownloadUrl) || !Regex.IsMatch(rel.Sha256, "^[a-fA-F0-9]{64}$") || rel.Size <= 0 || rel.Size > 2_147_483_648L || rel.Notes.Length > 16000)
                throw new InvalidDataException("Invalid release.");
        }
        else if (minimum > ReleaseVersions.Parse(_version)) throw new InvalidDataException("Missing required installer.");
        return feed;
    }

    public async Task<UpdateStatus> CheckAsync(CancellationToken ct = default)
    {
        // The gate covers only the cache read and is released in finally before any network work
        // starts.
        await _gate.WaitAsync(ct);
        ReleaseFeed? current = null;
        byte[]? cachedBytes = null;
        try
        {
            // Any failure to read, parse or verify the cache, except cancellation, is swallowed
            // and leaves current and cachedBytes null, as if no cache existed.
            if (File.Exists(_cachePath))
            {
                SignedFeed? cached = JsonSerializer.Deserialize<SignedFeed>(await File.ReadAllTextAsync(_cachePath, ct), Json);
                if (cached is { } cachedEnvelope)
                {
                    ReleaseFeed cachedFeed = Verify(cachedEnvelope);
                    cachedBytes = Convert.FromBase64String(cachedEnvelope.Payload);
                    current = cachedFeed;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
        finally { _gate.Release(); }
        if (current is not null && current.ExpiresAt - (current.IssuedAt - current.ExpiresAt) / 2 > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return new UpdateStatus(_version, Localization.T("Letzter signierter Stand.", "Last signed release state."), true, current, true);
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(_baseUrl + "release-feed.json", ct);
            if (!response.IsSuccessStatusCode || response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps && response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttp)
                throw new IOException("Invalid update response.");
            // The whole body is read into memory under the same 2 MiB cap that Verify applies.
            byte[] body = await ReadBoundedAsync(response.Content, 2_097_152, ct);
            // A lower revision than the cached one is always refused. While the cache still counts
            // as fresh, an equal revision must also match its release version, minimum version and
            // notices.
            if (cachedBytes is not null)
            {
                ReleaseFeed previous = JsonSerializer.Deserialize<ReleaseFeed>(cachedBytes, Json)!;
                byte[] next = Convert.FromBase64String(JsonSerializer.Deserialize<SignedFeed>(body, Json)!.Payload);
                ReleaseFeed candidate = JsonSerializer.Deserialize<ReleaseFeed>(next, Json)!;
                bool freshCache = previous.ExpiresAt - (previous.IssuedAt - previous.ExpiresAt) / 2 > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (candidate.Revision < previous.Revision || (freshCache && candidate.Revision == previous.Revision && (candidate.Release?.Version != previous.Release?.Version || candidate.MinimumVersion != previous.MinimumVersion || !candidate.Announcements.SequenceEqual(previous.Announcements))))
                    throw new InvalidDataException("Feed rollback.");
            }
            SignedFeed envelope = JsonSerializer.Deserialize<SignedFeed>(body, Json)!;
            ReleaseFeed feed = Verify(envelope);
            // The body goes to a staging file first, so the cache path is replaced only once the
            // full verified body is on disk.
            string staged = _cachePath + ".tmp";
            await File.WriteAllBytesAsync(staged, body, ct);
            File.Move(staged, _cachePath, true);
            return new UpdateStatus(_version, Localization.T("Geprüft.", "Verified."), true, feed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure falls back to the cached feed, flagged FromCache, when one was verified,
            // and otherwise to no feed.
            return new UpdateStatus(_version, Localization.T("Aktualisierung momentan nicht verfügbar.", "Update check temporarily unavailable."), true, current, current is not null);
        }
    }

    /// <summary>
    /// Refuses a declared Content-Length over the limit up front, then counts bytes while
    /// streaming, because the header can be missing. With a limit of 2,097,152, a body reaching
    /// 2,097,153 bytes throws on the read that crosses it.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        if (content.Headers.ContentLength > limit) throw new InvalidDataException("Response too large.");
        using Stream input = await content.ReadAsStreamAsync(ct);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException("Response too large.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        return output.ToArray();
    }

    public void Dispose() { if (_ownsHttp) _http.Dispose(); }
}
