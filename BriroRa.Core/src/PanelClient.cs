/*
 * Sends JSON requests to a panel endpoint by appending each action name to a fixed api.php query
 * string. The register, heartbeat, ack, offline and forget calls share one helper. That helper
 * requires a success status and deserializes the response body, read with a 2 MiB limit. Crash
 * reports are posted as pre-serialized bytes instead. That call returns the status code and any
 * Retry-After delay rather than throwing.
 */
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BriroRa.Core;

public sealed class PanelClient : IDisposable
{
    public static readonly JsonSerializerOptions CrashJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public PanelClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        if (!ReleaseVersions.IsHttps(baseUrl)) throw new ArgumentException("HTTPS required.");
        _baseUrl = baseUrl.TrimEnd('/') + "/api.php?action=";
        // A caller-supplied handler is not disposed with the client. Otherwise redirects are
        // turned off. Both paths use a 12-second timeout.
        _http = AppIdentity.Identify(handler is not null
            ? new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(12) }
            : new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) });
    }

    private async Task<T> PostAsync<T>(string action, object body, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(_baseUrl + action, body, ct);
        // A non-2xx status throws here, before the body is read.
        response.EnsureSuccessStatusCode();
        // A literal JSON null deserializes to null and is rejected as a missing response.
        return JsonSerializer.Deserialize<T>(
            await SignedUpdateService.ReadBoundedAsync(response.Content, 2 * 1024 * 1024, ct),
            SignedUpdateService.Json) ?? throw new InvalidDataException("Missing response.");
    }

    public Task<PanelRegistration> RegisterAsync(string username, string version, CancellationToken ct) =>
        PostAsync<PanelRegistration>("register", new { username, version }, ct);

    public Task<PanelMessages> HeartbeatAsync(string token, string version, bool playing, CancellationToken ct) =>
        PostAsync<PanelMessages>("heartbeat", new { token, version, playing }, ct);

    public Task<JsonElement> AcknowledgeAsync(string token, string id, CancellationToken ct) =>
        PostAsync<JsonElement>("ack", new { token, id }, ct);

    public Task<JsonElement> OfflineAsync(string token, CancellationToken ct) =>
        PostAsync<JsonElement>("offline", new { token }, ct);

    public Task<JsonElement> ForgetAsync(string token, CancellationToken ct) =>
        PostAsync<JsonElement>("forget", new { token }, ct);

    public static byte[] CrashReportBody(CrashReportBundle bundle) =>
        JsonSerializer.SerializeToUtf8Bytes(bundle, CrashJson);

    public async Task<CrashUploadResult> SendCrashReportAsync(byte[] body, CancellationToken ct)
    {
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
        using var response = await _http.PostAsync(_baseUrl + "crash", content, ct);
        // Retry-After is either a delta or an absolute date. A date becomes the time remaining
        // from now, which is negative if it has already passed.
        var retry = response.Headers.RetryAfter is { } value
            ? value.Delta ?? (value.Date is { } date ? date - DateTimeOffset.UtcNow : null)
            : null;
        // Failure statuses are returned rather than thrown, so the caller decides whether to
        // retry.
        return new((int)response.StatusCode, retry);
    }

    public void Dispose() => _http.Dispose();
}
