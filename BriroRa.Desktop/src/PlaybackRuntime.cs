using BriroRa.Core;
using LibVLCSharp.Shared;

namespace BriroRa.Desktop;

/// <summary>Owns LibVLC: one engine per subtitle scale, created off the UI thread on first use and
/// kept for the life of the process.</summary>
internal static class PlaybackRuntime
{
    static readonly Dictionary<int, Task<LibVLC>> Engines = [];

    public static bool HardwareDecoding => true;

    public static string UserAgent => AppIdentity.UserAgent;

    /// <summary>The engine for a subtitle scale in percent; a failed start is tried again on the next call.</summary>
    public static Task<LibVLC> WarmAsync(int subtitleScale)
    {
        lock (Engines)
        {
            if (!Engines.TryGetValue(subtitleScale, out var engine) || engine.IsFaulted)
                Engines[subtitleScale] = engine = Task.Run(() => Start("--no-video-title-show", $"--sub-text-scale={subtitleScale}"));
            return engine;
        }
    }

    public static async Task<(LibVLC, MediaPlayer)> CreateAsync(int volume)
    {
        var engine = await WarmAsync(100);
        return (engine, await Task.Run(() => new MediaPlayer(engine) { EnableHardwareDecoding = HardwareDecoding, Volume = volume }));
    }

    public static void Trace(string message) => System.Diagnostics.Trace.WriteLine("playback: " + message);

    /// <summary>For --check-playback: 0 when LibVLC loads and plays a short clip written here to its
    /// end, 1 when the clip does not play, 2 when LibVLC does not load.</summary>
    public static int SelfCheck()
    {
        var clip = Path.Combine(Path.GetTempPath(), $"raldeza-play-check-{Environment.ProcessId}.y4m");
        try
        {
            // Ten black 16×16 frames of YUV4MPEG2, which LibVLC demuxes and decodes on its own.
            using (var file = File.Create(clip))
            {
                var frame = new byte[16 * 16 * 3 / 2];
                Array.Fill(frame, (byte)16, 0, 256);
                Array.Fill(frame, (byte)128, 256, 128);
                file.Write("YUV4MPEG2 W16 H16 F25:1 Ip A1:1 C420jpeg\n"u8);
                for (var i = 0; i < 10; i++) { file.Write("FRAME\n"u8); file.Write(frame); }
            }
            LibVLC engine;
            try { engine = Start("--vout=dummy", "--aout=dummy"); }
            catch (Exception e) when (e is VLCException or DllNotFoundException or BadImageFormatException)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            using (engine)
            using (var media = new Media(engine, new Uri(clip)))
            using (var player = new MediaPlayer(media))
            {
                var shown = false;
                var end = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                player.Vout += (_, e) => shown |= e.Count > 0;
                player.EndReached += (_, _) => end.TrySetResult(shown);
                player.EncounteredError += (_, _) => end.TrySetResult(false);
                return player.Play() && end.Task.Wait(TimeSpan.FromSeconds(10)) && end.Task.Result ? 0 : 1;
            }
        }
        finally
        {
            try { File.Delete(clip); } catch (IOException) { }
        }
    }

    static LibVLC Start(params string[] options)
    {
        LibVLCSharp.Shared.Core.Initialize();
        return new LibVLC(options);
    }
}
