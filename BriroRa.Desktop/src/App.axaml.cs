/*
 * Copies this assembly's version into AppIdentity.Version when the module loads.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Themes.Fluent;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class App : Application
{
}

internal static class AppIdentityInitializer
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        AppIdentity.Version = typeof(AppIdentityInitializer).Assembly.GetName().Version?.ToString(3) ?? AppIdentity.Version;
    }
}
