/*
 * Builds the whole player screen around a video view and wires its input and timers, without
 * starting playback. The constructor stores the playback request, episode list, callbacks and the
 * VLC engine and player, then builds a three-row overlay grid over the video: top bar, centre
 * feedback and picture-in-picture transport, and bottom bar with timeline and buttons. Floating
 * layers go on top of that grid: the volume pop, the up-next card and the drawer. Flags shared
 * between handlers coordinate them; for example `_dragging` and `_syncSeek` decide when a
 * seek-slider change really seeks. Playback starts on the first attach to the visual tree, through
 * `SwitchAsync`, and the 500 ms tick timer starts only after that. A detach closes playback unless
 * it is already closing or is a picture-in-picture move.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;
namespace BriroRa.Desktop;

public sealed partial class PlayerView : UserControl
{
    /// <summary>
    /// Not readonly, unlike the episode list and callbacks, so the current request can be replaced
    /// after construction.
    /// </summary>
    private PlaybackRequest _request;
    private readonly IReadOnlyList<Episode> _episodes;
    private readonly Func<Episode, PlaybackRequest> _episodeRequest;
    private readonly Func<PlaybackRequest, long, long, int, Task> _save;
    private readonly Func<Episode, Control?>? _episodePreview;
    /// <summary>
    /// The engine and player are not readonly either, although `_video` is bound to this player
    /// instance once, in the constructor.
    /// </summary>
    private LibVLCSharp.Shared.LibVLC _vlc;
    private LibVLCSharp.Shared.MediaPlayer _mp;
    private readonly LibVLCSharp.Avalonia.VideoView _video;
    /// <summary>
    /// Overlay grid with rows Auto, *, Auto: top bar in row 0, feedback panel and
    /// picture-in-picture transport in row 1, bottom bar in row 2. The volume pop, up-next card and
    /// drawer are also added to it.
    /// </summary>
    private readonly Grid ControlsRoot;
    private readonly Border _top;
    private readonly Border _bottom;
    private readonly TextBlock _title = Ui.Text("", 16, Ui.TextPrimary, FontWeight.SemiBold);
    private readonly TextBlock _subtitle = Ui.Text("", 13, Ui.TextSecondary);
    private readonly TextBlock _time = Ui.Text("", 12);
    private readonly TextBlock _remaining = Ui.Text("", 12, Ui.TextSecondary);
    private readonly TextBlock _message = Ui.Text(L.T("Wiedergabe startet …", "Starting playback …"), 14, Ui.TextSecondary);
    private readonly PlaybackSpinner _spinner = new();
    private readonly Border _spinnerHost = new();
    private readonly StackPanel _feedbackContent = new();
    private readonly TextBlock _feedbackTitle = Ui.Text("", 20, Ui.TextPrimary, FontWeight.Bold);
    private readonly Border _feedbackIcon = new() { Width = 52, Height = 52, CornerRadius = new CornerRadius(16), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _attempts = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// A set, so each top-level is held at most once, however often it is added.
    /// </summary>
    private readonly HashSet<TopLevel> _keyHosts = [];
    /// <summary>
    /// The seek slider uses a fixed 0 to 1000 range, whatever the media's length; `SeekToSlider`
    /// maps its value onto the player.
    /// </summary>
    private readonly Slider _seek = new() { Minimum = 0, Maximum = 1000, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Same 0 to 100 range as the clamp applied to the starting volume, so any slider value can be
    /// cast straight to the player's integer volume.
    /// </summary>
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 100, Width = 90 };
    private readonly Border _drawer = Glass(new Border { Name = "PlayerPanel", IsVisible = false, HorizontalAlignment = HorizontalAlignment.Right });
    private readonly TranslateTransform _dockSlide = new();
    private readonly Dictionary<PlayerPanel, Vector> _panelOffsets = [];
    private readonly TranslateTransform _panelShift = new();
    private readonly TranslateTransform _panelRise = new();
    private readonly Button _pause;
    private readonly Button _next;
    private readonly StackPanel _skipControls;
    private readonly Control _liveBadge;
    private readonly Button _liveAction;
    private readonly Button _channelsButton;
    private readonly Button _mute;
    private readonly Button _retry;
    private readonly Button _cancelRecovery;
    /// <summary>
    /// Each toggle is paired with a predicate that reports whether its option is currently
    /// selected.
    /// </summary>
    private readonly List<(ToggleButton Button, Func<bool> Selected)> _choices = [];
    private readonly Button _pictureClose;
    private readonly Grid _timeline;
    private readonly Button _pictureButton;
    private readonly Button _settingsButton;
    private readonly Button _tracksButton;
    private readonly Button _episodesButton;
    private readonly Button _pictureTransportPause = new() { Name = "PictureInPicturePlayPause" };
    private readonly Button _pictureTransportBack = new() { Name = "PictureInPictureBack" };
    private readonly Button _pictureTransportForward = new() { Name = "PictureInPictureForward" };
    private readonly TextBlock _pictureBackLabel = new();
    private readonly TextBlock _pictureForwardLabel = new();
    private readonly Control _pictureTransport;
    /// <summary>
    /// 16:9 aspect.
    /// </summary>
    private readonly double _pictureAspect = 16d / 9d;
    /// <summary>
    /// Drives `TickAsync` every 500 ms. It starts only after the first attach has finished
    /// `SwitchAsync` and playback is not closing.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly PlaybackRecoveryPolicy _recovery = new();
    private CancellationTokenSource _operationCts = new();
    /// <summary>
    /// An initial count of 1 makes each semaphore a mutex: one holder at a time, and later callers
    /// wait.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1);
    private readonly SemaphoreSlim _changeGate = new(1);
    private readonly Border _upNext = Glass(new Border { Name = "PlayerUpNext", IsVisible = false, Width = 380,
        Padding = new Avalonia.Thickness(14), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
    private readonly Border _upNextPill = Glass(new Border { Name = "PlayerUpNextCompact", IsVisible = false,
        Padding = new Avalonia.Thickness(14, 4, 4, 4), Margin = new Avalonia.Thickness(12),
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
    private readonly Border _upNextArt = new() { Width = 128, Height = 72, CornerRadius = new CornerRadius(8), ClipToBounds = true,
        Background = Ui.SurfaceRaised, VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock _upNextTitle = Ui.Text("", 14, Ui.TextPrimary, FontWeight.SemiBold);
    private readonly TextBlock _upNextCountdown = Ui.Text("", 12, Ui.TextSecondary);
    private readonly TextBlock _upNextPillText = Ui.Text("", 12, Ui.TextPrimary, FontWeight.SemiBold);
    /// <summary>
    /// Starts at X scale 0 and Y scale 1, so whatever it is applied to begins collapsed
    /// horizontally at full height.
    /// </summary>
    private readonly Avalonia.Media.ScaleTransform _upNextFill = new(0, 1);
    private readonly Avalonia.Media.TranslateTransform _upNextRise = new();
    private readonly DispatcherTimer _upNextTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly Slider _volumeRise = new() { Minimum = 0, Maximum = 100, Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _volumeRiseLabel = Ui.Text("", 11, Ui.TextSecondary, FontWeight.SemiBold);
    private readonly Border _volumePop = Glass(new Border { Name = "PlayerVolumePop", Width = 36, Padding = new Avalonia.Thickness(0, 10, 0, 12),
        IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom });
    private readonly DispatcherTimer _volumePopTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private DateTimeOffset _lastInput = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastSaved = DateTimeOffset.UtcNow;
    /// <summary>
    /// Set by the tunnelling pointer press on the seek slider and cleared on release. While it is
    /// true, value changes from the drag do not seek.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// While true, seek-slider value changes are treated as programmatic updates and do not trigger
    /// a seek.
    /// </summary>
    private bool _syncSeek;
    private bool _closing;
    private bool _disposed;
    private bool _playing;
    private bool _muted;
    private bool _started;
    private bool _fill;
    private bool _restorePopover;
    private long _lastPosition;
    private bool _liveBannerPinned;
    /// <summary>
    /// A rate of 1 is normal speed.
    /// </summary>
    private float _playbackRate = 1;
    private string _videoFormat = "original";
    private int _subtitleScale = 100;
    private int _playbackGeneration;
    /// <summary>
    /// Checked by the detach handler, so that moving the view between hosts for picture-in-picture
    /// does not close playback.
    /// </summary>
    private bool _movingPictureInPicture;
    private Window? _host;
    private Window? _fullscreenHost;
    private WindowState _restoreState = WindowState.Normal;
    private Episode? _upNextEpisode;
    private PlaybackRequest? _upNextRequest;
    private bool _upNextArmed;
    private int _upNextSeconds;
    private string? _upNextEpisodePrepared;


    /// <summary>
    /// Private, so instances come only from within the class. The engine and player are passed in
    /// ready-made and are not created here.
    /// </summary>
    private PlayerView(PlaybackRequest request, IReadOnlyList<Episode> episodes, int volume, Func<Episode, PlaybackRequest> episodeRequest,
        Func<PlaybackRequest, long, long, int, Task> save, LibVLCSharp.Shared.LibVLC engine, LibVLCSharp.Shared.MediaPlayer player,
        Func<Episode, Control?>? episodePreview = null)
    {
        _request = request;
        _episodes = episodes;
        _episodeRequest = episodeRequest;
        _save = save;
        _episodePreview = episodePreview;
        _vlc = engine;
        _mp = player;
        Background = Brushes.Black;
        Focusable = true;
        // The video view is bound to the injected player. The overlay grid later becomes its
        // content, so the controls draw over the video.
        _video = new LibVLCSharp.Avalonia.VideoView { MediaPlayer = _mp };
        // With a background brush, the grid's empty areas are hit-testable, so the pointer
        // handlers below fire anywhere over the video.
        ControlsRoot = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Background = Brush.Parse("#01000000") };
        Motion.TrackInput(ControlsRoot);

        _title.Text = request.Title;
        _title.MaxLines = 1;
        _title.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        _subtitle.MaxLines = 1;
        _subtitle.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        var titleStack = Ui.Stack(1, _title, _subtitle);
        titleStack.VerticalAlignment = VerticalAlignment.Center;
        var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        // The discard fires `ClosePlaybackAsync` without awaiting it, so the click handler returns
        // at once.
        _closeButton = Ui.IconButton("back", L.T("Wiedergabe schließen", "Close playback"), () => _ = ClosePlaybackAsync());
        topRow.Children.Add(_closeButton);
        Grid.SetColumn(titleStack, 1);
        topRow.Children.Add(titleStack);
        _pictureClose = Ui.IconButton("close", L.T("Bild-in-Bild schließen", "Close picture in picture"), ExitPictureInPicture);
        _pictureClose.Name = "PictureInPictureClose";
        _pictureClose.IsVisible = false;
        Grid.SetColumn(_pictureClose, 2);
        topRow.Children.Add(_pictureClose);
        _top = new Border { Name = "PlayerTopBar", Child = topRow,
            Padding = new Avalonia.Thickness(12, 4),
            Background = ControlFade(true) };
        ControlsRoot.Children.Add(_top);

        // Retry restarts from `_lastPosition` through `RequestAt` without the second `SwitchAsync`
        // flag. Like the cancel button, it stays hidden until recovery UI shows it.
        _retry = Ui.Button(L.T("Erneut versuchen", "Try again"), "refresh", "primary",
            () => _ = SwitchAsync(RequestAt(_lastPosition), false)); _retry.IsVisible = false;
        _cancelRecovery = Ui.Button(L.T("Abbrechen", "Cancel"), action: () => _ = CancelRecoveryAsync());
        _cancelRecovery.Name = "CancelPlaybackRecovery"; _cancelRecovery.IsVisible = false;
        _messagePanel = BuildFeedbackPanel();
        Grid.SetRow(_messagePanel, 1);
        ControlsRoot.Children.Add(_messagePanel);

        _pause = Ui.IconButton("pause", L.T("Wiedergabe pausieren oder fortsetzen", "Pause or resume playback"), TogglePause);
        _pause.Name = "PlayerPlayPause";
        _next = Ui.Button(L.T("Nächste Episode", "Next episode"), "next", "glass", () => _ = NextAsync());
        _next.CornerRadius = new CornerRadius(17);
        // Next-episode shows only when the starting request carries an episode.
        _next.IsVisible = request.Episode is not null;
        _mute = Ui.IconButton("volume", L.T("Ton ein- oder ausschalten", "Mute or unmute"), ToggleMute);
        // Clamps the caller's volume, so 130 becomes 100 and -5 becomes 0.
        _volume.Value = Math.Clamp(volume, 0, 100);
        _volume.PropertyChanged += (_, e) =>
        {
            // Ignored after disposal, so a late slider change does not touch the player.
            if (e.Property == Slider.ValueProperty && !_disposed)
            {
                _mp.Volume = (int)_volume.Value;
                // Any volume above zero clears mute in both the flag and the player. Zero leaves
                // the mute state as it was.
                if (_volume.Value > 0) { _muted = false; _mp.Mute = false; }
                UpdateMute();
            }
        };
        Avalonia.Automation.AutomationProperties.SetName(_seek, L.T("Wiedergabeposition", "Playback position"));
        Avalonia.Automation.AutomationProperties.SetName(_volume, L.T("Lautstärke", "Volume"));
        // Tunnel routing sets `_dragging` before the slider's own handling moves the value, so the
        // value handler does not seek on every drag step.
        _seek.AddHandler(PointerPressedEvent, (_, _) => _dragging = true, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Registered with handled events too, so the release still ends the drag and commits one
        // seek even after the slider marks it handled.
        _seek.AddHandler(PointerReleasedEvent, (_, _) => { _dragging = false; SeekToSlider(); }, global::Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        _seek.PropertyChanged += (_, e) =>
        {
            // A seek happens here only for user changes outside a drag, such as keyboard or track
            // clicks. Drags seek once on release, and `_syncSeek` screens out position updates.
            if (e.Property == Slider.ValueProperty && !_syncSeek && !_dragging) SeekToSlider();
        };
        StyleSlider(_seek, 4, 14);
        StyleSlider(_volume, 3, 12);
        var bottomGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The steps are ±10,000, matching the 10-second labels, so `SeekBy` takes milliseconds.
        _skipControls = Ui.Row(4, Ui.IconButton("rewind", L.T("10 Sekunden zurück", "Back 10 seconds"), () => SeekBy(-10_000)), Ui.IconButton("forward", L.T("10 Sekunden vor", "Forward 10 seconds"), () => SeekBy(10_000)));
        _liveBadge = new Border { Name = "PlayerLiveBadge", CornerRadius = new CornerRadius(4), Background = Ui.Live,
            Padding = new Avalonia.Thickness(8, 3), VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(8, 0, 0, 0),
            Child = Ui.Row(6, new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, Fill = Brushes.White, VerticalAlignment = VerticalAlignment.Center }, Ui.Text("LIVE", 11, Brushes.White, FontWeight.Bold)) };
        (_liveAction, _channelsButton) = BuildLiveButtons();
        var left = Ui.Row(8, _pause, _skipControls, _mute, _volume, _liveBadge, _liveAction);
        bottomGrid.Children.Add(left);
        _time.Name = "PlayerElapsed"; _remaining.Name = "PlayerRemaining";
        _time.MinWidth = _remaining.MinWidth = 52; _remaining.TextAlignment = Avalonia.Media.TextAlignment.Right;
        _timeline = new Grid { Name = "PlayerTimeline", ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 14 };
        _timeline.Children.Add(_time);
        Grid.SetColumn(_seek, 1);
        _timeline.Children.Add(_seek);
        Grid.SetColumn(_remaining, 2);
        _timeline.Children.Add(_remaining);
        _pictureButton = Ui.IconButton("picture-in-picture", L.T("Bild-in-Bild öffnen", "Open picture in picture"), TogglePictureInPicture);
        _pictureButton.Name = "PictureInPicture";
        _settingsButton = Ui.IconButton("settings", L.T("Wiedergabeeinstellungen", "Playback settings"),
            () => TogglePanel(PlayerPanel.Settings));
        // Settings stays hidden for live items.
        _settingsButton.Name = "PlayerSettings"; _settingsButton.IsVisible = request.Item.Kind != MediaKind.Live;
        _tracksButton = Ui.IconButton("subtitles", L.T("Audio und Untertitel", "Audio and subtitles"),
            () => TogglePanel(PlayerPanel.Tracks));
        _tracksButton.Name = "PlayerTracks";
        _episodesButton = Ui.IconButton("episodes", L.T("Episoden auswählen", "Choose episodes"),
            () => TogglePanel(PlayerPanel.Episodes));
        // The episodes button shows only when the episode list is non-empty.
        _episodesButton.Name = "PlayerEpisodes"; _episodesButton.IsVisible = episodes.Count > 0;
        var right = Ui.Row(5, _next, _channelsButton, _tracksButton, _episodesButton,
            _settingsButton, _pictureButton, Ui.IconButton("fullscreen", L.T("Vollbild umschalten", "Toggle full screen"), ToggleFullscreen));
        Grid.SetColumn(right, 2);
        bottomGrid.Children.Add(right);

        _bottom = new Border { Name = "PlayerBottomBar", Child = Ui.Stack(4, _timeline, bottomGrid),
            Padding = new Avalonia.Thickness(12, 2),
            Background = ControlFade(false) };
        // Any resize reruns every size-dependent layout step. The bars' own size changes rerun
        // only the parts they affect.
        SizeChanged += (_, _) => { UpdateFeedbackLayout(); UpdateCompactControls(); UpdateVideoFormat(); LayoutPanel(); UpdateUpNextCard(); UpdateLiveControls(true); };
        _top.SizeChanged += (_, _) => UpdateFeedbackLayout();
        _bottom.SizeChanged += (_, _) => { UpdateFeedbackLayout(); LayoutPanel(); };
        Grid.SetRow(_bottom, 2);
        ControlsRoot.Children.Add(_bottom);
        // Marks only the icon buttons in the top and bottom bars at this point. Buttons added
        // later do not get the class this way.
        foreach (var button in _top.GetLogicalDescendants().Concat(_bottom.GetLogicalDescendants()).OfType<Button>()
            .Where(button => button.Classes.Contains("icon"))) button.Classes.Add("player-control");
        _pictureTransport = BuildPictureTransport();
        Grid.SetRow(_pictureTransport, 1);
        ControlsRoot.Children.Add(_pictureTransport);
        // Later grid children draw above earlier ones, so this order stacks the volume pop, then
        // up-next, then the drawer, with the drawer highest.
        InitializeVolumePop(ControlsRoot);
        BuildUpNext(ControlsRoot);
        ControlsRoot.Children.Add(_drawer);

        _video.Content = ControlsRoot;
        Content = _video;
        _video.SizeChanged += (_, _) => SyncVideoOverlay();
        InitializePanels(ControlsRoot);

        InitializeShortcuts();

        ControlsRoot.PointerWheelChanged += (_, e) =>
        {
            // Skips events already handled, wheel input while closing, and purely horizontal
            // scrolls.
            if (e.Handled || _closing || e.Delta.Y == 0) return;
            // Each wheel event moves volume by a fixed 5 in the scroll direction, whatever its
            // size: a Delta.Y of 0.3 gives +5 and -2 gives -5.
            ChangeVolume(e.Delta.Y > 0 ? 5 : -5);
            e.Handled = true;
        };
        ControlsRoot.PointerMoved += (_, _) => Reveal();
        ControlsRoot.PointerPressed += (_, _) => Reveal();
        // A press both reveals the controls and may start a picture-in-picture drag, which
        // `ContinuePictureDrag` follows and release clears.
        ControlsRoot.PointerPressed += HandlePicturePointerPressed;
        ControlsRoot.PointerExited += (_, _) => ConcealControls(true);
        ControlsRoot.PointerMoved += ContinuePictureDrag;
        ControlsRoot.PointerReleased += (_, _) => _pictureDragPress = null;
        // KeyDown bubbles from the overlay up to this control, so `HandleKeys` can see one key
        // twice unless it marks the event handled. The two tunnelling reveal handlers likewise
        // both run, outer first.
        ControlsRoot.KeyDown += HandleKeys;
        KeyDown += HandleKeys;
        ControlsRoot.AddHandler(KeyDownEvent, RevealForKeyboard, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, RevealForKeyboard, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        ControlsRoot.GotFocus += (_, _) => Reveal();

        // Async lambda on the timer: each tick starts `TickAsync`, and ticks are not held back
        // while one is still awaiting.
        _timer.Tick += async (_, _) => await TickAsync();
        AttachedToVisualTree += async (_, _) =>
        {
            // Attach can happen more than once, so `_started` lets only the first attach capture
            // the host and start playback.
            if (_started) return;
            _started = true;
            // The host is kept only when the top-level is a `Window`. Otherwise no close or move
            // handlers are hooked.
            _host = TopLevel.GetTopLevel(this) as Window;
            if (_host is not null) { _host.Closed += OnPlaybackHostClosed; _host.PositionChanged += OnVideoHostPositionChanged; }
            await SwitchAsync(request, false);
            // Closing may begin while `SwitchAsync` is awaited. In that case the timer is not
            // started and focus is not taken.
            if (!_closing)
            {
                _timer.Start();
                Focus();
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Leaving the visual tree closes playback, except during a close already under way or
            // a picture-in-picture move.
            if (!_closing && !_movingPictureInPicture) _ = ClosePlaybackAsync();
        };
        // Unlike the first attach handler, this one runs on every attach, so the video overlay
        // follows each new host.
        AttachedToVisualTree += (_, _) =>
        {
            TrackVideoOverlayHost();
            SettleVideoOverlay();
        };
    }
}
