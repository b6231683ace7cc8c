using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace BriroRa.Desktop;

/// <summary>One running instance per user: a named mutex held for the process's lifetime, and a
/// local pipe of the same name on which a second start hands over its launch request.</summary>
internal static class SingleInstance
{
    /// <summary>Per user, across login sessions (on Unix a plain named mutex only spans one session).</summary>
    internal static string Name = "RALDEZA-PLAY-" + Environment.UserName;
    static Action<LaunchRequest>? _open;

    /// <summary>The held lifetime, or null after the request went to the instance that already runs.</summary>
    public static Mutex? Acquire(LaunchRequest? request)
    {
        var mutex = new Mutex(false, Name, new NamedWaitHandleOptions { CurrentSessionOnly = false });
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }  // the last instance crashed
        if (owned) return mutex;
        mutex.Dispose();
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(request?.Value ?? "");
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Diagnostics.Record("single-instance", e);
        }
        return null;
    }

    /// <summary>Requests that arrive from later starts go to <paramref name="open"/> on the UI thread.</summary>
    public static void ListenForOpenRequests(Action<LaunchRequest> open) => _open = open;

    /// <summary>Receives later starts: each brings the window to the front and hands on its request.</summary>
    public static void Listen() => _ = Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                var request = LaunchRequest.ParseValue(await new StreamReader(pipe).ReadLineAsync() ?? "");
                Dispatcher.UIThread.Post(() =>
                {
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
                    {
                        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                        window.Activate();
                    }
                    if (request is not null) _open?.Invoke(request);
                });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Diagnostics.Record("single-instance", e);
                await Task.Delay(1000);
            }
        }
    });

    /// <summary>A plain error message that needs no running UI; without a display it goes to stderr only.</summary>
    public static void ShowError(string message)
    {
        Console.Error.WriteLine(message);
        if (OperatingSystem.IsWindows()) { MessageBoxW(IntPtr.Zero, message, "RALDEZA PLAY", 0x10); return; }
        try
        {
            using var dialog = OperatingSystem.IsMacOS()
                ? Process.Start("osascript", ["-e", "on run argv", "-e", "display alert \"RALDEZA PLAY\" message (item 1 of argv) as critical", "-e", "end run", message])
                : Process.Start("zenity", ["--error", "--title=RALDEZA PLAY", "--text", message]);
            dialog?.WaitForExit();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
