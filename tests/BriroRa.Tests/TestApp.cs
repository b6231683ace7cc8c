using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BriroRa.Tests.TestApp))]

namespace BriroRa.Tests;

/// <summary>The program's own App on Avalonia's headless platform, for [AvaloniaFact] tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<BriroRa.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
