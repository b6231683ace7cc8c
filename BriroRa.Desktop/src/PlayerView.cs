/*
 * Adds live-TV behaviour to the player control: seek and volume labels, a short key notice, a
 * "start over" / "back to live" button, channel zapping with an info banner, and a channel dock.
 * Channel up/down goes through ZapBy, which moves a pending target and shows the banner at once.
 * It then restarts a timer, so CommitZap hands the last target to ZapAsync; that method authorises
 * the channel and calls SwitchAsync. The notice, banner and dock are created on first use inside
 * the ControlsRoot grid and reused, and DispatcherTimers hide the notice and banner again. Channel
 * features work only while Live is set and the current item is a live channel.
 */
using System;
using System.Collections.Generic;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class PlayerView : UserControl
{
    private const double VolumeRiseThumb = 14;
    /// <summary>
    /// Debounce window for channel stepping: presses closer together than 700 ms only move the
    /// pending target, and the switch happens once presses stop.
    /// </summary>
    private static readonly TimeSpan ZapDelay = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// How long the zap banner stays visible after the last call to ShowZapBanner.
    /// </summary>
    private static readonly TimeSpan BannerTime = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ControlsTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DockIdle = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LiveResumeReconnect = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UpNextLead = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UpNextCountdown = TimeSpan.FromSeconds(10);

    private readonly Button _closeButton;
    private readonly Control _messagePanel;
    private readonly SemaphoreSlim _playerStop = new(1, 1);
    private LibVLCSharp.Shared.Media? _media;
    private Task? _closeTask;
    private int _switchGate;
    private bool _switching, _switchRestartNeeded, _buffering, _ended, _reconnecting, _resumingLive, _changingSubtitle, _cinematic, _panelPlaced;
    private long _lastDuration, _resumePending, _upNextTick;
    private DateTimeOffset? _pausedAt;
    private DateTimeOffset _liveActionChecked, _dockInput;
    private (long Generation, int Track)? _subtitleRestore;
    private CancellationTokenSource? _trackPreferenceCts;
    private string? _upNextDismissed;
    private TimeSpan _upNextElapsed;
    private WindowState _previousState = WindowState.Normal;
    private PlayerPanel _panel = PlayerPanel.None;
    private Grid? _panelColumns;
    private Point? _panelDragStart;
    private Vector _panelDragOrigin;
    private Control? _drawerReturnFocus;
    private Window? _pictureWindow;
    private Control? _pictureReturnParent;
    private int _pictureReturnIndex;
    private PointerPressedEventArgs? _pictureDragPress;
    private Point _pictureDragOrigin;
    private Border? _dock, _zapBanner, _keyNotice, _serviceNotice;
    private ListBox? _dockList;
    private DispatcherTimer? _dockTimer, _zapTimer, _bannerTimer, _keyNoticeTimer;
    private CatalogItem? _zapTarget, _previousChannel;

    string SeekLabel(int direction)
    {
        // The seek step is 10 s without an archive and 60 s with one, so the label reads "+10 s"
        // for a plain stream and "−" plus the one-minute text for direction −1 on an archive.
        var seconds = _request.Archive == null ? 10 : 60;
        return (direction < 0 ? "−" : "+") + (seconds >= 60 ? L.T("1 Min.", "1 min") : $"{seconds} s");
    }

    string VolumeLabel() => L.T("Lautstärke ", "Volume ") + (int)_volume.Value + " %";

    void ChangeVolume(int delta)
    {
        // Kept within 0–100, so 95 plus a step of 10 gives 100 and 3 minus 5 gives 0.
        _volume.Value = Math.Clamp(_volume.Value + delta, 0, 100);
        // Reaching exactly 0 swaps the icon to "muted" while the text still shows the percentage.
        KeyNotice(_volume.Value == 0 ? "muted" : "volume", VolumeLabel());
    }

    void KeyNotice(string icon, string text)
    {
        // The notice is placed in the controls grid; if ControlsRoot is not a Grid, nothing is
        // shown.
        if (ControlsRoot is not Grid grid) return;
        // Built once and then reused, so repeated calls only replace its content.
        if (_keyNotice is null)
        {
            _keyNotice = new Border
            {
                Name = "PlayerKeyNotice", IsHitTestVisible = false, Background = Brush.Parse("#C70B0B0F"),
                CornerRadius = new CornerRadius(22), Padding = new(18, 10), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 24, 0, 0), Opacity = 0,
                Transitions = Motion.Enabled ? new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) } } : null
            };
            Grid.SetRow(_keyNotice, 1);
            grid.Children.Add(_keyNotice);
            // The notice hides 900 ms after the last call, fading out through the opacity
            // transition when motion is enabled.
            _keyNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            _keyNoticeTimer.Tick += (_, _) => { _keyNoticeTimer.Stop(); if (_keyNotice is not null) _keyNotice.Opacity = 0; };
        }
        _keyNotice.Child = Ui.Row(10, Ui.Icon(icon, Ui.TextPrimary, 18), Ui.Text(text, 15, Ui.TextPrimary, FontWeight.SemiBold));
        AutomationProperties.SetName(_keyNotice, text);
        _keyNotice.Opacity = 1;
        // Stopping before starting restarts the countdown, so holding a key keeps the notice on
        // screen.
        _keyNoticeTimer!.Stop();
        _keyNoticeTimer.Start();
    }

    /// <summary>Injected by the window; null = plain playback without channel features.</summary>
    internal LiveControls? Live { get; set; }

    internal bool IsDockOpen => _dock?.IsVisible == true;

    bool CanZap => Live != null && _request.Item.Kind == MediaKind.Live && !_closing;

    (Button Action, Button Channels) BuildLiveButtons()
    {
        // The label and icon are set later by UpdateLiveControls; the button starts hidden until a
        // start-over or back-to-live action applies.
        var action = Ui.Button("", "rewind", "glass", () => { _ = LiveActionAsync(); });
        action.Name = "PlayerLiveAction";
        action.CornerRadius = new CornerRadius(17);
        action.MinHeight = 34;
        action.IsVisible = false;
        action.VerticalAlignment = VerticalAlignment.Center;

        var channels = Ui.IconButton("tv", L.T("Senderliste (←)", "Channel list (←)"), ToggleDock);
        channels.Name = "PlayerChannels";
        channels.IsVisible = false;
        return (action, channels);
    }

    void UpdateLiveControls(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Throttled to one refresh every 15 seconds; callers that have just changed the stream
        // pass force so the button reflects the new state at once.
        if (!force && now - _liveActionChecked < TimeSpan.FromSeconds(15)) return;
        _liveActionChecked = now;

        _channelsButton.IsVisible = CanZap && !IsPictureInPicture;
        // When zapping is no longer possible, for example in picture-in-picture, an open dock is
        // closed along with the hidden button.
        if (!_channelsButton.IsVisible) CloseDock();

        var label = LiveActionLabel(now);
        _liveAction.IsVisible = label.HasValue && !IsPictureInPicture;
        // A null label leaves the button hidden and its previous content untouched.
        if (label is not (var text, var icon)) return;

        // Below 1000 px of width only the icon is shown, with narrower padding.
        _liveAction.Content = Bounds.Width < 1000
            ? Ui.Icon(icon, Brushes.White, 16)
            : Ui.Row(8, Ui.Icon(icon, Brushes.White, 16), Ui.Text(text, 13, Brushes.White, FontWeight.SemiBold));
        _liveAction.Padding = new Thickness(Bounds.Width < 1000 ? 10 : 15, 0);
        ToolTip.SetTip(_liveAction, text);
        AutomationProperties.SetName(_liveAction, text);
    }

    /// <summary>Localised "jump to the beginning" / "back to live" label and its icon.</summary>
    (string Text, string Icon)? LiveActionLabel(DateTimeOffset now)
    {
        if (Live is not { } live || _request.Item.Kind != MediaKind.Live) return null;
        // A time-shifted stream offers "back to live" only while its programme is still being
        // recorded; once recording has finished, no action is offered.
        if (_request.Archive is { } archive)
            return archive.IsRecording(now) ? (L.T("Zum Live-Bild", "Back to live"), "tv") : null;

        var (programme, _) = live.Programme(_request.Item);
        // Without an archive, "start over" appears only when the current programme reports that it
        // can be restarted.
        return programme?.CanStartOver(_request.Item, now) == true ? (L.T("Von Anfang an", "Start over"), "rewind") : null;
    }

    async Task LiveActionAsync()
    {
        if (Live is not { } live || _closing) return;
        var now = DateTimeOffset.UtcNow;
        // Same split as LiveActionLabel: an archive stream goes back to live, otherwise the stream
        // is restarted from the beginning.
        if (_request.Archive != null)
        {
            await JoinLiveAsync();
            return;
        }
        var (programme, _) = live.Programme(_request.Item);
        // The programme may have changed since the label was built; if it can no longer start
        // over, only the button is refreshed.
        if (programme?.CanStartOver(_request.Item, now) != true)
        {
            UpdateLiveControls(true);
            return;
        }

        KeyNotice("rewind", L.T("Von Anfang an", "Start over"));
        await SwitchAsync(live.StartOver(_request.Item, programme), false);
        UpdateLiveControls(true);
    }

    /// <summary>Switches a time-shifted stream back to the channel's live stream.</summary>
    async Task JoinLiveAsync()
    {
        if (Live is not { } live || _closing) return;
        // Set before the switch so the code that handles the new stream can tell it is a return to
        // live.
        _resumingLive = true;
        await SwitchAsync(live.Live(_request.Item), false);
        UpdateLiveControls(true);
    }

    /// <summary>Never ask for more of a recording in progress than has already been recorded.</summary>
    long ClampToRecorded(long position)
    {
        // For example, if 30 minutes are recorded and 40 minutes are requested, the result is
        // 1,800,000 ms; finished or absent archives pass the position through unchanged.
        if (_request.Archive is not { } archive || !archive.IsRecording(DateTimeOffset.UtcNow)) return position;
        return Math.Min(position, archive.RecordedMs(DateTimeOffset.UtcNow));
    }

    /// <summary>True when the position is within two minutes of the recorded end of a recording in progress.</summary>
    bool AtLiveEdge(long position) => Live is not null
        && _request.Archive is { } archive
        && archive.IsRecording(DateTimeOffset.UtcNow)
        && position >= archive.RecordedMs(DateTimeOffset.UtcNow) - 120_000;

    internal async Task ZapAsync(CatalogItem channel)
    {
        if (Live is not { } live || _closing) return;
        // Picking the channel that is already playing live only shows its banner, with no restart.
        if (channel.Key == _request.Item.Key && IsLiveStream)
        {
            ShowZapBanner(channel);
            return;
        }
        bool authorized;
        // Authorisation errors are logged and treated as a refusal, while cancellation ends the
        // zap without any notice.
        try { authorized = await live.Authorize(channel); }
        catch (Exception error) when (error is not OperationCanceledException)
        { Diagnostics.Record("player-zap", error); authorized = false; }
        catch (OperationCanceledException) { return; }
        if (!authorized)
        {
            KeyNotice("lock", L.T("Gesperrt · PIN erforderlich", "Locked · PIN required"));
            return;
        }
        // Checked again because the view may have started closing during the await.
        if (_closing) return;
        var previous = _request.Item;
        ShowZapBanner(channel);
        await SwitchAsync(live.Live(channel), false);
        // If the view is closing or the switch ended on another item, the previous-channel and
        // control bookkeeping is skipped.
        if (_closing || _request.Item.Key != channel.Key) return;
        // The channel being left is remembered only when the channel really changed.
        if (previous.Key != channel.Key) _previousChannel = previous;
        UpdateLiveControls(true);
        live.Changed(channel);
    }

    void ZapBy(int step)
    {
        if (Live is not { } live) return;
        var channels = live.Channels();
        if (channels.Count == 0) return;
        // Steps from the pending target, so three quick presses move three channels before any
        // switch happens.
        var from = (_zapTarget ?? _request.Item).Key;
        var index = -1;
        for (int i = 0; i < channels.Count; i++)
            if (channels[i].Key == from) { index = i; break; }
        // The double modulo wraps negative steps: with 5 channels, index 0 and step −1 gives ((−1
        // % 5) + 5) % 5 = 4. An item that is not in the list jumps to the first channel.
        CatalogItem target = channels[index < 0 ? 0 : ((index + step) % channels.Count + channels.Count) % channels.Count];
        _zapTarget = target;
        ShowZapBanner(target);

        _zapTimer ??= new DispatcherTimer { Interval = ZapDelay };
        // Removing before adding keeps a single CommitZap handler however often ZapBy runs.
        _zapTimer.Tick -= CommitZap;
        _zapTimer.Tick += CommitZap;
        // Restarting the timer delays the commit until ZapDelay after the last press.
        _zapTimer.Stop();
        _zapTimer.Start();
    }

    void CommitZap(object? sender, EventArgs e)
    {
        // The timer is used as a one-shot: each tick commits at most once.
        _zapTimer?.Stop();
        var target = _zapTarget;
        if (target == null) return;
        // Cleared before zapping so the next ZapBy counts from the item actually playing.
        _zapTarget = null;
        _ = ZapAsync(target);
    }

    static TextBlock OneLine(TextBlock block)
    {
        block.MaxLines = 1;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        return block;
    }

    /// <summary>Info banner: channel, logo, now and next with progress.</summary>
    void ShowZapBanner(CatalogItem channel)
    {
        // No banner in picture-in-picture or without live features.
        if (Live is not { } live || ControlsRoot is not Grid grid || IsPictureInPicture) return;
        if (_zapBanner is null)
        {
            // Created once; later calls only rebuild its content and restart its timer.
            _zapBanner = Glass(new Border
            {
                Name = "PlayerZapBanner", IsHitTestVisible = false, Padding = new Thickness(18, 16), Width = 460,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(28, 0, 0, 28)
            });
            Grid.SetRow(_zapBanner, 1);
            grid.Children.Add(_zapBanner);
            _bannerTimer = new DispatcherTimer { Interval = BannerTime };
            _bannerTimer.Tick += (_, _) => { _bannerTimer.Stop(); if (_zapBanner is not null) _zapBanner.IsVisible = false; };
        }
        var (now, next) = live.Programme(channel);
        var logo = live.Logo(channel, 84, 52);
        logo.VerticalAlignment = VerticalAlignment.Center;
        var column = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 16 };
        column.Children.Add(logo);
        var text = Ui.Stack(4, OneLine(Ui.Text(channel.DisplayName, 17, Ui.TextPrimary, FontWeight.SemiBold)));
        if (now != null)
        {
            text.Children.Add(OneLine(Ui.Text(now.Title, 14, Ui.TextPrimary)));
            var time = Ui.Text($"{now.Start.ToLocalTime():HH:mm} – {now.End.ToLocalTime():HH:mm}", 12, Ui.TextSecondary);
            // The progress bar shows how much of the current programme has passed at the moment
            // the banner is built; it is not refreshed while shown.
            text.Children.Add(Ui.Row(10, time, new LiveProgress(140) { Fraction = LiveProgress.Of(now, DateTimeOffset.Now), VerticalAlignment = VerticalAlignment.Center }));
        }
        else text.Children.Add(Ui.Text(L.T("Programm nicht verfügbar", "Schedule unavailable"), 13, Ui.TextSecondary));
        if (next != null) text.Children.Add(OneLine(Ui.Text(L.T("Danach ", "Next ") + next.Start.ToLocalTime().ToString("HH:mm") + "  " + next.Title, 12, Ui.TextSecondary)));
        Grid.SetColumn(text, 1);
        column.Children.Add(text);
        _zapBanner.Child = column;
        _zapBanner.IsVisible = true;
        // Screen readers get the channel name and, when known, the current programme title.
        AutomationProperties.SetName(_zapBanner, channel.DisplayName + (now == null ? "" : ", " + now.Title));
        // Each call gives the banner a fresh BannerTime before it hides.
        _bannerTimer!.Stop();
        _bannerTimer.Start();
    }

    void ToggleDock()
    {
        if (IsDockOpen) CloseDock();
        else OpenDock();
    }

    void OpenDock()
    {
        if (Live is not { } live || !CanZap || IsPictureInPicture || ControlsRoot is not Grid grid) return;
        CloseDrawer();
        if (_dock == null) BuildDock(grid, live);
        var channels = live.Channels();
        // The selection follows a pending zap target, so opening during channel stepping shows
        // where the stepping has got to.
        var current = channels.FirstOrDefault(c => c.Key == (_zapTarget ?? _request.Item).Key);
        _dockList!.ItemsSource = channels;
        _dockList.SelectedItem = current;
        _dock!.IsVisible = true;
        _channelsButton.Classes.Set("active", true);
        Reveal();
        if (_zapBanner is not null) _zapBanner.IsVisible = false;

        // Transitions are removed first so the start offset and opacity apply instantly; the
        // Render-priority post then sets the final values, which animate.
        _dockSlide.Transitions = null;
        _dockSlide.X = Motion.Enabled ? -24 : 0;
        _dock.Opacity = Motion.Enabled ? 0 : 1;
        if (Motion.Enabled)
        {
            var easing = new SplineEasing(0.23, 1, 0.32, 1);
            var duration = TimeSpan.FromMilliseconds(200);
            _dockSlide.Transitions = new Transitions { new DoubleTransition { Property = TranslateTransform.XProperty, Duration = duration, Easing = easing } };
            _dock.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = duration, Easing = easing } };
            Dispatcher.UIThread.Post(() => { _dockSlide.X = 0; _dock.Opacity = 1; }, DispatcherPriority.Render);
        }
        // Records the time the dock opened for the idle timer that starts on the next line.
        _dockInput = DateTimeOffset.UtcNow;
        _dockTimer!.Start();

        // After the arrange pass, focus the current channel directly: moving focus to the
        // ListBox selects its first tab stop, which in list keyboard mode picks the first
        // item too and would preview the first channel on open.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsDockOpen) return;
            var target = current ?? channels.FirstOrDefault();
            if (target == null) { _dockList.Focus(); return; }
            _dockList.SelectedItem = target;
            _dockList.ScrollIntoView(target);
            Dispatcher.UIThread.Post(() =>
            {
                if (IsDockOpen) (_dockList.ContainerFromItem(target) ?? _dockList).Focus(NavigationMethod.Pointer);
            }, DispatcherPriority.Loaded);
        }, DispatcherPriority.Loaded);
    }

    void CloseDock()
    {
        if (_dock is not { IsVisible: true } dock) return;
        // Read before hiding, since hiding the dock moves keyboard focus out of it.
        var hadFocus = dock.IsKeyboardFocusWithin;
        dock.IsVisible = false;
        _dockTimer?.Stop();
        _channelsButton.Classes.Set("active", false);
        // Dropping the items while hidden means each opening binds a fresh list from Channels().
        if (_dockList != null) _dockList.ItemsSource = null;
        Reveal();
        // Keyboard focus returns to the channels button only if it was inside the dock, so mouse
        // users keep their focus where it was.
        if (hadFocus) _channelsButton.Focus();
    }
}
