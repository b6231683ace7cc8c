/*
 * Plays movies, episodes and live channels in a shown main window and checks resume positions, the
 * player's keys, remembered tracks, zapping, filters, stream format, and the guide's start-over
 * and replay. SignedIn uses a remembered sign-in when the window restores one and signs in
 * otherwise. Started subscribes to PlaybackStarted before acting, so it catches the request the
 * player switches to. Playing waits for an ActivePlayer that differs from the one before and is
 * actively playing, which is how a new playback is told apart from the previous one.
 */
using Avalonia.Controls.Primitives;

namespace BriroRa.Tests;

/// <summary>Playback against the stand-in provider: movies and episodes with resume, the player's keys and
/// remembered tracks, live TV and the guide's catch-up.</summary>
[Collection("window")]
public class PlaybackTests
{
    /// <summary>
    /// The same item is played twice, so the second play can find the progress that the first one
    /// saved.
    /// </summary>
    static readonly CatalogItem Movie = new("201", MediaKind.Movie, "The Silent Harbor (2019)", "10", "");

    static async Task<MainWindow> SignedIn()
    {
        var window = StandIns.Window();
        window.Show();
        // A sign-in that an earlier window remembered is restored at the start.
        await window.RestoreCompletion;
        // The login page is present only when no sign-in was restored.
        if (WindowStartTests.FindNamed(window, "LoginPage") is not null)
            await window.SignInAsync(StandIns.User, StandIns.Password, CancellationToken.None);
        return window;
    }

    /// <summary>The player's controls, which its video view shows over the picture.</summary>
    static ILogical Controls(PlayerView player) =>
        (ILogical)player.GetLogicalDescendants().OfType<LibVLCSharp.Avalonia.VideoView>().Single().Content!;

    /// <summary>Does <paramref name="act"/> and returns the request the running player switches to.</summary>
    static async Task<PlaybackRequest> Started(PlayerView player, Action act)
    {
        // TrySetResult keeps only the first start. Any later start reported to this handler is
        // ignored.
        var started = new TaskCompletionSource<PlaybackRequest>();
        player.PlaybackStarted += (_, r) => started.TrySetResult(r);
        act();
        await Until(() => started.Task.IsCompleted);
        // Result is read only after the task has completed, so reading it does not block.
        return started.Task.Result;
    }

    /// <summary>Waits for a new player that plays and satisfies <paramref name="shows"/>.</summary>
    static async Task<PlayerView> Playing(MainWindow window, Func<PlayerView, bool> shows)
    {
        var before = window.ActivePlayer;
        // Comparing with before rejects the player that was active at the call, so a leftover from
        // earlier playback is not mistaken for the new one.
        await Until(() => window.ActivePlayer is { IsActivelyPlaying: true } player && player != before && shows(player));
        return window.ActivePlayer!;
    }

    /// <summary>
    /// Only visible buttons count here. A button matches by its string content or by any TextBlock
    /// inside it.
    /// </summary>
    static Button Labelled(ILogical root, string text) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => b.IsEffectivelyVisible && (b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)));

    static async Task<PlayerView> FirstEpisodePlaying(MainWindow window)
    {
        await window.ShowDetailsAsync(new CatalogItem("301", MediaKind.Series, "Harbor Precinct", "20", ""));
        // The details can render after ShowDetailsAsync returns, so the thumbnail is polled for
        // before it is clicked.
        await Until(() => Has(window, "EpisodeThumbnail"));
        Click(Named<Button>(window, "EpisodeThumbnail"));
        return await Playing(window, p => p.PlaybackTitle == "Harbor Precinct - S01E01 - Ankunft");
    }

    static async Task<PlayerView> LiveChannelPlaying(MainWindow window)
    {
        await window.NavigateAsync("Live TV");
        await Until(() => Has(window, "LiveStageWatch"));
        Click(Named<Button>(window, "LiveStageWatch"));
        return await Playing(window, p => p.PlaybackTitle == "DE: Tagesblick HD");
    }

    [AvaloniaFact]
    public async Task MovieResumesWhereItWasLeft()
    {
        var window = await SignedIn();
        await window.PlayAsync(Movie);
        var player = window.ActivePlayer!;
        // A first play has no saved progress, so it starts at 0.
        Assert.Equal(0, (await Started(player, () => { })).ResumeMs);
        // Plays past 3 seconds before closing, so there is a position to resume.
        await Until(() => player.TimelinePosition > 3000);
        await player.ClosePlaybackAsync();
        Assert.Null(window.ActivePlayer);
        await window.PlayAsync(Movie);
        // Resume is checked as a range of 1 to 15 seconds, because the exact saved position
        // depends on timing.
        Assert.InRange((await Started(window.ActivePlayer!, () => { })).ResumeMs, 1000, 15000);
        await window.ActivePlayer!.ClosePlaybackAsync();
    }

    [AvaloniaFact]
    public async Task EpisodeEndOffersTheNextEpisode()
    {
        var window = await SignedIn();
        var player = await FirstEpisodePlaying(window);
        // The test expects key 9 to bring the episode to the point where the up-next panel shows.
        Press(player, Key.D9);
        await Until(() => Named<Border>(Controls(player), "PlayerUpNext").IsVisible);
        // Clicking the up-next button must start episode 2.
        Assert.Equal(2, (await Started(player, () => Click(Named<Button>(Controls(player), "UpNextPlay")))).Episode!.Number);
        await player.ClosePlaybackAsync();
    }

    [AvaloniaFact]
    public async Task PlayerKeysAndRememberedTracks()
    {
        var window = await SignedIn();
        var player = await FirstEpisodePlaying(window);
        Press(player, Key.D5);
        // After pressing 5, the position must settle between 8 and 14 seconds.
        await Until(() => player.TimelinePosition is > 8000 and < 14000);
        Press(player, Key.Space);
        await Until(() => player.NativePlayer!.State == LibVLCSharp.Shared.VLCState.Paused);
        Press(player, Key.M);
        Assert.True(player.NativePlayer!.Mute);
        Press(player, Key.F);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        // Each Escape undoes one layer: this one leaves full screen, the next leaves
        // picture-in-picture, and the last closes the player.
        Press(player, Key.Escape);
        Assert.NotEqual(WindowState.FullScreen, window.WindowState);
        Press(player, Key.P, KeyModifiers.Control);
        Assert.True(player.IsPictureInPicture);
        Press(player, Key.Escape);
        Assert.False(player.IsPictureInPicture);
        // A track choice is kept in the profile the window hands the player (the stand-in's media has no languages).
        await player.RememberTracks!(Movie, "deu", "off");
        Assert.Equal(new TrackPreference("deu", "off"), player.PreferredTracks!(Movie));
        Press(player, Key.Escape);
        await Until(() => window.ActivePlayer is null);
    }

    [AvaloniaFact]
    public async Task LiveChannelPlaysZapsFiltersAndChangesFormat()
    {
        var window = await SignedIn();
        var player = await LiveChannelPlaying(window);
        // The zap lands once the keys pause, and the next channel plays; the first one's start may still be on its way.
        Press(player, Key.Down);
        await Until(() => player.PlaybackTitle == "DE: Info 24" && player.IsActivelyPlaying);
        var list = Named<ListBox>(window, "LiveChannelList");
        Click(Named<ToggleButton>(window, "LiveFilterRecent"));
        // Recent holds the two channels played so far, the first one and the zapped one. All shows
        // 8 channels, and the search "motor" leaves 1.
        await Until(() => list.ItemCount == 2);
        Click(Named<ToggleButton>(window, "LiveFilterAll"));
        await Until(() => list.ItemCount == 8);
        Named<TextBox>(window, "LiveSearch").Text = "motor";
        await Until(() => list.ItemCount == 1);
        // Choosing HLS restarts the channel, so a new player in that format is awaited and then
        // closed.
        Click(Labelled(Named<Control>(window, "LiveStreamFormats"), "HLS"));
        await (await Playing(window, p => p.LiveFormat == LiveStreamFormat.Hls)).ClosePlaybackAsync();
    }

    [AvaloniaFact]
    public async Task GuideStartsOverReturnsToLiveAndReplaysAPastProgramme()
    {
        var window = await SignedIn();
        var player = await LiveChannelPlaying(window);
        // Start over needs the programme to have run for a minute (a new one starts every half hour).
        if (DateTime.UtcNow.Minute % 30 == 0) await Task.Delay(TimeSpan.FromSeconds(61 - DateTime.UtcNow.Second));
        var action = Named<Button>(Controls(player), "PlayerLiveAction");
        await Until(() => action.IsVisible);
        // The first click starts over: an archive request whose start lies at least a minute back
        // and whose end is still ahead.
        var over = await Started(player, () => Click(action));
        Assert.True(over.Archive!.Start <= DateTimeOffset.UtcNow.AddMinutes(-1) && over.Archive.End > DateTimeOffset.UtcNow);
        // The same button then returns to live, which is a request with no archive.
        Assert.Null((await Started(player, () => Click(action))).Archive);
        Click(Named<ToggleButton>(window, "EpgPrevious"));
        await Until(() => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Watch replay"));
        Click(Labelled(window, "Watch replay"));
        // The replay plays a request that is not a live stream.
        await (await Playing(window, p => !p.IsLiveStream)).ClosePlaybackAsync();
    }
}
