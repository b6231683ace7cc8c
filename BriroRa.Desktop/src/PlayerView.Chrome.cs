/*
 * Moves the player view between its slot in the host window and a floating, topmost
 * picture-in-picture window, and fits the control chrome to the space the view gets. Entering
 * detaches the view from its container, remembering the parent and child index, and makes it the
 * new window's content. Exiting puts it back in that slot. _movingPictureInPicture stops both
 * directions, and the window's Closing handler, from acting on a half-finished move. The separate
 * controls overlay window is hidden during a move and re-synced after layout and on window moves.
 * In the floating window, a press near the border starts a resize, and a press on empty surface
 * starts a move once the pointer travels 4 pixels.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class PlayerView
{
    /// <summary>
    /// Raised with true once the view is shown in the floating window, and with false when it
    /// leaves, including when entering fails and is rolled back.
    /// </summary>
    internal event Action<bool>? PictureInPictureChanged;

    /// <summary>
    /// Picture-in-picture state is only whether the floating window field is set; it is assigned
    /// before Show and cleared before Close.
    /// </summary>
    internal bool IsPictureInPicture => _pictureWindow != null;
    internal Window? PictureInPictureWindow => _pictureWindow;

    private void TogglePictureInPicture()
    {
        if (IsPictureInPicture) ExitPictureInPicture();
        else EnterPictureInPicture();
    }

    internal void EnterPictureInPicture()
    {
        // Nothing happens while closing, disposed, mid-move or already floating, or without a host
        // window to read the screen and window state from.
        if (_closing || _disposed || _movingPictureInPicture || IsPictureInPicture ||
            _host == null) return;
        CloseDrawer();
        // A fullscreen host first returns to its previous state and reports that, so the floating
        // window is never opened over a fullscreen host.
        if (_host.WindowState == WindowState.FullScreen)
        {
            _host.WindowState = _previousState;
            FullscreenChanged?.Invoke(false);
        }
        // The parent and index let RestorePlayerSurface reinsert the view in the same place; for a
        // ContentControl or Decorator parent the index stays 0 and is not used.
        _pictureReturnParent = Parent as Control;
        _pictureReturnIndex = _pictureReturnParent is Panel panel
            ? panel.Children.IndexOf(this) : 0;
        var window = new Window
        {
            Name = "PictureInPictureWindow",
            Title = _request.Title + " · RALDEZA PLAY",
            Icon = Ui.WindowIcon(),
            Width = 520,
            Height = 293,
            MinWidth = 360,
            MinHeight = 203,
            Topmost = true,
            CanResize = true,
            ShowInTaskbar = true,
            Background = Brushes.Black,
            SystemDecorations = SystemDecorations.BorderOnly,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        // Puts the window in the bottom-right of the host's screen working area, scaled to
        // physical pixels: a 1920x1040 area at the origin with scale 1 gives (1380, 670), 20
        // pixels from the right edge. Math.Max keeps the window inside the area's top-left edge on
        // small screens.
        var screen = _host.Screens.ScreenFromWindow(_host);
        if (screen is not null)
        {
            var area = screen.WorkingArea;
            var scale = screen.Scaling;
            window.Position = new(
                Math.Max(area.X, area.Right - (int)(540 * scale)),
                Math.Max(area.Y, area.Bottom - (int)(370 * scale)));
        }
        // A close from the system or window manager is cancelled and becomes ExitPictureInPicture,
        // which restores the view; closes made during a move or during shutdown go through.
        window.Closing += (_, e) =>
        {
            if (_movingPictureInPicture || _closing) return;
            e.Cancel = true;
            ExitPictureInPicture();
        };
        window.PositionChanged += OnVideoHostPositionChanged;

        // Set before anything is detached so the Closing handler and re-entrant Enter or Exit
        // calls ignore the in-between state.
        _movingPictureInPicture = true;
        try
        {
            // The overlay is hidden first because it only follows the window it was first shown
            // in.
            HideVideoOverlayForMove();
            // Throws for an unsupported container; the catch below then undoes the partial move.
            DetachPlayerSurface();
            _pictureWindow = window;
            window.Content = this;
            window.Show();
            LockPictureAspect(window);
            PictureInPictureChanged?.Invoke(true);
            QueueVideoOverlaySync();
            UpdatePictureButton();
            Reveal();
            // Keyboard focus lands on the floating window's pause button.
            _pictureTransportPause.Focus();
        }
        catch (Exception ex)
        {
            // Rollback runs in the reverse order of entering. Close runs while
            // _movingPictureInPicture is still set, so the Closing handler lets it through, and
            // the view then returns to its saved slot.
            Diagnostics.Record("picture-in-picture", ex);
            UnlockPictureAspect(window);
            window.Content = null;
            _pictureWindow = null;
            window.Close();
            RestorePlayerSurface();
            PictureInPictureChanged?.Invoke(false);
            UpdatePictureButton();
        }
        finally
        {
            _movingPictureInPicture = false;
        }
    }

    internal void ExitPictureInPicture()
    {
        // Kept in a local because the field is cleared before the window is closed.
        var window = _pictureWindow;
        if (window == null || _movingPictureInPicture || _closing) return;
        _movingPictureInPicture = true;
        try
        {
            CloseDrawer();
            HideVideoOverlayForMove();
            UnlockPictureAspect(window);
            window.Content = null;
            _pictureWindow = null;
            PictureInPictureChanged?.Invoke(false);
            // The view is reinserted only if clearing the window content left it without a parent.
            if (Parent == null) RestorePlayerSurface();
            // Closed while _movingPictureInPicture is set, so the Closing handler does not cancel
            // this close.
            window.Close();
            QueueVideoOverlaySync();
            UpdatePictureButton();
            Reveal();
            // A minimized host is restored and activated so the returning view is visible and
            // focusable.
            if (_host?.WindowState == WindowState.Minimized)
                _host.WindowState = WindowState.Normal;
            _host?.Activate();
            _pictureButton.Focus();
        }
        finally
        {
            _movingPictureInPicture = false;
        }
    }

    private void DetachPlayerSurface()
    {
        // Each container kind is emptied through its own API; a ContentControl or Decorator only
        // matches when it holds this view directly.
        switch (Parent)
        {
            case Panel panel:
                panel.Children.Remove(this);
                break;
            case ContentControl { Content: var content } control when ReferenceEquals(content, this):
                control.Content = null;
                break;
            case Decorator { Child: var child } decorator when ReferenceEquals(child, this):
                decorator.Child = null;
                break;
            default:
                throw new InvalidOperationException("Unsupported player container.");
        }
    }

    private void RestorePlayerSurface()
    {
        // Does nothing if the view already has a parent or the player is closing. The index is
        // clamped in case the panel lost children meanwhile: a saved index 3 with 2 children
        // inserts at 2, the end.
        if (Parent != null || _closing) return;
        switch (_pictureReturnParent)
        {
            case Panel panel:
                panel.Children.Insert(
                    Math.Clamp(_pictureReturnIndex, 0, panel.Children.Count), this);
                break;
            case ContentControl content:
                content.Content = this;
                break;
            case Decorator decorator:
                decorator.Child = this;
                break;
        }
        // Cleared so a later call without a new Enter does nothing.
        _pictureReturnParent = null;
    }

    private void UpdatePictureButton()
    {
        // While floating, the main pause and close buttons give way to the floating window's close
        // button and its centre transport.
        _pause.IsVisible = _closeButton.IsVisible = !IsPictureInPicture;
        _pictureClose.IsVisible = IsPictureInPicture;
        UpdateCompactControls();
        UpdatePictureTransport();
        var label = IsPictureInPicture
            ? L.T("Zurück zum Hauptfenster", "Return to main window")
            : L.T("Bild-in-Bild öffnen", "Open picture in picture");
        _pictureButton.Content = Ui.Icon(IsPictureInPicture ? "picture-return" : "picture-in-picture",
            null, 20);
        AutomationProperties.SetName(_pictureButton, label);
        ToolTip.SetTip(_pictureButton, label);
    }

    /// <summary>
    /// Recomputes the chrome from the view's current size, so it suits both the host and the
    /// floating window.
    /// </summary>
    private void UpdateCompactControls()
    {
        var width = Bounds.Width;
        // Cinematic layout needs at least 900x560, and the padding, font and class changes below
        // run only when that mode flips.
        var cinematic = Bounds.Height >= 560 && width >= 900;
        if (cinematic != _cinematic)
        {
            _cinematic = cinematic;
            _top.Padding = cinematic ? new(28, 18, 28, 44) : new(12, 4);
            _bottom.Padding = cinematic ? new(28, 48, 28, 18) : new(12, 2);
            _title.FontSize = cinematic ? 20 : 16;
            ControlsRoot.Classes.Set("cinematic", cinematic);
            // The pause icon is redrawn with the current playing state whenever the mode flips.
            SetPauseIcon(_mp.IsPlaying);
        }
        UpdateSubtitle();
        // Collapse the volume control before it runs out of room.
        _volume.IsVisible = width >= 850;
        // Once the inline slider is visible again, the pop-up substitute is closed.
        if (_volume.IsVisible) CloseVolumePop();
        // With the default 520-wide floating window, time stays visible, the volume slider (below
        // 850) and skip controls (below 760) are hidden, and the next button shows only its icon.
        _time.IsVisible = _remaining.IsVisible = width >= 520;
        _skipControls.IsVisible = _request.Seekable && width >= 760 && !IsPictureInPicture;
        // Keep the only explicit next-video command reachable in compact and
        // Picture-in-Picture chrome. Its full label returns when there is room.
        _next.Content = width < 1000
            ? Ui.Icon("next", Brushes.White, 16)
            : Ui.Row(8, Ui.Icon("next", Brushes.White, 16), Ui.Text(
                L.T("Nächste Episode", "Next episode"), 13, Brushes.White, FontWeight.SemiBold));
        // Narrower padding goes with the icon-only next button below 1000 pixels.
        _next.Padding = new(width < 1000 ? 10 : 15, 0);
        _next.MinHeight = 34;
        // Keep the reachable close target on-screen in the narrow picture window.
        _drawer.MaxWidth = Math.Max(180, width - _drawer.Margin.Left - _drawer.Margin.Right);
    }

    private void OnPlaybackHostClosed(object? sender, EventArgs e) => ClosePlaybackAsync();

    // ---- Video overlay ----
    // VideoView shows its content (the controls) in a borderless window of its own over the
    // native video; it follows only the window it was first shown in, so moves into and out of
    // picture-in-picture and the floating window's own moves are followed here.
    private Window? VideoOverlay => TopLevel.GetTopLevel(ControlsRoot) as Window;

    /// <summary>
    /// Matches the overlay window to the video's size and to the screen position of its top-left
    /// corner. It skips while the overlay is hidden, the video is out of the visual tree, or the
    /// video has no area yet.
    /// </summary>
    private void SyncVideoOverlay()
    {
        if (_disposed || VideoOverlay is not { IsVisible: true } overlay || TopLevel.GetTopLevel(_video) is null
            || _video.Bounds.Width <= 0 || _video.Bounds.Height <= 0) return;
        overlay.Width = _video.Bounds.Width;
        overlay.Height = _video.Bounds.Height;
        overlay.Position = _video.PointToScreen(default);
    }

    private void OnVideoHostPositionChanged(object? sender, PixelPointEventArgs e) => SyncVideoOverlay();

    /// <summary>Syncs once the moved view has been laid out.</summary>
    private void QueueVideoOverlaySync() => Dispatcher.UIThread.Post(SyncVideoOverlay, DispatcherPriority.Loaded);

    /// <summary>Syncs after layout and again once the window manager has placed a new window.</summary>
    private void SettleVideoOverlay()
    {
        QueueVideoOverlaySync();
        // The second sync, after 300 ms, catches a position the window manager gives a newly shown
        // window after layout.
        DispatcherTimer.RunOnce(SyncVideoOverlay, TimeSpan.FromMilliseconds(300));
    }

    /// <summary>The controls stay above the window showing the video, the topmost picture-in-picture window too.</summary>
    private void TrackVideoOverlayHost()
    {
        // Copies the video window's Topmost onto the overlay, so the overlay stays above the
        // topmost floating window.
        if (VideoOverlay is { } overlay && TopLevel.GetTopLevel(this) is Window host) overlay.Topmost = host.Topmost;
    }

    /// <summary>Hidden while the view changes windows; VideoView shows it again over the new one.</summary>
    private void HideVideoOverlayForMove() => VideoOverlay?.Hide();

    // ---- Picture-in-picture window ----
    private void LockPictureAspect(Window window) => window.Resized += KeepPictureAspect;

    /// <summary>
    /// Detached on exit and on rollback so a closed window keeps no handler.
    /// </summary>
    private void UnlockPictureAspect(Window window) => window.Resized -= KeepPictureAspect;

    private void KeepPictureAspect(object? sender, WindowResizedEventArgs e)
    {
        // Whichever edge is dragged, the height follows the width, so the picture keeps 16:9.
        var height = Math.Round(e.ClientSize.Width / _pictureAspect);
        // The one-pixel tolerance keeps the handler from reacting again to its own resize and to
        // rounding: 520 wide gives 292.5, which rounds to 292, and the initial 293 is left alone.
        if (sender is Window window && Math.Abs(e.ClientSize.Height - height) > 1) window.Height = height;
    }

    /// <summary>The edge of the floating window a press within 8 pixels of its border resizes; null inside.</summary>
    private static WindowEdge? PictureResizeEdge(Point point, Size size, double grip = 8)
    {
        // Corner patterns are tested before the sides, so a press that is near two edges picks the
        // corner. In a 520x293 window, (3, 3) gives NorthWest and (260, 290) gives South.
        bool left = point.X <= grip, right = point.X >= size.Width - grip, top = point.Y <= grip, bottom = point.Y >= size.Height - grip;
        return (top, bottom, left, right) switch
        {
            (true, _, true, _) => WindowEdge.NorthWest,
            (true, _, _, true) => WindowEdge.NorthEast,
            (_, true, true, _) => WindowEdge.SouthWest,
            (_, true, _, true) => WindowEdge.SouthEast,
            (true, _, _, _) => WindowEdge.North,
            (_, true, _, _) => WindowEdge.South,
            (_, _, true, _) => WindowEdge.West,
            (_, _, _, true) => WindowEdge.East,
            _ => null
        };
    }

    /// <summary>
    /// True for a press on the picture or the bars' empty space, false on anything that takes
    /// input itself or on an open panel; a resize edge counts even over a control.
    /// </summary>
    private bool IsPictureDragSurface(Visual? source, bool resizing = false) => resizing || source is null
        || !source.GetSelfAndVisualAncestors().Any(v => v is Button or Slider or ComboBox or ListBox or TextBox or ScrollBar
            || ReferenceEquals(v, _drawer) || ReferenceEquals(v, _dock) || ReferenceEquals(v, _volumePop));

    // ---- Volume pop-up ----
    /// <summary>
    /// Where the window is too narrow for the volume slider, resting on the mute button raises a
    /// vertical one above it; both sliders show the same volume.
    /// </summary>
    private void InitializeVolumePop(Grid overlay)
    {
        // Sets the rise slider and its label from the inline slider's current volume before wiring
        // the two sliders to mirror each other.
        _volumeRise.Height = 110;
        StyleSlider(_volumeRise, 3, VolumeRiseThumb);
        AutomationProperties.SetName(_volumeRise, L.T("Lautstärke", "Volume"));
        _volumeRiseLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _volumeRiseLabel.Text = ((int)_volume.Value).ToString();
        _volumeRise.Value = _volume.Value;
        _volumePop.Child = Ui.Stack(8, _volumeRiseLabel, _volumeRise);
        Grid.SetRow(_volumePop, 1);
        overlay.Children.Add(_volumePop);
        _volume.PropertyChanged += (_, e) =>
        {
            if (e.Property != Slider.ValueProperty) return;
            _volumeRise.Value = _volume.Value;
            _volumeRiseLabel.Text = ((int)_volume.Value).ToString();
        };
        _volumeRise.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) _volume.Value = _volumeRise.Value; };
        _mute.PointerEntered += (_, _) =>
        {
            // Opens only while the inline slider is hidden. The pop-up is centred over the mute
            // button inside the overlay grid: with the button at x 400, 40 wide, and the pop-up 48
            // wide, the left margin is 396.
            if (_volume.IsVisible || _closing || _mute.TranslatePoint(default, overlay) is not { } at) return;
            _volumePop.Margin = new Thickness(at.X + (_mute.Bounds.Width - _volumePop.Width) / 2, 0, 0, 8);
            _volumePop.IsVisible = true;
            // The timer keeps checking the pointer and closes the pop-up once it is over neither
            // element.
            _volumePopTimer.Start();
        };
        // The pop-up closes shortly after the pointer has left both the button and the pop-up.
        _volumePopTimer.Tick += (_, _) => { if (!_mute.IsPointerOver && !_volumePop.IsPointerOver) CloseVolumePop(); };
    }

    private void CloseVolumePop()
    {
        _volumePopTimer.Stop();
        _volumePop.IsVisible = false;
    }


    private Control BuildPictureTransport()
    {
        // Gives each transport button its round shape, size, accessible name, tooltip and click
        // action.
        void Style(Button button, double size, string label, Action action)
        {
            button.Classes.Add("pip-transport");
            button.Width = button.Height = size;
            button.CornerRadius = new(size / 2);
            button.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(button, label);
            ToolTip.SetTip(button, label);
            button.Click += (_, _) => action();
        }
        Style(_pictureTransportBack, 46,
            L.T("10 Sekunden zurück", "Back 10 seconds"), () => SeekBy(-10_000));
        Style(_pictureTransportPause, 60,
            L.T("Wiedergabe pausieren oder fortsetzen", "Pause or resume playback"),
            TogglePause);
        Style(_pictureTransportForward, 46,
            L.T("10 Sekunden vor", "Forward 10 seconds"), () => SeekBy(10_000));
        // The label blocks stay referenced so UpdatePictureTransport can later change their
        // seconds text.
        _pictureTransportBack.Content = SkipGlyph(false, _pictureBackLabel);
        _pictureTransportForward.Content = SkipGlyph(true, _pictureForwardLabel);
        _pictureTransportPause.Content = Ui.Icon("pause", Brushes.White, 24);
        var transport = Ui.Row(22, _pictureTransportBack, _pictureTransportPause,
            _pictureTransportForward);
        transport.Name = "PictureInPictureTransport";
        transport.HorizontalAlignment = HorizontalAlignment.Center;
        transport.VerticalAlignment = VerticalAlignment.Center;
        // Starts hidden; UpdatePictureTransport shows it only in picture-in-picture.
        transport.IsVisible = false;
        return transport;
    }

    /// <summary>
    /// Draws an arc, an arrowhead and the seconds label on a 24x24 grid, which the Viewbox scales
    /// to 28x28; forward mirrors the arc direction and the arrow.
    /// </summary>
    private static Control SkipGlyph(bool forward, TextBlock label)
    {
        var arc = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(forward
                ? "M12 5 A8 8 0 1 0 17.66 7.34"
                : "M12 5 A8 8 0 1 1 6.34 7.34"),
            Stroke = Brushes.White,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round
        };
        var arrow = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(forward ? "M15.2 5 L11.6 2.3 L11.6 7.7 Z" : "M8.8 5 L12.4 2.3 L12.4 7.7 Z"),
            Fill = Brushes.White
        };
        // Only a starting text; UpdatePictureTransport sets the shown seconds.
        label.Text = "10";
        label.FontSize = 7;
        label.FontWeight = FontWeight.Bold;
        label.Foreground = Brushes.White;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new(0, 2, 0, 0);
        var canvas = new Grid { Width = 24, Height = 24 };
        canvas.Children.Add(arc);
        canvas.Children.Add(arrow);
        canvas.Children.Add(label);
        return new Viewbox { Width = 28, Height = 28, Child = canvas };
    }

    private void UpdatePictureTransport()
    {
        var seekable = _request.Seekable;
        _pictureTransportBack.IsVisible = _pictureTransportForward.IsVisible = seekable;
        // Labels and names read 60 seconds when the request has an archive and 10 otherwise.
        var seconds = _request.Archive == null ? 10 : 60;
        _pictureBackLabel.Text = _pictureForwardLabel.Text = seconds.ToString();
        foreach (var (button, back) in new[] {
            (_pictureTransportBack, true), (_pictureTransportForward, false)
        })
        {
            var label = back
                ? L.T($"{seconds} Sekunden zurück", $"Back {seconds} seconds")
                : L.T($"{seconds} Sekunden vor", $"Forward {seconds} seconds");
            AutomationProperties.SetName(button, label);
            ToolTip.SetTip(button, label);
        }
        // The centre transport shows only while floating with the bars visible, no drawer or
        // message panel open, and at least 200 pixels of height.
        _pictureTransport.IsVisible = IsPictureInPicture &&
            _top.IsVisible && !_drawer.IsVisible && !_messagePanel.IsVisible &&
            Bounds.Height >= 200;
    }

    /// <summary>
    /// Hides the top and bottom bars once playing has been idle past ControlsTimeout, or at once
    /// when immediately is true.
    /// </summary>
    private void ConcealControls(bool immediately = false)
    {
        if (_closing || _disposed) return;
        // Keyboard focus inside the chrome only holds the bars open while keyboard navigation is
        // active.
        var focusInside = Motion.KeyboardNavigation && (_top.IsKeyboardFocusWithin ||
            _bottom.IsKeyboardFocusWithin || _drawer.IsKeyboardFocusWithin ||
            _pictureTransport.IsKeyboardFocusWithin);
        // A drag in progress, or the pointer over a button, slider or combo box in the bars,
        // transport or volume pop-up, keeps the bars shown.
        var pointerInside = _dragging || new Control[] { _top, _bottom,
            _pictureTransport, _volumePop }.SelectMany(bar =>
            bar.GetLogicalDescendants()).OfType<Control>().Any(c =>
            c is Button or Slider or ComboBox && c.IsPointerOver);
        // Bars stay up while paused or while the drawer or a message panel is open.
        if (_mp.IsPlaying && !_drawer.IsVisible && !_messagePanel.IsVisible && !pointerInside && !focusInside)
        {
            if (immediately || DateTimeOffset.UtcNow - _lastInput > ControlsTimeout)
            {
                _top.IsVisible = false;
                _bottom.IsVisible = false;
            }
        }
        // Runs even when nothing was hidden, because transport visibility follows the top bar.
        UpdatePictureTransport();
    }

    private void HandlePicturePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only fresh, unhandled left presses count, and none during shutdown or a window move.
        if (_closing || _movingPictureInPicture || e.Handled ||
            !e.GetCurrentPoint(ControlsRoot).Properties.IsLeftButtonPressed) return;
        // A double-click on empty surface toggles fullscreen, except on the floating window's
        // resize border.
        if (e.ClickCount == 2 && IsPictureDragSurface(e.Source as Visual))
        {
            if (_pictureWindow == null ||
                PictureResizeEdge(e.GetPosition(ControlsRoot), ControlsRoot.Bounds.Size) == null)
            {
                e.Handled = true;
                ToggleFullscreen();
                return;
            }
        }
        // Moving and resizing only apply to the floating window.
        if (_pictureWindow is not { } window) return;
        var resizeEdge = PictureResizeEdge(e.GetPosition(ControlsRoot), ControlsRoot.Bounds.Size);
        // A press on the resize border counts even over a control, so the border stays resizable
        // everywhere.
        if (!IsPictureDragSurface(e.Source as Visual, resizeEdge.HasValue)) return;
        e.Handled = true;
        Focus();
        if (resizeEdge is { } edge) window.BeginResizeDrag(edge, e);
        else
        {
            // The move is deferred so a plain click on the surface does not start a window drag.
            _pictureDragPress = e;
            _pictureDragOrigin = e.GetPosition(ControlsRoot);
        }
    }

    private void ContinuePictureDrag(object? sender, PointerEventArgs e)
    {
        if (_pictureDragPress is not { } press)
        {
            return;
        }
        // A released button or a vanished window cancels the pending move.
        if (_pictureWindow is not { } window ||
            !e.GetCurrentPoint(ControlsRoot).Properties.IsLeftButtonPressed)
        {
            _pictureDragPress = null;
            return;
        }

        var delta = e.GetPosition(ControlsRoot) - _pictureDragOrigin;
        // A delta of (3, 2) keeps waiting, while (5, 0) starts the system move drag using the
        // original press.
        if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4) return;
        _pictureDragPress = null;
        window.BeginMoveDrag(press);
    }
}
