/*
 * Runs the playback side of the player view. It gives each request a fresh LibVLC media player,
 * wires up that player's events, and shows the state in the card in the middle of the picture
 * (spinner, message, reconnect dots, retry and cancel). SwitchAsync is the way in for every new
 * request: it lets only one switch run at a time, starts a new recovery generation and calls
 * StartAsync, which swaps in the new player and disposes the old one. Player events are posted to
 * the UI thread and dropped once their generation or player is stale. Errors and early ends go
 * through Recover, which either schedules ReconnectAsync or gives up in FailRecovery, while
 * TickAsync keeps the timeline, stall detection and saved progress current.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using BriroRa.Core;
using System.IO;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace BriroRa.Desktop;

public sealed partial class PlayerView : UserControl
{
    /// <summary>
    /// Builds a vertical gradient. With top set, the darkest stop is at the top and it fades to
    /// clear at the bottom; otherwise the order is reversed, so the darkest stop sits at the
    /// bottom.
    /// </summary>
    private static LinearGradientBrush ControlFade(bool top) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = top ? [new(Color.Parse("#D9000000"), 0), new(Color.Parse("#80000000"), .55), new(Color.Parse("#00000000"), 1)]
                             : [new(Color.Parse("#00000000"), 0), new(Color.Parse("#8C000000"), .4), new(Color.Parse("#E6000000"), 1)]
    };

    /// <summary>
    /// Raised on every SetPauseIcon call with true when the pause glyph is shown, even if the state
    /// has not changed.
    /// </summary>
    internal event Action<bool>? PlayStateChanged;

    /// <summary>
    /// Overrides the theme's slider resource keys on this one slider, so other sliders keep their
    /// look.
    /// </summary>
    private static void StyleSlider(Slider slider, double track, double thumb)
    {
        // The empty state gives the base key, for example "SliderTrackFill". The base state uses
        // the Ui brushes, while hover and pressed use fixed brushes.
        foreach (var state in new[] { "", "PointerOver", "Pressed" })
        {
            slider.Resources[$"SliderTrackFill{state}"] = state.Length == 0 ? Ui.ProgressTrack : Brush.Parse("#4DFFFFFF");
            slider.Resources[$"SliderTrackValueFill{state}"] = state.Length == 0 ? Ui.ProgressFill : Brush.Parse("#E4E4E7");
            slider.Resources[$"SliderThumbBackground{state}"] = Ui.Action;
        }
        slider.Resources["SliderTrackThemeHeight"] = track;
        slider.Resources["SliderHorizontalThumbWidth"] = thumb;
        slider.Resources["SliderHorizontalThumbHeight"] = thumb;
        slider.Resources["SliderVerticalThumbWidth"] = thumb;
        slider.Resources["SliderVerticalThumbHeight"] = thumb;
        // Half the thumb size makes the thumb round; for example, a thumb of 12 gets a radius of
        // 6.
        slider.Resources["SliderThumbCornerRadius"] = new CornerRadius(thumb / 2);
        slider.VerticalAlignment = VerticalAlignment.Center;
    }

    private void SetPauseIcon(bool playing)
    {
        // The main button grows from 20 to 26 in cinematic mode, while the picture-in-picture
        // transport always uses 24.
        _pause.Content = Ui.Icon(playing ? "pause" : "play", Brushes.White, _cinematic ? 26 : 20);
        _pictureTransportPause.Content = Ui.Icon(playing ? "pause" : "play", Brushes.White, 24);
        PlayStateChanged?.Invoke(playing);
    }

    private void UpdateSubtitle()
    {
        // A series episode gets its season and episode number. Live TV gets a prefix: plain live
        // without an archive, "start over" while the archive is still recording now, and catch-up
        // once it has ended. Any other kind gets no subtitle.
        _subtitle.Text = _request.Item.Kind switch
        {
            MediaKind.Series when _request.Episode is { } e => _request.Item.DisplayName +
                L.T($" · Staffel {e.Season}, Folge {e.Number}", $" · Season {e.Season}, episode {e.Number}"),
            MediaKind.Live => (_request.Archive is null ? L.T("Live-TV · ", "Live TV · ") :
                _request.Archive.IsRecording(DateTimeOffset.UtcNow) ? L.T("Von Anfang an · ", "Start over · ") : L.T("Sendung nachholen · ", "Catch-up · ")) + _request.Item.DisplayName,
            _ => ""
        };
        // Avoids showing the same text twice when the subtitle would just repeat the title.
        if (_subtitle.Text == _title.Text) _subtitle.Text = "";
        _subtitle.IsVisible = _cinematic && _subtitle.Text.Length > 0;
    }

    /// <summary>
    /// Async work and events carry the generation they started in. They count only while the view
    /// is open and the recovery generation still matches.
    /// </summary>
    private bool Current(long generation) => !_closing && !_disposed && _recovery.IsCurrent(generation);

    /// <summary>
    /// Also rejects events while a reconnect is scheduled, and events from a player that StartAsync
    /// has already replaced, whose handlers stay attached.
    /// </summary>
    private bool AcceptEvent(MediaPlayer player, long generation) =>
        Current(generation) && !_recovery.Scheduled && ReferenceEquals(player, _mp);

    private void UpdateFeedbackLayout()
    {
        // Below 400 px the spinner is hidden, and RefreshFeedback then hides the warning heading
        // too, which keeps the card small.
        bool compact = Bounds.Height < 400;
        _spinnerHost.IsVisible = !compact;
        RefreshFeedback();
        // Leaves room for both control bars plus 12 px, with at least 70 px. For example, a height
        // of 500 with bars of 60 and 120 gives 308.
        _messagePanel.MaxHeight = Math.Max(70, Bounds.Height - _top.Bounds.Height - _bottom.Bounds.Height - 12);
        // Keeps a 24 px margin, capped at 600 and at least 100; for example, a width of 300 gives
        // 276.
        _messagePanel.MaxWidth = Math.Max(100, Math.Min(600, Bounds.Width - 24));
    }

    /// <summary>
    /// The message card in the middle of the picture: spinner, message, reconnect attempts and the
    /// retry and cancel buttons; a failure adds a warning heading.
    /// </summary>
    private Control BuildFeedbackPanel()
    {
        _spinnerHost.Child = _spinner;
        _spinnerHost.HorizontalAlignment = HorizontalAlignment.Center;
        _feedbackIcon.Background = Ui.GlassFill;
        _feedbackIcon.Child = Ui.Icon("warning", Ui.TextPrimary, 26);
        _feedbackTitle.Text = L.T("Wiedergabe unterbrochen", "Playback interrupted");
        _feedbackTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _message.TextWrapping = TextWrapping.Wrap;
        _message.TextAlignment = TextAlignment.Center;
        _message.HorizontalAlignment = HorizontalAlignment.Center;
        var actions = Ui.Row(8, _retry, _cancelRecovery);
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        _feedbackContent.Spacing = 12;
        // Order from top to bottom. Each child's visibility is switched on its own later, so the
        // card shows only what the current state needs.
        _feedbackContent.Children.AddRange([_spinnerHost, _feedbackIcon, _feedbackTitle, _message, _attempts, actions]);
        // Every state change sets the message or shows the retry button, so both repaint the card.
        _message.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) RefreshFeedback(); };
        _retry.PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty) RefreshFeedback(); };
        // Sets the starting state before any property change has fired.
        RefreshFeedback();
        return new Border
        {
            Name = "PlayerMessage", Child = _feedbackContent, Padding = new Thickness(24, 20), CornerRadius = new CornerRadius(16),
            Background = Brush.Parse("#B30B0B0F"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
    }

    private void RefreshFeedback()
    {
        // The heading needs the room the spinner would take; one dot per reconnect attempt, lit up
        // to the current one.
        _feedbackIcon.IsVisible = _feedbackTitle.IsVisible = _retry.IsVisible && _spinnerHost.IsVisible;
        // The dots are rebuilt on every call, and clearing first keeps them from piling up. For
        // example, with two attempts made, the first two dots take the action colour and the rest
        // the track colour.
        _attempts.Children.Clear();
        _attempts.IsVisible = _reconnecting;
        if (_reconnecting)
            for (var i = 1; i <= PlaybackRecoveryPolicy.MaxAttempts; i++)
                _attempts.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = i <= _recovery.Attempts ? Ui.Action : Ui.ProgressTrack });
    }

    /// <summary>
    /// Handlers capture this player and generation. Because started is local, the first-play work
    /// runs once per player instance, including after each reconnect. LibVLC raises events off the
    /// UI thread, so every handler posts to the dispatcher before it touches controls.
    /// </summary>
    private void BindPlayer(MediaPlayer player, long generation)
    {
        bool started = false;
        player.Playing += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (!AcceptEvent(player, generation)) return;

            // A new player starts with its own defaults, so the current volume and mute are
            // applied again.
            player.Volume = (int)_volume.Value;
            player.Mute = _muted;
            // Read before ApplyPlaybackSettings clears _subtitleRestore. Otherwise
            // ApplyTrackPreferences would override the subtitle kept through a subtitle-size
            // restart.
            bool restoreSubtitle = _subtitleRestore is { } restore && restore.Generation == _recovery.Generation;
            ApplyPlaybackSettings();
            _buffering = false;
            _ended = _reconnecting = false;
            _pausedAt = null;
            UpdateMute();
            // Reaching Playing hides the whole feedback card, including any reconnect or retry
            // state.
            _spinner.IsVisible = _messagePanel.IsVisible = _retry.IsVisible = _cancelRecovery.IsVisible = false;
            SetPauseIcon(true);
            Reveal();
            // Later Playing events, such as resuming after a pause, neither apply track
            // preferences again nor raise PlaybackStarted again.
            if (!started)
            {
                started = true;
                if (!restoreSubtitle) ApplyTrackPreferences();
                PlaybackStarted?.Invoke(this, _request);
            }
        });
        player.Paused += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (!AcceptEvent(player, generation)) return;
            _buffering = false;
            // TogglePause uses this time to reconnect a live stream that has been paused longer
            // than LiveResumeReconnect.
            _pausedAt = DateTimeOffset.UtcNow;
            SetPauseIcon(false);
            Reveal();
        });
        player.Buffering += (_, e) => Dispatcher.UIThread.Post(() =>
        {
            // Buffering after the end, or while a failure with retry is shown, must not cover that
            // message.
            if (!AcceptEvent(player, generation) || _ended || _retry.IsVisible) return;
            // Cache is a fill percentage; for example, 40 shows the spinner and 100 ends
            // buffering.
            _buffering = e.Cache < 100;
            if (_buffering)
            {
                _spinner.IsVisible = _messagePanel.IsVisible = true;
                // During a reconnect the attempt message stays instead of the generic one.
                if (!_reconnecting) _message.Text = L.T("Einen Moment …", "One moment …");
            }
            else if (!_reconnecting && (player.State == VLCState.Playing || player.State == VLCState.Paused))
                _spinner.IsVisible = _messagePanel.IsVisible = false;
        });
        // Every error of the current player goes to Recover, which decides between reconnecting
        // and failing.
        player.EncounteredError += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (AcceptEvent(player, generation)) Recover(generation);
        });
        player.EndReached += (_, _) => Dispatcher.UIThread.Post(async () =>
        {
            if (!AcceptEvent(player, generation)) return;
            // An archive's own duration wins. Otherwise the larger of the last known value and the
            // player's length is used, since Length can already be reset at the end.
            long duration = _request.Archive?.DurationMs ?? Math.Max(_lastDuration, player.Length);
            // Positions are on the archive timeline. For example, an offset of 600,000, a time of
            // 30,000 and a last position of 620,000 give 630,000.
            long position = Math.Max(_lastPosition, Math.Max(0, player.Time) + _request.ArchiveOffsetMs);
            if (AtLiveEdge(position))
            {
                _ = JoinLiveAsync();
                return;
            }
            // The policy treats an end well before the duration, or an end of a live stream, as a
            // dropped connection rather than a finish.
            if (PlaybackRecoveryPolicy.IsUnexpectedEnd(IsLiveStream, position, duration))
            {
                Recover(generation);
                return;
            }
            _ended = true;
            _buffering = false;
            _lastDuration = duration;
            // The saved position snaps to the full duration when it is known, so the stored
            // progress counts as watched to the end.
            _lastPosition = duration > 0 ? duration : position;
            await SaveAsync();
            // Saving awaited, so a switch or close in the meantime makes this end stale.
            if (!AcceptEvent(player, generation)) return;
            _spinner.IsVisible = _cancelRecovery.IsVisible = false;
            // The end message shows only when no next episode is offered.
            if (!OfferUpNextAtEnd()) ShowEndMessage();
            SetPauseIcon(false);
            Reveal();
        });
    }

    /// <summary>
    /// Builds the new player off the UI thread on the warmed engine. If a newer switch or a close
    /// happened during the awaits, the new player is thrown away unused.
    /// </summary>
    private async Task StartAsync(PlaybackRequest request, long generation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var previous = _mp;
        int volume = (int)_volume.Value;
        var engine = await PlaybackRuntime.WarmAsync(_subtitleScale);
        var replacement = await Task.Run(() => new MediaPlayer(engine) { EnableHardwareDecoding = PlaybackRuntime.HardwareDecoding, Volume = volume });
        if (!Current(generation))
        {
            replacement.Dispose();
            return;
        }

        // Detaches the view first so the video control never holds a disposed player.
        _video.MediaPlayer = null;
        PlaybackRuntime.Trace($"dispose previous player (generation {generation})");
        // The fields point at the replacement before the old player is disposed, so handlers of
        // the old player fail AcceptEvent.
        _vlc = engine; _mp = replacement;
        previous.Dispose();
        PlaybackRuntime.Trace("previous player disposed");
        // Handlers are attached before Play, so the first Playing and Buffering events are not
        // missed.
        BindPlayer(replacement, generation);
        _video.MediaPlayer = replacement;

        _request = request;
        _resumePending = request.ResumeMs;
        // Starts at the resume point, so a save before the first tick keeps it instead of zero.
        _lastPosition = request.ArchiveOffsetMs + request.ResumeMs;
        _lastDuration = request.Archive?.DurationMs ?? 0;
        _buffering = true; _ended = false; _pausedAt = null;
        HideUpNext();
        _title.Text = request.Title;
        UpdateSubtitle();
        _media?.Dispose();
        _media = new Media(_vlc, request.Url);
        ConfigureMediaSettings(_media);
        _media.AddOption($":http-user-agent={PlaybackRuntime.UserAgent}");
        // Network caching applies only to non-file URLs. Invariant culture keeps the option's
        // number free of locale separators.
        if (!request.Url.IsFile) _media.AddOption($":network-caching={PlaybackPreferences.BufferMs.ToString(CultureInfo.InvariantCulture)}");
        _seek.IsVisible = _timeline.IsVisible = request.Seekable; _skipControls.IsVisible = request.Seekable;
        _liveBadge.IsVisible = !request.Seekable; _seek.IsEnabled = request.Seekable;
        _next.IsEnabled = NextEpisode() is not null;
        _settingsButton.IsVisible = request.Item.Kind != MediaKind.Live;
        UpdateLiveControls(true);
        if (_pictureWindow is not null) _pictureWindow.Title = request.Title + " · RALDEZA PLAY";
        UpdateCompactControls();
        _spinner.IsVisible = true;
        // The reconnect message comes first, then the return to live, then the plain start.
        _message.Text = _reconnecting ? RecoveryMessage() : _resumingLive ? L.T("Zurück zum Live-Bild …", "Returning to live …") : L.T("Wiedergabe startet …", "Starting playback …");
        // A one-shot flag, set by TogglePause only for this one restart.
        _resumingLive = false;
        _messagePanel.IsVisible = true; _retry.IsVisible = false; _cancelRecovery.IsVisible = _reconnecting;
        var media = _media;
        PlaybackRuntime.Trace($"play {request.Item.Kind} \"{request.Title}\" (generation {generation})");
        // Play runs on the thread pool. If it returns false and the generation is still current,
        // this goes straight into recovery.
        if (!await Task.Run(() => replacement.Play(media)) && Current(generation)) Recover(generation);
    }

    /// <summary>The speed chosen in the settings travels with each new media.</summary>
    private void ConfigureMediaSettings(Media media)
    {
        // The default rate adds no option. Invariant culture writes 1.5 as "1.5", not "1,5".
        if (_playbackRate != 1) media.AddOption(":rate=" + _playbackRate.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Once a stream plays: the picture format, and the subtitle a subtitle-size restart keeps.</summary>
    private void ApplyPlaybackSettings()
    {
        // Each new player starts without the format, so it is set again on every Playing event.
        UpdateVideoFormat();
        // A restore captured in an older generation is ignored and stays until a matching one, or
        // the next capture, replaces it.
        if (_subtitleRestore is { } restore && restore.Generation == _recovery.Generation)
        {
            _subtitleRestore = null;
            _mp.SetSpu(restore.Track);
        }
    }

    /// <summary>A new subtitle size restarts the stream on another engine; the subtitle shown stays.</summary>
    private void CaptureSubtitleRestore(long generation) =>
        _subtitleRestore = _changingSubtitle && _mp.Spu != -1 ? (generation, _mp.Spu) : null;

    /// <summary>"fill" crops the picture to the view's shape, "16:9" and "4:3" stretch it, "original" leaves it.</summary>
    private void UpdateVideoFormat()
    {
        if (_disposed) return;
        // Only the two named ratios set an aspect ratio; "fill" and "original" clear it.
        _mp.AspectRatio = _videoFormat is "16:9" or "4:3" ? _videoFormat : null;
        // Crops to the view's size in whole pixels; for example, 1280.6 × 720.2 becomes
        // "1280:720". Views under 1 px get no crop.
        _mp.CropGeometry = _videoFormat == "fill" && Bounds.Width >= 1 && Bounds.Height >= 1
            ? $"{(int)Bounds.Width}:{(int)Bounds.Height}" : null;
    }

    /// <summary>
    /// Only the latest request that arrived during a running switch is kept; earlier ones are
    /// overwritten.
    /// </summary>
    private (PlaybackRequest Request, bool Automatic)? _pendingSwitch;

    /// <summary>
    /// Every change of request goes through here, including reconnect-free restarts such as archive
    /// seeks, live returns and the next episode.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The replacement is assigned to and disposed as the player field.")]
    private async Task SwitchAsync(PlaybackRequest request, bool automatic = false)
    {
        _switchRestartNeeded = false;
        // Only one switch runs at a time. A call that arrives while one is running sets the
        // restart flag and returns. The running call then starts once more in its finally block,
        // using the latest request and automatic flag that arrived meanwhile.
        if (Interlocked.CompareExchange(ref _switchGate, 1, 0) != 0)
        {
            _pendingSwitch = (request, automatic);
            _switchRestartNeeded = true;
            return;
        }

        // Cancelling aborts a pending reconnect delay or start. The new source gives this switch
        // its own token.
        _operationCts.Cancel();
        _operationCts.Dispose();
        _operationCts = new();
        var token = _operationCts.Token;
        // A new generation makes all events and tasks of the previous player stale.
        long generation = _recovery.BeginGeneration(automatic);
        // Only a manual switch cancels recovery; an automatic one leaves the recovery state as it
        // is.
        if (!automatic) _recovery.Cancel();
        _switching = true;
        // Must run before StartAsync replaces _mp, because it reads the subtitle track of the
        // outgoing player.
        CaptureSubtitleRestore(generation);
        try
        {
            await StartAsync(request, generation, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch
        {
            _message.Text = L.T("Der Wiedergabeserver ist nicht erreichbar. Prüfe Verbindung und Portal.", "The playback server could not be reached. Check the connection and portal.");
            _spinner.IsVisible = _retry.IsVisible = _messagePanel.IsVisible = true;
        }
        finally
        {
            // The pending state is read and cleared before the gate opens, so a call that arrives
            // after this point runs on its own.
            bool restartRequested = _switchRestartNeeded;
            var pending = _pendingSwitch;
            _pendingSwitch = null;
            _switchRestartNeeded = _switching = false;
            Interlocked.Exchange(ref _switchGate, 0);
            if (restartRequested && !_disposed && pending is { } next) _ = SwitchAsync(next.Request, next.Automatic);
        }
    }

    /// <summary>
    /// For example "attempt 2/N", where N is the policy's maximum and Attempts counts the attempts
    /// scheduled so far.
    /// </summary>
    private string RecoveryMessage() => L.T(
        $"Verbindung wird wiederhergestellt – Versuch {_recovery.Attempts}/{PlaybackRecoveryPolicy.MaxAttempts} …",
        $"Reconnecting – attempt {_recovery.Attempts}/{PlaybackRecoveryPolicy.MaxAttempts} …");

    private void Recover(long generation)
    {
        // Ignores stale generations, a reconnect that is already scheduled, and a playback that
        // has already ended.
        if (!Current(generation) || _recovery.Scheduled || _ended) return;
        // A stream lost at the live edge rejoins live instead of reconnecting to a position.
        if (AtLiveEdge(_lastPosition))
        {
            _ = JoinLiveAsync();
            return;
        }
        // Gives up when the policy excludes this request or the recovery refuses another attempt,
        // for example when attempts are used up.
        if (!PlaybackRecoveryPolicy.MayRecover(_request) || !_recovery.TrySchedule(generation, out var delay)) { FailRecovery(); return; }
        _reconnecting = true;
        _spinner.IsVisible = _messagePanel.IsVisible = _cancelRecovery.IsVisible = true;
        _retry.IsVisible = false;
        _message.Text = RecoveryMessage();
        Reveal();
        // Uses the current operation token, so a switch, a cancel or a close aborts the wait.
        _ = ReconnectAsync(generation, delay, _operationCts.Token);
    }

    private async Task ReconnectAsync(long generation, TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token);
            // After the delay, the generation is checked again and the attempt is claimed before
            // restarting at the last known position.
            if (Current(generation) && _recovery.Begin(generation, out _)) await StartAsync(PlaybackRecoveryPolicy.ResumeAt(_request, _lastPosition), generation, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private void FailRecovery()
    {
        // Cancels the token and the recovery, so no scheduled reconnect can start after the
        // failure is shown.
        _operationCts.Cancel(); _recovery.Cancel();
        _switching = false;
        _spinner.IsVisible = _cancelRecovery.IsVisible = false; _retry.IsVisible = _messagePanel.IsVisible = true;
        _reconnecting = false;
        _message.Text = L.T(
            "Die Verbindung konnte nicht wiederhergestellt werden. Prüfe deine Internetverbindung oder versuche es erneut. Möglicherweise ist das Verbindungslimit deines Zugangs erreicht.",
            "The connection could not be restored. Check your internet connection or try again. Your account may have reached its connection limit.");
        Reveal();
        // The stop carries the generation, so a switch that started in the meantime is not
        // stopped.
        _ = StopFailedPlaybackAsync(_recovery.Generation);
    }

    private async Task StopFailedPlaybackAsync(long generation)
    {
        // _playerStop keeps this stop from overlapping CancelRecoveryAsync and ClosePlayerAsync.
        await _playerStop.WaitAsync();
        try { if (Current(generation)) _mp.Stop(); }
        finally { _playerStop.Release(); }
    }

    private async Task CancelRecoveryAsync()
    {
        await _playerStop.WaitAsync();
        try
        {
            // Close may have taken the lock first; the player is then already stopped or disposed.
            if (_disposed || _closing) return;
            _operationCts.Cancel(); _recovery.Cancel();
            _switching = false;
            _spinner.IsVisible = _cancelRecovery.IsVisible = _retry.IsVisible = _messagePanel.IsVisible = false;
            _reconnecting = false;
            // The icon is updated only if the player really is playing or paused.
            if (_mp.State is VLCState.Playing or VLCState.Paused) SetPauseIcon(_mp.IsPlaying);
            Reveal();
            _mp.Stop();
        }
        finally { _playerStop.Release(); }
    }

    internal static string TrackLabel(string name)
    {
        // "German" is checked first, so a name containing both maps to German. Names matching
        // neither come back unchanged, with no suffixes added.
        string label = name.Contains("German", StringComparison.OrdinalIgnoreCase) ? L.T("Deutsch", "German") :
            name.Contains("English", StringComparison.OrdinalIgnoreCase) ? L.T("Englisch", "English") : name;
        if (label == name) return name;
        // For example, "English (forced)" becomes "English · forced", and "German SDH" becomes
        // "German · SDH".
        if (name.Contains("forced", StringComparison.OrdinalIgnoreCase)) label += L.T(" · erzwungen", " · forced");
        if (name.Contains("SDH", StringComparison.OrdinalIgnoreCase)) label += " · SDH";
        return label;
    }
    private Episode? NextEpisode()
    {
        // Finds the current episode by Id in the list. The last episode, or one not in the list,
        // has no successor.
        if (_request.Episode is null) return null;
        var index = _episodes.ToList().FindIndex(e => e.Id == _request.Episode.Id);
        return index >= 0 && index + 1 < _episodes.Count ? _episodes[index + 1] : null;
    }

    private async Task NextAsync()
    {
        if (NextEpisode() is { } episode) await SwitchAsync(_episodeRequest(episode));
    }

    private async Task TickAsync()
    {
        // Skips ticks during a switch, since _mp and _request are being replaced.
        if (_closing || _switching || _disposed) return;
        var now = DateTimeOffset.UtcNow;
        // Observe reports a stall, judging by the playing, buffering and paused state and whether
        // the time has advanced, and that starts a reconnect.
        if (!_ended && !_retry.IsVisible && _recovery.Observe(_recovery.Generation, now, _mp.IsPlaying, _buffering, _mp.State == VLCState.Paused, Math.Max(0, _mp.Time)))
            Recover(_recovery.Generation);
        // While a reconnect is pending or cancelled, the shown timeline stays frozen at its last
        // values.
        if (_recovery.Scheduled || _recovery.Cancelled) return;

        long duration = _request.Archive?.DurationMs ?? _mp.Length;
        long position = Math.Max(0, _mp.Time) + _request.ArchiveOffsetMs;
        if (duration > 0) _lastDuration = duration;
        // Until the resume seek is done, the early zero position must not overwrite the resume
        // point.
        if (_resumePending == 0 && position > 0) _lastPosition = position;
        if (_resumePending > 0 && _mp.IsSeekable && duration > 0)
        {
            // The resume point stays at least one second before the end; for example, resuming at
            // 3,600,000 with a length of 3,590,000 goes to 3,589,000.
            _mp.Time = Math.Min(_resumePending, Math.Max(0, duration - 1000));
            _resumePending = 0;
        }
        _seek.IsEnabled = _request.Seekable && (_mp.IsSeekable || _request.Archive is not null) && duration > 0;
        // Archives skip by 60 seconds, matching SeekBy, so both skip buttons get labels to match.
        if (_request.Archive is not null)
            for (int i = 0; i < 2; i++)
            {
                var skipButton = _skipControls.Children[i];
                var skipText = i == 0 ? L.T($"{60} Sekunden zurück", $"Back {60} seconds") : L.T($"{60} Sekunden vor", $"Forward {60} seconds");
                ToolTip.SetTip(skipButton, skipText);
                AutomationProperties.SetName(skipButton, skipText);
            }
        // The slider runs from 0 to 1000 per mille. _syncSeek stops SeekToSlider from treating
        // this update as a user seek; for example, 900,000 of 3,600,000 gives 250.
        if (!_dragging) { _syncSeek = true; _seek.Value = duration > 0 ? position * 1000.0 / duration : 0; _syncSeek = false; }
        _time.Text = FormatTime(Math.Max(0, position));
        _remaining.Text = duration > 0 ? "-" + FormatTime(Math.Max(0, duration - position)) : "";
        UpdateUpNext(position, duration);
        ConcealControls();
        UpdateLiveControls();
        // Progress is saved about every ten seconds while ticks run.
        if (DateTimeOffset.UtcNow - _lastSaved > TimeSpan.FromSeconds(10)) await SaveAsync();
    }

    private static string FormatTime(long ms)
    {
        var time = TimeSpan.FromMilliseconds(ms);
        // For example, 3,725,000 ms gives "1:02:05" and 65,000 ms gives "1:05".
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
    }

    private async Task SaveAsync()
    {
        // Serializes saves from ticks, the end of playback and close, so they cannot interleave.
        await _saveGate.WaitAsync();
        try
        {
            if (_disposed) return;
            // An ended player's time would move the position back from the end, so it is kept in
            // that case.
            if (_resumePending == 0 && _mp.State != VLCState.Ended && _mp.Time > 0)
                _lastPosition = _mp.Time + _request.ArchiveOffsetMs;
            if (_request.Archive is { } archive) _lastDuration = archive.DurationMs;
            else if (_mp.Length > 0) _lastDuration = _mp.Length;
            await _save(_request, _lastPosition, _lastDuration, (int)_volume.Value);
            _lastSaved = DateTimeOffset.UtcNow;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _spinner.IsVisible = false;
            _message.Text = L.T(
                "Der Wiedergabefortschritt konnte nicht gespeichert werden. Bitte freien Speicher und Zugriffsrechte prüfen.",
                "Playback progress could not be saved. Check your available storage and permissions.");
            _messagePanel.IsVisible = true;
        }
        finally { _saveGate.Release(); }
    }

    private void TogglePause()
    {
        if (_closing || _switching || _recovery.Scheduled || _recovery.Cancelled) return;
        // After the end, play restarts from the beginning as a new switch.
        if (_mp.State == VLCState.Ended) { _ = SwitchAsync(RequestAt(0)); return; }
        // A live stream paused too long reconnects to live instead of resuming a buffer that may
        // be stale.
        if (_mp.State == VLCState.Paused && IsLiveStream && _pausedAt is { } paused &&
            DateTimeOffset.UtcNow - paused >= LiveResumeReconnect)
        {
            _resumingLive = true;
            _ = SwitchAsync(RequestAt(0));
            Reveal();
            return;
        }
        _mp.Pause(); Reveal();
    }

    private void SeekBy(long amount)
    {
        // Archive seeks restart the stream, so any step becomes a full minute in the same
        // direction; for example, −10,000 becomes −60,000.
        if (_request.Archive is not null) amount = Math.Sign(amount) * 60000;
        SeekTo(Math.Max(0, _mp.Time) + _request.ArchiveOffsetMs + amount);
        Reveal();
    }

    private void SeekToSlider()
    {
        // Converts per mille back to milliseconds; for example, 250 of 3,600,000 gives 900,000.
        if (!_syncSeek)
            SeekTo((long)(_seek.Value / 1000.0 * (_request.Archive?.DurationMs ?? _mp.Length)));
    }

    internal void SeekTo(long position)
    {
        if (_closing || _switching || _recovery.Scheduled || _recovery.Cancelled || !_request.Seekable) return;
        // Clamps to between 0 and one second before the end, and then ClampToRecorded narrows the
        // target further.
        long target = Math.Clamp(position, 0, Math.Max(0, (_request.Archive?.DurationMs ?? _mp.Length) - 1000));
        target = ClampToRecorded(target);

        // An archive is positioned through its request, so seeking means a new switch at that
        // offset.
        if (_request.Archive is not null)
        {
            _ = SwitchAsync(RequestAt(target));
            return;
        }

        if (_mp.IsSeekable) _mp.Time = target;
    }

    private PlaybackRequest RequestAt(long position) => PlaybackRecoveryPolicy.ResumeAt(_request, position);
    /// <summary>
    /// The position on the archive timeline, never negative.
    /// </summary>
    internal long TimelinePosition => Math.Max(0, _mp.Time) + _request.ArchiveOffsetMs;

    private void Reveal()
    {
        // Stamps the last input time and shows both bars unless the dock is open.
        _lastInput = DateTimeOffset.UtcNow;
        _top.IsVisible = _bottom.IsVisible = !IsDockOpen;
        UpdatePictureTransport();
    }

    private void ToggleFullscreen()
    {
        if (_host is null) return;
        // Fullscreen and picture-in-picture do not mix, so the small window closes first.
        if (IsPictureInPicture) ExitPictureInPicture();
        // Leaving fullscreen restores the state from before, such as maximized.
        if (_host.WindowState == WindowState.FullScreen) _host.WindowState = _previousState;
        else { _previousState = _host.WindowState; _host.WindowState = WindowState.FullScreen; }
        FullscreenChanged?.Invoke(_host.WindowState == WindowState.FullScreen);
        Reveal();
    }

    private void HandleKeys(object? sender, KeyEventArgs e)
    {
        if (e.Handled || _closing) return;
        // Escape undoes the topmost layer first: dock, drawer, up next, picture-in-picture,
        // fullscreen, and only then closes playback.
        if (e.Key == Key.Escape)
        {
            if (IsDockOpen) CloseDock();
            else if (_drawer.IsVisible) CloseDrawer();
            else if (_upNextEpisode is not null) DismissUpNext();
            else if (IsPictureInPicture) ExitPictureInPicture();
            else if (_host?.WindowState == WindowState.FullScreen) ToggleFullscreen();
            else _ = ClosePlaybackAsync();
            e.Handled = true;
            return;
        }
        // Text inputs and the settings drawer keep their own keys.
        if (e.Source is ComboBox or TextBox || _drawer.IsKeyboardFocusWithin) return;
        if (Shortcut(e.Key, e.KeyModifiers)) e.Handled = true;
    }

    private void RevealForKeyboard(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab && !_closing) Reveal();
    }

    /// <summary>
    /// Keys reach a window itself when nothing in it holds focus, for example after a click on the
    /// native picture; each window showing the view or its controls hands those keys on.
    /// </summary>
    private void InitializeShortcuts()
    {
        void Track(Visual visual)
        {
            // The set ensures each window is subscribed only once, however often the view is
            // attached again.
            if (TopLevel.GetTopLevel(visual) is { } host && _keyHosts.Add(host)) host.KeyDown += OnHostKeyDown;
        }
        AttachedToVisualTree += (_, _) => Track(this);
        ControlsRoot.AttachedToVisualTree += (_, _) => Track(ControlsRoot);
    }

    private void OnHostKeyDown(object? sender, KeyEventArgs e)
    {
        // Only keys aimed at the window itself are handled here, so keys from focused controls are
        // not handled twice.
        if (ReferenceEquals(e.Source, sender) && !_disposed) HandleKeys(sender, e);
    }

    /// <summary>The player's keys as the help list names them; true when the key was used.</summary>
    private bool Shortcut(Key key, KeyModifiers modifiers)
    {
        if (modifiers == KeyModifiers.Control && key == Key.P) { TogglePictureInPicture(); return true; }
        // Shift stays allowed, since "+" needs it on many layouts.
        if ((modifiers & ~KeyModifiers.Shift) != KeyModifiers.None) return false;
        // The dock and live controls get the key first; anything they use never reaches the
        // switch.
        if (IsDockOpen && DockKey(key)) return true;
        if (LiveKey(key)) return true;
        var duration = _request.Archive?.DurationMs ?? _mp.Length;
        switch (key)
        {
            case Key.Space when !IsLiveStream:
                TogglePause();
                return true;
            case Key.Left or Key.Right when _request.Seekable:
                var direction = key == Key.Left ? -1 : 1;
                SeekBy(direction * 10_000);
                KeyNotice(direction < 0 ? "rewind" : "forward", SeekLabel(direction));
                return true;
            case Key.Up or Key.Add or Key.OemPlus:
                ChangeVolume(5);
                return true;
            case Key.Down or Key.Subtract or Key.OemMinus:
                ChangeVolume(-5);
                return true;
            case Key.M:
                ToggleMute();
                KeyNotice(_muted ? "muted" : "volume", _muted ? L.T("Ton aus", "Muted") : VolumeLabel());
                return true;
            case Key.N when NextEpisode() is not null:
                _ = NextAsync();
                return true;
            case >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9 when _request.Seekable && duration > 0:
                // 3 jumps to 30 % of the length.
                var tenth = key >= Key.NumPad0 ? key - Key.NumPad0 : key - Key.D0;
                // For example, key 3 with a duration of 3,600,000 seeks to 1,080,000.
                SeekTo(duration * tenth / 10);
                return true;
            case Key.Home when _request.Seekable:
                SeekTo(0);
                return true;
            case Key.F or Key.F11:
                ToggleFullscreen();
                return true;
            default:
                return false;
        }
    }

    private void ToggleMute()
    {
        _muted = !_muted;
        // Unmuting at zero volume sets 50, so the unmute can be heard.
        if (!_muted && _volume.Value == 0) _volume.Value = 50;
        _mp.Mute = _muted; UpdateMute(); Reveal();
    }

    private void UpdateMute()
    {
        // A volume of zero shows as muted even when mute is off.
        bool mute = _muted || _volume.Value == 0;
        _mute.Content = Ui.Icon(mute ? "muted" : "volume");
        ToolTip.SetTip(_mute, mute ? L.T("Ton einschalten", "Unmute") : L.T("Ton ausschalten", "Mute"));
    }

    /// <summary>
    /// The first call starts closing; every later call gets the same task.
    /// </summary>
    public Task ClosePlaybackAsync() => _closeTask ??= ClosePlayerAsync();

    private async Task ClosePlayerAsync()
    {
        if (_disposed) return;
        _closing = true;
        // Cancelling first ends pending reconnects before waiting for the stop lock.
        _operationCts.Cancel();
        await _playerStop.WaitAsync();
        try
        {
            _recovery.Cancel();
            _mp.Stop();
            await SaveAsync();
        }
        finally { _playerStop.Release(); }
        // Disposal runs after the lock is released and the progress is saved.
        Dispose();
    }

    /// <summary>Ends the view: timers and window hooks go, the player is released, and the window is told.</summary>
    private void Dispose()
    {
        // Runs only once, whether it comes from closing or elsewhere.
        if (_disposed) return;
        _disposed = true;
        foreach (var timer in new[] { _timer, _upNextTimer, _volumePopTimer, _zapTimer, _bannerTimer, _keyNoticeTimer, _dockTimer }) timer?.Stop();
        _trackPreferenceCts?.Cancel();
        foreach (var host in _keyHosts) host.KeyDown -= OnHostKeyDown;
        _keyHosts.Clear();
        if (_host is not null) { _host.Closed -= OnPlaybackHostClosed; _host.PositionChanged -= OnVideoHostPositionChanged; }
        if (_pictureWindow is { } picture)
        {
            _pictureWindow = null;
            picture.Content = null;
            picture.Close();
            PictureInPictureChanged?.Invoke(false);
        }
        // Detaches the video control before disposing the player, just as StartAsync does.
        _video.MediaPlayer = null;
        _mp.Dispose();
        _media?.Dispose();
        PlaybackClosed?.Invoke(this, EventArgs.Empty);
    }
}
