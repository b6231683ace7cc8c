using System.Diagnostics;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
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

    internal static MainWindow? _open;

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

/// <summary>Drives the window as a user does, for the window's tests.</summary>
public static class Drive
{
    public static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();
    public static bool Shows(ILogical root, string text) =>
        All<TextBlock>(root).Any(t => t.Text == text) || All<ContentControl>(root).Any(c => c.Content as string == text);
    public static T Named<T>(ILogical root, string name) where T : Control => All<T>(root).First(c => c.Name == name);
    public static bool Has(ILogical root, string name) => All<Control>(root).Any(c => c.Name == name);

    /// <summary>Runs the UI until <paramref name="done"/> holds (pages load and lay out off the UI thread).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 1200 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        // A wait that runs out says what the open window shows, so that a failure can be told apart from a slow run.
        Assert.True(done(), "Not reached. The window shows: " + string.Join(" | ", StandIns._open is { } window ? All<TextBlock>(window).Select(t => t.Text) : []));
    }

    public static void Click(Control? control) =>
        control!.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    public static void Press(Control control, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        control.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });
}
