/*
 * Applies remembered audio and subtitle languages to a newly started stream, stores the user's own
 * track choices, and runs the next-episode countdown card; it also holds the playback events, the
 * media-session binding, the service notice and the async factory. ApplyTrackPreferences reads the
 * profile's preference through the injected PreferredTracks and starts a cancellable background
 * run. A manual choice cancels that run and saves the new language through RememberTracks. For the
 * countdown, UpdateUpNext shows the card when it is due, _upNextTimer calls TickUpNext, and
 * elapsed time only grows while UpNextCounting holds. A non-null _upNextEpisode is what marks the
 * card as offered.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class PlayerView : UserControl
{
    /// <summary>
    /// Polls up to 50 times at 100 ms, about 5 s in all, for VLC to report audio tracks, then waits
    /// 300 ms more. If no tracks appear it still goes on, and the picks may then find nothing.
    /// Cancellation while waiting and a player disposed during the wait both end the run quietly.
    /// </summary>
    async Task ApplyTrackPreferencesAsync(TrackPreference preference, MediaPlayer player, long generation,
        CancellationToken token)
    {
        try
        {
            for (var attempt = 0; attempt < 50 && player.AudioTrackCount <= 0; attempt++)
                await Task.Delay(100, token);
            await Task.Delay(300, token);
            // Generation and player were captured when the run started; if recovery or a new
            // stream replaced them, the run stops so an old preference can't touch the new stream.
            if (!Current(generation) || !ReferenceEquals(player, _mp)) return;

            var audioId = TrackLanguages.Pick(TrackLanguagesOf(TrackType.Audio), preference.Audio);
            // Switches only when the picked id differs from the current track, so no needless
            // track change happens.
            if (audioId is { } audioTrack && audioTrack != player.AudioTrack)
                player.SetAudioTrack(audioTrack);

            // The literal "off" is what ChooseSubtitleTrack stores for a disabled subtitle; it
            // maps to SPU -1. Any other value goes through TrackLanguages.Pick, and a null pick
            // leaves subtitles as they are.
            if (preference.Subtitle == "off")
            {
                if (player.Spu != -1) player.SetSpu(-1);
            }
            else if (TrackLanguages.Pick(TrackLanguagesOf(TrackType.Text), preference.Subtitle) is { } subtitleId
                && subtitleId != player.Spu)
                player.SetSpu(subtitleId);
            // Refreshes the track menus so they show the tracks just set.
            RefreshChoices();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Injected by the window: the profile's remembered tracks and how to remember a choice; null = none.</summary>
    internal Func<CatalogItem, TrackPreference>? PreferredTracks { get; set; }
    /// <summary>
    /// Remember passes an empty string for whichever of audio or subtitle did not change.
    /// </summary>
    internal Func<CatalogItem, string, string, Task>? RememberTracks { get; set; }

    /// <summary>Puts the remembered audio and subtitle languages on the stream that just started.</summary>
    void ApplyTrackPreferences()
    {
        // Does nothing without the callback or when both remembered languages are empty.
        if (PreferredTracks?.Invoke(_request.Item) is not { } preference || (preference.Audio.Length == 0 && preference.Subtitle.Length == 0)) return;
        // Cancelling the earlier source stops a run still waiting on the previous stream, so two
        // runs never race to set tracks.
        _trackPreferenceCts?.Cancel();
        _trackPreferenceCts = new CancellationTokenSource();
        // Runs without being awaited; it gets the current player and generation now so it can
        // detect that either was replaced.
        _ = ApplyTrackPreferencesAsync(preference, _mp, _recovery.Generation, _trackPreferenceCts.Token);
    }

    /// <summary>The player's audio or subtitle tracks with the language their tag or name gives.</summary>
    IReadOnlyList<TrackLanguage> TrackLanguagesOf(TrackType type)
    {
        // With no media loaded the track list is empty, and languages then come only from the
        // description names.
        var tracks = _media?.Tracks ?? [];
        var descriptions = type == TrackType.Audio ? _mp.AudioTrackDescription : _mp.SpuDescription;
        // Id -1 is the entry this code uses for "off", so it is left out of the language list.
        return descriptions.Where(d => d.Id != -1).Select(d =>
        {
            var track = tracks.FirstOrDefault(t => t.TrackType == type && t.Id == d.Id);
            // The forced flag comes from the description name, or from the track description when
            // the name is null.
            return new TrackLanguage(d.Id, TrackLanguages.Normalize(track.Language, d.Name), TrackLanguages.IsForced(d.Name ?? track.Description));
        }).ToArray();
    }

    /// <summary>
    /// The user's pick cancels any pending automatic run so that run can't override it; the
    /// language is saved only if VLC accepted the switch and a language is known.
    /// </summary>
    void ChooseAudioTrack(int id)
    {
        _trackPreferenceCts?.Cancel();
        if (!_mp.SetAudioTrack(id)) return;
        var language = TrackLanguagesOf(TrackType.Audio).FirstOrDefault(t => t.Id == id).Language;
        if (!string.IsNullOrEmpty(language)) Remember(language, null);
    }

    /// <summary>
    /// Same order as for audio: cancel the automatic run, then switch, then save.
    /// </summary>
    void ChooseSubtitleTrack(int id)
    {
        _trackPreferenceCts?.Cancel();
        if (!_mp.SetSpu(id)) return;
        if (id == -1)
        {
            // Turning subtitles off is saved as "off", which ApplyTrackPreferencesAsync reads back
            // as SPU -1.
            Remember(null, "off");
            return;
        }
        var track = TrackLanguagesOf(TrackType.Text).FirstOrDefault(t => t.Id == id);
        // Saves the track's Key rather than its Language, and only when a language was found.
        if (!string.IsNullOrEmpty(track.Language)) Remember(null, track.Key);
    }

    void Remember(string? audio, string? subtitle)
    {
        // Copies the delegate before the asynchronous save, so a later reassignment does not
        // change which callback runs.
        var remember = RememberTracks;
        // Live channels never store track choices.
        if (remember == null || _request?.Item.Kind == MediaKind.Live) return;
        var item = _request!.Item;
        _ = Save();

        async Task Save()
        {
            // A failed save is swallowed; playback goes on without the remembered choice.
            try { await remember(item, audio ?? "", subtitle ?? ""); }
            catch { }
        }
    }

#region Nächste Episode
    // Die Restzeit zieht aus der Wiedergabeposition, nicht aus einer eigenen
    // Uhr: Eine Uhr liefe weiter, während VLC stoppt, und zählte so die Pause
    // im Archiv weg.
    internal static bool UpNextDue(long position, long duration) =>
        duration > UpNextLead.TotalMilliseconds * 2
        && position > 0
        && duration - position <= UpNextLead.TotalMilliseconds;

    /// <summary>
    /// The offer is limited to series episodes outside archive playback that have a following
    /// episode. Dismissal is tied to one episode id, so the next episode can offer again.
    /// </summary>
    bool UpNextAllowed =>
        _request is { Item.Kind: MediaKind.Series, Archive: null, Episode: { } episode }
        && episode.Id != _upNextDismissed
        && NextEpisode() is not null;

    /// <summary>
    /// The countdown pauses while the drawer is open, during a switch, and while paused or
    /// buffering; once playback has ended it always runs.
    /// </summary>
    bool UpNextCounting => !_drawer.IsVisible && !_switching && (_ended || (_mp.IsPlaying && !_buffering));

    /// <summary>
    /// Builds a full card and a compact pill, both in overlay row 1; UpdateUpNextCard shows at most
    /// one of them. The tick handler is attached here, so this must run only once.
    /// </summary>
    void BuildUpNext(Grid overlay)
    {
        _upNextTitle.MaxLines = 2;
        _upNextTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        var label = Ui.Text(L.T("Nächste Episode", "Next episode"), 11, Ui.TextSecondary, FontWeight.Bold);
        var text = Ui.Stack(4, label, _upNextTitle, _upNextCountdown);

        var content = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12 };
        content.Children.Add(_upNextArt);
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        // _upNextFill scales the bar horizontally from its left edge, which the origin (0, 0.5)
        // sets.
        var fillBar = new Border
        {
            Background = Ui.ProgressFill,
            CornerRadius = new CornerRadius(1.5),
            RenderTransform = _upNextFill,
            RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative),
        };
        // Clipping keeps the scaled fill inside the rounded track.
        var progress = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), Background = Ui.ProgressTrack, ClipToBounds = true, Child = fillBar };

        var play = Ui.Button(L.T("Jetzt abspielen", "Play now"), "play", "primary",
            () => { _ = PlayUpNextAsync(); });
        play.Name = "UpNextPlay";
        var cancel = Ui.Button(L.T("Abbrechen", "Cancel"), null, "glass", DismissUpNext);
        cancel.Name = "UpNextDismiss";

        _upNext.Child = Ui.Stack(12, content, progress, Ui.Row(8, play, cancel));
        _upNext.RenderTransform = _upNextRise;

        var compactPlay = Ui.IconButton("play", L.T("Nächste Episode jetzt abspielen", "Play next episode now"),
            () => { _ = PlayUpNextAsync(); });
        compactPlay.Name = "UpNextPlayCompact";
        compactPlay.Classes.Add("player-control");
        var compactCancel = Ui.IconButton("close", L.T("Nächste Episode abbrechen", "Cancel next episode"), DismissUpNext);
        compactCancel.Name = "UpNextDismissCompact";
        compactCancel.Classes.Add("player-control");
        _upNextPillText.Margin = new Thickness(0, 0, 6, 0);
        _upNextPill.Child = Ui.Row(2, _upNextPillText, compactPlay, compactCancel);
        _upNextPill.CornerRadius = new CornerRadius(22);

        foreach (var card in new[] { _upNext, _upNextPill })
        {
            Grid.SetRow(card, 1);
            overlay.Children.Add(card);
        }
        _upNextTimer.Tick += (_, _) => TickUpNext();
    }

    /// <summary>
    /// Shows the card once it is due while playing, and hides it again if a seek moves the position
    /// back out of the window. After the end, OfferUpNextAtEnd handles the card instead.
    /// </summary>
    void UpdateUpNext(long position, long duration)
    {
        if (_ended || !UpNextAllowed) return;
        var due = UpNextDue(position, duration);
        if (due && _upNextEpisode is null && _mp.IsPlaying) ShowUpNext();
        else if (!due && _upNextEpisode is not null) HideUpNext();
    }

    /// <summary>
    /// Returns false when no next episode may be offered, so the caller can show its normal end
    /// state; otherwise the card replaces the message panel.
    /// </summary>
    bool OfferUpNextAtEnd()
    {
        if (!UpNextAllowed) return false;
        if (_upNextEpisode is null) ShowUpNext();
        _messagePanel.IsVisible = false;
        return true;
    }

    /// <summary>
    /// Restarts the countdown from zero and stamps the current time, so TickUpNext measures from
    /// this moment.
    /// </summary>
    void ShowUpNext()
    {
        var episode = NextEpisode();
        if (episode is null) return;
        _upNextEpisode = episode;
        _upNextElapsed = TimeSpan.Zero;
        _upNextTick = Stopwatch.GetTimestamp();

        // Uses the injected preview when it gives one; otherwise it loads the episode image.
        var art = _episodePreview?.Invoke(episode) ?? new RemoteImage(episode.Image, 240);
        art.Width = 128; art.Height = 72;
        _upNextArt.Child = art;
        _upNextTitle.Text = L.T($"S{episode.Season}:F{episode.Number} · ", $"S{episode.Season}:E{episode.Number} · ") + episode.Title;
        PaintUpNext();
        UpdateUpNextCard();
        // Only the full card rises in; the pill just appears.
        if (_upNext.IsVisible) RiseIn(_upNext, _upNextRise);
        _upNextTimer.Start();
    }

    void HideUpNext()
    {
        // If keyboard focus is inside the card or pill, it moves back to the player first, so
        // focus is not left on a hidden control.
        if (_upNext.IsKeyboardFocusWithin || _upNextPill.IsKeyboardFocusWithin) Focus();
        _upNextEpisode = null;
        _upNextTimer.Stop();
        _upNextArt.Child = null;
        UpdateUpNextCard();
    }

    /// <summary>
    /// Records the current episode id so UpNextAllowed stays false for the rest of this episode;
    /// after the end, the end message takes the card's place.
    /// </summary>
    void DismissUpNext()
    {
        _upNextDismissed = _request?.Episode?.Id;
        HideUpNext();
        if (_ended) ShowEndMessage();
    }

    async Task PlayUpNextAsync()
    {
        // Hiding first stops the timer, so no further tick can start the next episode a second
        // time.
        HideUpNext();
        await NextAsync();
    }

    void UpdateUpNextCard()
    {
        var showing = _upNextEpisode is not null && !_drawer.IsVisible && !_closing;
        // Im Kleinstfenster hat keine Karte neben den Knöpfen Platz mehr: dort
        // bleibt eine winzige Leiste über der Steuerung.
        var compact = IsPictureInPicture || Bounds.Width < 640 || Bounds.Height < 420;
        // Compact when in picture-in-picture or when the view is under 640×420 in either
        // dimension; for example 800 wide by 400 high shows the pill.
        _upNext.IsVisible = showing && !compact;
        _upNextPill.IsVisible = showing && compact;
        _upNext.Margin = new Thickness(24, 24, _cinematic ? 28 : 12, 24);
    }

    /// <summary>
    /// The tick stamp always moves forward, so time spent paused is skipped and never added later.
    /// </summary>
    void TickUpNext()
    {
        if (_upNextEpisode is null || _closing) { _upNextTimer.Stop(); return; }
        var now = Stopwatch.GetTimestamp();
        if (UpNextCounting) _upNextElapsed += Stopwatch.GetElapsedTime(_upNextTick, now);
        _upNextTick = now;
        // Once the elapsed time reaches the countdown, the next episode starts on its own.
        if (_upNextElapsed >= UpNextCountdown) { _ = PlayUpNextAsync(); return; }
        PaintUpNext();
    }

    void PaintUpNext()
    {
        // Rounding up shows 5 s for 4.2 s left and reaches 0 only at the very end; the fill is the
        // elapsed share of the countdown, clamped to 0 to 1.
        var seconds = (int)Math.Ceiling((UpNextCountdown - _upNextElapsed).TotalSeconds);
        _upNextCountdown.Text = L.T($"Startet in {seconds} s", $"Starts in {seconds} s");
        _upNextPillText.Text = L.T($"Nächste Episode in {seconds} s", $"Next episode in {seconds} s");
        _upNextFill.ScaleX = Math.Clamp(_upNextElapsed / UpNextCountdown, 0, 1);
    }

    void ShowEndMessage()
    {
        _message.Text = NextEpisode() is null
            ? L.T("Wiedergabe beendet.", "Playback finished.")
            : L.T("Episode beendet. Die nächste Episode ist bereit.", "Episode finished. The next episode is ready.");
        _messagePanel.IsVisible = true;
    }
#endregion

    public event EventHandler? PlaybackClosed;
    public event EventHandler<PlaybackRequest>? PlaybackStarted;
    internal event Action<bool>? FullscreenChanged;

    public string? PlaybackTitle => _request?.Title;
    internal bool IsStreaming => _request is { Url.IsFile: false };
    internal LibVLCSharp.Shared.MediaPlayer? NativePlayer => _mp;
    internal bool IsActivelyPlaying => !_closing && !_disposed && _mp.IsPlaying;

    internal bool IsLiveStream => _request is { Item.Kind: MediaKind.Live, Archive: null };
    /// <summary>
    /// HLS when the URL path ends in .m3u8 in any case; otherwise, and with no request, Direct.
    /// </summary>
    internal LiveStreamFormat LiveFormat => _request?.Url.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) == true
        ? LiveStreamFormat.Hls : LiveStreamFormat.Direct;
    internal void RevealControls() => Reveal();

    /// <summary>The system media controls show what plays and where, and their buttons act on this player.</summary>
    internal void BindMediaSession(MediaSession session)
    {
        // Button and seek callbacks from the system arrive off the UI thread, so they are posted
        // to it and ignored once the player is closing or disposed.
        session.Attach(this, button => Dispatcher.UIThread.Post(() =>
        {
            if (_closing || _disposed) return;
            switch (button)
            {
                // Play toggles only when paused and Pause only when playing; these labels fall
                // through to the same TogglePause.
                case MediaButton.Play when !_mp.IsPlaying:
                case MediaButton.Pause when _mp.IsPlaying:
                case MediaButton.PlayPause: TogglePause(); break;
                case MediaButton.Stop: _ = ClosePlaybackAsync(); break;
                // Next and Previous change channel when zapping is possible; otherwise Next moves
                // to the next episode and Previous does nothing.
                case MediaButton.Next or MediaButton.Previous when CanZap: ZapBy(button == MediaButton.Next ? 1 : -1); break;
                case MediaButton.Next: _ = NextAsync(); break;
            }
        }), position => Dispatcher.UIThread.Post(() => SeekTo((long)position.TotalMilliseconds)));
        PlaybackStarted += (_, request) => session.Show(this, MediaSession.Describe(request), request.Seekable, NextEpisode() is not null);
        PlayStateChanged += playing => session.SetPlaying(this, playing);
        // The timeline updates on every playback timer tick, with a negative duration shown as
        // zero.
        _timer.Tick += (_, _) => session.SetTimeline(this, TimeSpan.FromMilliseconds(_lastPosition), TimeSpan.FromMilliseconds(Math.Max(0, _lastDuration)));
        PlaybackClosed += (_, _) => session.Detach(this);
    }

    /// <summary>
    /// Replaces any notice already shown; a null or empty title just removes it, and nothing
    /// happens unless the controls root is a Grid.
    /// </summary>
    internal void SetServiceNotice(string? title, Action? open = null)
    {
        if (ControlsRoot is not Grid overlay) return;
        if (_serviceNotice is not null)
        {
            overlay.Children.Remove(_serviceNotice);
            _serviceNotice = null;
        }
        if (string.IsNullOrEmpty(title)) return;

        var text = Ui.Text(title, 14, null, FontWeight.DemiBold);
        text.MaxLines = 2;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        var content = Ui.Stack(12, text, Ui.Button(L.T("Nachricht lesen", "Read message"), null, "primary", open));
        _serviceNotice = Glass(new Border
        {
            Name = "PlayerServiceNotice",
            Padding = new Thickness(20),
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(24),
            Child = content,
        });
        Grid.SetRow(_serviceNotice, 1);
        overlay.Children.Add(_serviceNotice);
    }

    /// <summary>
    /// If the constructor throws, the media player just created is disposed before the exception is
    /// rethrown.
    /// </summary>
    public static async Task<PlayerView> CreateAsync(PlaybackRequest request, IReadOnlyList<Episode> episodes, int volume,
             Func<Episode, PlaybackRequest?> episodeRequest, Func<PlaybackRequest, long, long, int, Task> save,
             Func<Episode, Control?>? episodePreview = null)
    {
        var (lib, mp) = await PlaybackRuntime.CreateAsync(volume);
        try
        {
            return new PlayerView(request, episodes, volume, episodeRequest, save, lib, mp, episodePreview);
        }
        catch
        {
            mp.Dispose();
            throw;
        }
    }
}
