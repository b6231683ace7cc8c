// Stands in for the RALDEZA panel, over HTTPS only: api.php?action=register|heartbeat|ack|offline|forget|crash as
// PanelClient posts them, release-feed.json signed at request time with its own test key (RSA PKCS#1 v1.5, SHA-256)
// in the envelope SignedUpdateService verifies, and the installer that feed points at. Notices and the release come
// from data/panel.json; devices (with the notices each acknowledged), crash reports and the key are kept in .cache/panel/.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

record Notice(string Id, string Title, string Body, string Url);
record PanelRelease(string Version, string Notes);
record PanelData(string MinimumVersion, PanelRelease Release, Notice[] Notices);
record CrashEntry(string Name, string Area, long At, string Text);
record CrashBundle(string Install, string Version, string Os, CrashEntry[] Reports);

sealed class Device
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Online { get; set; }
    public bool Playing { get; set; }
    public long Seen { get; set; }
    public List<string> Acknowledged { get; set; } = [];
}

static class Panel
{
    public static string PublicKey = "";

    public static WebApplication Build(string root, string cache, int port)
    {
        var data = Stub.Load<PanelData>(root, "panel.json");
        var revision = new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(root, "data", "panel.json"))).ToUnixTimeSeconds();
        var folder = Path.Combine(cache, "panel");
        Directory.CreateDirectory(Path.Combine(folder, "crashes"));
        var keyFile = Path.Combine(folder, "release-key.pem");
        var key = RSA.Create(2048);
        if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
        else File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        PublicKey = key.ExportSubjectPublicKeyInfoPem();
        var installer = Path.Combine(folder, $"RALDEZA-PLAY-Setup-{data.Release.Version}.exe");
        // The installer served here is one text line repeated 4096 times, not a runnable setup
        // program as a real release feed would point at, so a download can only exercise the
        // transfer, the size and the SHA-256 that the feed reports for it.
        if (!File.Exists(installer))
            File.WriteAllBytes(installer, Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat($"RALDEZA PLAY {data.Release.Version} stand-in installer\n", 4096))));
        var devicesFile = Path.Combine(folder, "devices.json");
        var devices = File.Exists(devicesFile) ? JsonSerializer.Deserialize<Dictionary<string, Device>>(File.ReadAllText(devicesFile))! : [];
        void Save() => File.WriteAllText(devicesFile, JsonSerializer.Serialize(devices, new JsonSerializerOptions { WriteIndented = true }));

        var certificate = Path.Combine(cache, "panel-tls.crt");
        if (!File.Exists(certificate)) throw new FileNotFoundException("Run stubs/start, which makes the panel's certificate.", certificate);
        var app = Stub.App(port, X509Certificate2.CreateFromPemFile(certificate, Path.Combine(cache, "panel-tls.key")));

        app.MapPost("/api.php", async (HttpRequest r, string action) =>
        {
            if (action == "crash") return await Crash(r, Path.Combine(folder, "crashes"));
            JsonElement body;
            try { body = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body); }
            catch (JsonException) { return Results.BadRequest(); }
            string Text(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            lock (devices)
            {
                if (action == "register")
                {
                    if (Text("username").Length == 0) return Results.BadRequest();
                    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
                    var device = devices[token] = new Device
                    {
                        Id = "RP-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)), Username = Text("username"),
                        Version = Text("version"), Online = true, Seen = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    };
                    Save();
                    return Results.Json(new { id = device.Id, token });
                }
                if (!devices.TryGetValue(Text("token"), out var known)) return Results.Json(new { error = "Unknown device." }, statusCode: 401);
                switch (action)
                {
                    case "heartbeat":
                        (known.Version, known.Online, known.Seen) = (Text("version"), true, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        known.Playing = body.TryGetProperty("playing", out var playing) && playing.ValueKind == JsonValueKind.True;
                        Save();
                        return Results.Json(new { messages = data.Notices.Where(n => !known.Acknowledged.Contains(n.Id)).ToArray() });
                    case "ack":
                        if (data.Notices.All(n => n.Id != Text("id"))) return Results.NotFound();
                        if (!known.Acknowledged.Contains(Text("id"))) known.Acknowledged.Add(Text("id"));
                        break;
                    case "offline": known.Online = false; break;
                    case "forget": devices.Remove(Text("token")); break;
                    default: return Results.BadRequest();
                }
                Save();
                return Results.Json(new { ok = true });
            }
        });

        // The feed is made and signed per request, so it is always fresh; its revision moves with data/panel.json.
        app.MapGet("/release-feed.json", (HttpRequest r) =>
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var bytes = File.ReadAllBytes(installer);
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                revision, issuedAt = now, expiresAt = now + 6 * 3600, minimumVersion = data.MinimumVersion,
                release = new
                {
                    version = data.Release.Version, downloadUrl = $"https://{r.Host}/downloads/{Path.GetFileName(installer)}",
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), size = bytes.LongLength, notes = data.Release.Notes,
                },
                announcements = data.Notices,
            }, Stub.Json);
            return Results.Json(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        });
        app.MapGet("/downloads/{file}", (string file) => file == Path.GetFileName(installer)
            ? Results.File(installer, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
        return app;
    }

    /// <summary>A crash bundle as CrashReports sends it, kept as one file; a malformed one is refused with 400, as the sender expects.</summary>
    static async Task<IResult> Crash(HttpRequest r, string folder)
    {
        using var body = new MemoryStream();
        await r.Body.CopyToAsync(body);
        if (body.Length > 256 * 1024) return Results.StatusCode(413);
        CrashBundle? bundle;
        try { bundle = JsonSerializer.Deserialize<CrashBundle>(body.ToArray(), Stub.Json); }
        catch (JsonException) { return Results.BadRequest(); }
        if (bundle is not { Reports.Length: > 0, Install: { } install } || !Regex.IsMatch(install, "^[a-f0-9]{32}$")) return Results.BadRequest();
        var file = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{install[..8]}.json");
        await File.WriteAllBytesAsync(file, body.ToArray());
        return Results.Json(new { ok = true, received = bundle.Reports.Length }, statusCode: 202);
    }
}
