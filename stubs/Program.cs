// Starts the stand-ins for the program's three outside hosts on 127.0.0.1: the IPTV provider (Provider.cs), TMDB
// (Tmdb.cs) and the panel (Panel.cs). Makes what they serve into .cache/ (test media and pictures with ffmpeg) and
// writes the settings the program reads: .cache/appsettings.local.json and .cache/update-trust.json.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
var cache = Path.Combine(root, ".cache");
Directory.CreateDirectory(cache);
Stub.MakeMedia(cache);
const int ProviderPort = 18080, TmdbPort = 18081, PanelPort = 18443;
WebApplication[] apps = [Provider.Build(root, cache, ProviderPort), Tmdb.Build(root, cache, TmdbPort), Panel.Build(root, cache, PanelPort)];
foreach (var app in apps) await app.StartAsync();

var provider = $"http://127.0.0.1:{ProviderPort}";
var tmdb = $"http://127.0.0.1:{TmdbPort}";
var indented = new JsonSerializerOptions { WriteIndented = true };
File.WriteAllText(Path.Combine(cache, "update-trust.json"), JsonSerializer.Serialize(
    new { PanelUrl = $"https://127.0.0.1:{PanelPort}/", UpdatePublicKey = Panel.PublicKey }, indented));
File.WriteAllText(Path.Combine(cache, "login.txt"),
    $"Provider {provider}  username: {Provider.Username}  password: {Provider.Password}\n");
File.WriteAllText(Path.Combine(cache, "appsettings.local.json"), JsonSerializer.Serialize(
    new { Server = provider, TmdbToken = Tmdb.Token, TmdbApiUrl = $"{tmdb}/3/", TmdbImageUrl = $"{tmdb}/t/p/" }, indented));
Console.WriteLine($"Stand-ins ready: provider {provider}, TMDB {tmdb}, panel https://127.0.0.1:{PanelPort}/");
await Task.WhenAll(apps.Select(app => app.WaitForShutdownAsync()));

/// <summary>What the three stand-ins share: the web host, ffmpeg and the JSON reading.</summary>
static class Stub
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly SemaphoreSlim PictureGate = new(1);

    public static T Load<T>(string root, string name) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(root, "data", name)), Json)!;

    /// <summary>A web host on 127.0.0.1 only, over HTTPS when a certificate is given.</summary>
    public static WebApplication App(int port, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => { if (certificate is not null) o.UseHttps(certificate); }));
        return builder.Build();
    }

    /// <summary>The media the provider streams: an 8-second live clip (also cut into 2-second HLS segments) and a movie file.</summary>
    public static void MakeMedia(string cache)
    {
        var clip = "-f lavfi -i testsrc2=s=640x360:r=25:d={0} -f lavfi -i sine=f=440:d={0} -c:v libx264 -preset ultrafast -pix_fmt yuv420p -g 50 -keyint_min 50 -sc_threshold 0 -c:a aac";
        Media(cache, "live.ts", string.Format(clip, 8) + " -f mpegts");
        Media(cache, "vod.mp4", string.Format(clip, 20) + " -movflags +faststart");
        Media(cache, "vod.mkv", "-i vod.mp4 -c copy");
        Directory.CreateDirectory(Path.Combine(cache, "hls"));
        Media(cache, "hls/index.m3u8", "-i live.ts -c copy -f hls -hls_time 2 -hls_list_size 0 -hls_segment_filename hls/%d.ts");
    }

    static void Media(string cache, string file, string args)
    {
        if (File.Exists(Path.Combine(cache, file))) return;
        using var ffmpeg = Ffmpeg(cache, [.. args.Split(' '), file]);
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException($"ffmpeg could not make {file}.");
    }

    public static Process Ffmpeg(string cache, IEnumerable<string> args, bool output = false)
    {
        var info = new ProcessStartInfo("ffmpeg") { WorkingDirectory = cache, RedirectStandardOutput = output };
        foreach (var arg in (string[])["-v", "error", "-y", .. args]) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>A PNG picture with the text written on it, made on first use: a gradient seeded by the text, or
    /// transparent (for logos).</summary>
    public static async Task<string> Picture(string cache, string name, int width, int height, string text, bool transparent = false)
    {
        var file = Path.Combine(cache, "pictures", name + ".png");
        await PictureGate.WaitAsync();
        try
        {
            if (File.Exists(file)) return file;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file + ".txt", text);
            var size = Math.Clamp((int)(width * 1.6 / Math.Max(8, text.Length)), 8, height / 4);
            var background = transparent ? $"color=c=black@0:s={width}x{height},format=rgba"
                : $"gradients=s={width}x{height}:seed={text.Sum(c => c)}:d=1";
            var write = $"drawtext=textfile=pictures/{name}.png.txt:fontcolor=white:fontsize={size}:x=(w-tw)/2:y=(h-th)/2:borderw=2";
            // Without a font drawtext fails; the picture is then made without the text.
            foreach (var filter in new[] { $"{background},{write}", background })
            {
                using var ffmpeg = Ffmpeg(cache, ["-f", "lavfi", "-i", filter, "-frames:v", "1", $"pictures/{name}.png"]);
                await ffmpeg.WaitForExitAsync();
                if (ffmpeg.ExitCode == 0) break;
            }
            return file;
        }
        finally { PictureGate.Release(); }
    }
}
