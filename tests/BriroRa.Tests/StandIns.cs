using System.Diagnostics;
using System.Net.Sockets;
using Avalonia.Controls;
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

    static MainWindow? _open;

    /// <summary>The window as the program makes it, pointed at the stand-ins (or at the given settings). The window of
    /// an earlier test is quit first, as a restart would, so that its timers and loads stop.</summary>
    public static MainWindow Window(AppConfig? config = null)
    {
        QuitOpen();
        return _open = new MainWindow(config ?? new AppConfig
        {
            Server = Provider, Mirrors = [], TmdbToken = "stub-tmdb-token",
            TmdbApiUrl = "http://127.0.0.1:18081/3/", TmdbImageUrl = "http://127.0.0.1:18081/t/p/",
        });
    }

    /// <summary>Closes the open window as the system does when it shuts down, which the program lets through unasked.</summary>
    public static void QuitOpen()
    {
        if (_open is not { PlatformImpl: { } impl } window) return;
        ((Func<WindowCloseReason, bool>)typeof(Avalonia.Platform.IWindowImpl).GetProperty("Closing")!.GetValue(impl)!)(WindowCloseReason.OSShutdown);
        window.Close();
    }

    static bool Answers()
    {
        try { using var client = new TcpClient(); client.Connect("127.0.0.1", 18080); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose() => _process?.Kill(entireProcessTree: true);
}

[CollectionDefinition("window")]
public sealed class WindowCollection : ICollectionFixture<StandIns>;
