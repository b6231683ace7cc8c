using System.Diagnostics;
using System.Net.Sockets;
using BriroRa.Desktop;

namespace BriroRa.Tests;

/// <summary>
/// The stand-in hosts (stubs/start --stubs-only) for the window's tests, started once unless they already run, and a
/// data folder of the tests' own so that no test sees the user's profiles.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string Provider = "http://127.0.0.1:18080", User = "demo", Password = "stub-2024";
    readonly Process? _process;

    public StandIns()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("raldeza-tests").FullName);
        if (Answers()) return;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BriroRa.sln"))) root = Path.GetDirectoryName(root)!;
        _process = Process.Start(new ProcessStartInfo("bash", ["stubs/start", "--stubs-only"]) { WorkingDirectory = root });
        for (var waited = 0; !Answers(); waited++)
        {
            if (waited > 600 || _process!.HasExited) throw new InvalidOperationException("The stand-ins did not start.");
            Thread.Sleep(500);
        }
    }

    /// <summary>The window as the program makes it, pointed at the stand-ins.</summary>
    public static MainWindow Window() => new(new AppConfig
    {
        Server = Provider, Mirrors = [], TmdbToken = "stub-tmdb-token",
        TmdbApiUrl = "http://127.0.0.1:18081/3/", TmdbImageUrl = "http://127.0.0.1:18081/t/p/",
    });

    static bool Answers()
    {
        try { using var client = new TcpClient(); client.Connect("127.0.0.1", 18080); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose() => _process?.Kill(entireProcessTree: true);
}

[CollectionDefinition("window")]
public sealed class WindowCollection : ICollectionFixture<StandIns>;
