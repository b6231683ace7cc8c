/*
 * Starts the desktop app. It first installs process-wide handlers that record fatal and background
 * exceptions, and it can run a playback self-check that skips the UI. Otherwise it takes a
 * single-instance lock and sends the last session's pending crash reports before starting
 * Avalonia. If a crash is terminating or startup fails, the error text and a time budget go to
 * CrashReports.SendWhile. The lock is released and disposed however the UI run ends.
 */
using BriroRa.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BriroRa.Desktop;

internal static class Program
{
    /// <summary>
    /// Time budget passed to CrashReports.SendWhile on both failure paths below.
    /// </summary>
    static readonly TimeSpan CrashUploadBudget = TimeSpan.FromSeconds(5);

    [STAThread]
    public static void Main(string[] args)
    {
        // The stores and logs below all live under this folder; a new user may not have it yet
        // (~/.local/share on Linux), and an absent one would resolve to "".
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Throw objects that are not Exception instances are ignored entirely.
            if (e.ExceptionObject is not Exception error) return;
            Diagnostics.Record("fatal", error);
            // Only a terminating exception reaches the user-facing dialog; others are just
            // recorded.
            if (!e.IsTerminating) return;
            CrashReports.SendWhile(() => SingleInstance.ShowError(StartFailure), CrashUploadBudget);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Diagnostics.Record("background", e.Exception);
            // Marking it observed stops the runtime from escalating it further; it is only
            // recorded.
            e.SetObserved();
        };
        // This branch matches exactly one argument and runs before the instance lock is taken. Its
        // result becomes the process exit code.
        if (args is ["--check-playback"]) { Environment.ExitCode = PlaybackRuntime.SelfCheck(); return; }
        var lifetime = SingleInstance.Acquire(LaunchRequest.Parse(args));
        // A null lifetime ends this process without starting the UI.
        if (lifetime is null) return;
        CrashReports.SendPending();  // last session's crash

        // Startup exceptions are recorded and shown instead of escaping. The finally releases the
        // mutex on every path once it is held.
        try { BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
        catch (Exception e)
        {
            Diagnostics.Record("startup", e);
            CrashReports.SendWhile(() => SingleInstance.ShowError(StartFailure), CrashUploadBudget);
        }
        finally { lifetime.ReleaseMutex(); lifetime.Dispose(); }
    }

    /// <summary>
    /// L.T picks between the German and English variants of the text.
    /// </summary>
    static string StartFailure => L.T("RALDEZA PLAY konnte nicht gestartet werden. Bitte starte die App erneut. Falls das Problem bleibt, installiere die aktuelle Version von RALDEZA.cc neu.",
        "RALDEZA PLAY could not start. Please open the app again. If the problem persists, reinstall the latest version from RALDEZA.cc.");

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
