/*
 * Tests the window's ties to the desktop: launch links, saved placement, close confirmation and
 * the jump list. Most tests run the real window headless inside the shared "window" collection,
 * where the StandIns fixture serves the provider.
 */
using System.Reflection;
using Avalonia;

namespace BriroRa.Tests;

/// <summary>
/// Sharing one collection keeps these tests from running alongside the other window tests, and they
/// all use the one StandIns fixture.
/// </summary>
[Collection("window")]
public class ShellTests
{
    [AvaloniaFact]
    public async Task ALaunchLinkOpensOnceSignedIn()
    {
        var window = StandIns.Window();
        window.Show();
        // The link is given before sign-in; the search opens only once sign-in has finished.
        window.IntegrateWithShell(LaunchRequest.Parse(["--open", "search"]));
        await window.SignInAsync(StandIns.User, StandIns.Password, CancellationToken.None);
        // Polls up to 100 times at 100 ms.
        for (var waited = 0; waited < 100 && WindowStartTests.FindNamed(window, "GlobalSearch") is null; waited++) await Task.Delay(100);
        Assert.NotNull(WindowStartTests.FindNamed(window, "GlobalSearch"));
    }

    [AvaloniaFact]
    public void TheKeptPlacementIsRestoredAtTheNextStart()
    {
        StandIns.QuitOpen();
        WindowPlacement.Save(new WindowPlacement.Saved(120, 60, 1200, 800, false));
        var window = StandIns.Window();
        Assert.Equal((new PixelPoint(120, 60), 1200d, 800d), (window.Position, window.Width, window.Height));
    }

    [AvaloniaFact]
    public async Task ClosingAsksFirstAndQuitsOnlyWhenConfirmed()
    {
        var window = StandIns.Window();
        window.Show();
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.SetResult();
        // Declining the exit dialog leaves the window open.
        AskToClose(window);
        window.ExitDialog.Close(false);
        await Task.Delay(100);
        Assert.True(window.IsVisible);
        // Confirming closes it; the wait fails after 10 seconds.
        AskToClose(window);
        window.ExitDialog.Close(true);
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>As the title bar's close button does: the platform asks the window whether it may close.</summary>
    static void AskToClose(Window window) => ((Func<WindowCloseReason, bool>)typeof(Avalonia.Platform.IWindowImpl)
        .GetProperty("Closing", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(window.PlatformImpl)!)(WindowCloseReason.WindowClosing);

    [Fact]
    public void TheJumpListIsWindowsOnlyAndItsLinksAreOnesTheStartReads()
    {
        var request = new LaunchRequest(MediaKind.Series, "301", "30112");
        // A request's Arguments, split on spaces, parse back to an equal request.
        Assert.Equal(request, LaunchRequest.Parse(request.Arguments.Split(' ')));
        Assert.True(TaskbarJumpList.PublishAsync(new JumpListContent([("Harbor Precinct", request)]), null).IsCompletedSuccessfully);
    }

    [Fact]
    public void MalformedLaunchLinksAreRefused()
    {
        // Refused: wrong part counts, an unknown kind, an empty id, an id with a space and an id
        // of 65 characters.
        Assert.All(new[] { "live:1:2", "movie:a:b", "tv:1", "movie:", "movie:a b", "series:" + new string('x', 65) },
            value => Assert.Null(LaunchRequest.ParseValue(value)));
        // --open with no value gives null.
        Assert.Null(LaunchRequest.Parse(["--open"]));
    }

    [Fact]
    public void APlacementThatNoLongerFitsIsPulledOntoTheScreen()
    {
        // A 1600 × 1000 placement on a 1280 × 800 screen with a 16 × 40 frame shrinks to 1264 ×
        // 760 and moves to 0,0, still maximized.
        var fit = WindowPlacement.ForScreen(new PixelRect(0, 0, 1280, 800), 1, new Size(16, 40), new WindowPlacement.Saved(900, 500, 1600, 1000, true));
        Assert.Equal((new Size(1264, 760), new PixelPoint(0, 0), true), (fit.Client, fit.Position, fit.Maximized));
        var fresh = WindowPlacement.ForScreen(new PixelRect(0, 0, 1920, 1080), 1, new Size(16, 40), null);
        // With nothing saved, the window is centred with its frame: (1920 − 1440 − 16) / 2 = 232
        // and (1080 − 940 − 40) / 2 = 50.
        Assert.Equal((new Size(1440, 940), new PixelPoint(232, 50)), (fresh.Client, fresh.Position));
    }
}
