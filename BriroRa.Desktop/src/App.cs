/*
 * Starts the Avalonia application by setting language preferences before the XAML load, then
 * initializing Glass. On a classic desktop lifetime it creates the main window, hands it the
 * parsed command-line request and only then starts the single-instance listener.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace BriroRa.Desktop;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        LanguagePreferences.Initialize(null);
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Glass.Initialize();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the main window ends the application even if other windows stay open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new MainWindow();
            desktop.MainWindow = window;
            // Null arguments become an empty array, so Parse always receives an array.
            window.IntegrateWithShell(LaunchRequest.Parse(desktop.Args ?? Array.Empty<string>()));
            SingleInstance.Listen();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
