/*
 * Builds and drives the live channel picker (the dock) and the single floating drawer that shows
 * the tracks, episodes or settings panel. The dock is a channel list in a glass card on the left
 * edge. A left click, Enter or Space zaps to the selected channel and closes the dock. A press
 * outside it, Back/Left/Right, or a once-a-second idle check also close it. The drawer panels
 * share one border: TogglePanel chooses what to show, OpenPanel swaps in content and restores that
 * panel's saved drag offset, LayoutPanel sizes it to the player, and FitPanel and DragPanel keep
 * the offset inside the controls area through ClampPanelOffset.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class PlayerView : UserControl
{
    /// <summary>
    /// Assigns _dockList, _dock and _dockTimer, which DockKey and the idle check read later; the
    /// timer is only created here, not started.
    /// </summary>
    private void BuildDock(Grid overlay, LiveControls live)
    {
        var list = new ListBox { Name = "PlayerChannelDock", Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        list.Classes.Add("live-channels");
        AutomationProperties.SetName(list, L.T("Sender", "Channels"));
        // Each row: the channel logo, its name, the current programme with its progress, and a
        // dot on the channel that is playing now.
        list.ItemTemplate = new FuncDataTemplate<CatalogItem>((channel, _) =>
        {
            // The template may be asked for a null item; it returns null then, and null! only
            // silences the nullable warning.
            if (channel is null) return null!;
            // Only the current programme is shown; when it is null the second line falls back to
            // the unavailable text and no progress bar is added.
            var programme = live.Programme(channel).Now;
            var name = Ui.Text(channel.DisplayName, 14, Ui.TextPrimary, FontWeight.SemiBold);
            name.MaxLines = 1; name.TextTrimming = TextTrimming.CharacterEllipsis;
            var nowNext = Ui.Text(programme?.Title ?? L.T("Programm nicht verfügbar", "Schedule unavailable"), 12, Ui.TextSecondary);
            nowNext.MaxLines = 1; nowNext.TextTrimming = TextTrimming.CharacterEllipsis;
            var text = Ui.Stack(3, name, nowNext);
            text.VerticalAlignment = VerticalAlignment.Center;
            // The progress fraction is computed once, when the row is built, against the local
            // clock.
            if (programme is not null)
                text.Children.Add(new LiveProgress(double.NaN)
                { Fraction = LiveProgress.Of(programme, DateTimeOffset.Now), Margin = new Thickness(0, 2, 0, 0) });
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
            row.Children.Add(live.Logo(channel, 64, 40));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            // Assumes a request is loaded whenever rows are built; the dot goes on the row whose
            // Key matches the playing item.
            if (channel.Key == _request!.Item.Key)
            {
                var dot = new Ellipse { Width = 8, Height = 8, Fill = Ui.Live, VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(dot, L.T("Läuft gerade", "Now playing"));
                Grid.SetColumn(dot, 2);
                row.Children.Add(dot);
            }
            return row;
        });
        // A left click on a row switches to that channel.
        list.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // The handler is registered with handledEventsToo so it still sees releases the list
            // item has handled. The ancestor check keeps clicks on empty space or the scrollbar
            // from zapping, and the channel comes from the list's current selection.
            if (e.InitialPressMouseButton == MouseButton.Left
                && e.Source is Visual source
                && source.FindAncestorOfType<ListBoxItem>(true) is not null
                && list.SelectedItem is CatalogItem picked)
            { CloseDock(); _ = ZapAsync(picked); }
        }, RoutingStrategies.Bubble, true);

        var header = Ui.Text(L.T("Sender", "Channels"), 18, Ui.TextPrimary, FontWeight.SemiBold);
        var hint = Ui.Text(L.T("↑ ↓ auswählen · Enter umschalten · ← schließen", "↑ ↓ choose · Enter switch · ← close"), 12, Ui.TextSecondary);
        var heading = Ui.Stack(4, header, hint);
        heading.Margin = new Thickness(8, 0, 8, 10);
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        content.Children.Add(heading);
        Grid.SetRow(list, 1);
        content.Children.Add(list);
        // Kept so DockKey can read the selection without walking the visual tree.
        _dockList = list;
        // The channel picker floats over the frame like the drawer panels, but anchored to the
        // left edge instead of being draggable.
        _dock = Glass(new Border
        {
            Name = "PlayerDock", IsVisible = false, Width = 400, Padding = new Thickness(12, 16, 12, 12),
            Child = content, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(20), RenderTransform = _dockSlide
        });
        // A denser scrim than the other panels.
        _dock.Background = Ui.Gradient(false, ("#F7141418", 0), ("#FB0E0E12", 1));
        // A press outside the picker closes it.
        overlay.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Tunnel routing lets the overlay see the press before any child does. Marking it
            // handled means a click outside only closes the dock and does not also reach the
            // control underneath.
            if (IsDockOpen && e.Source is Visual source && source != _dock
                && !source.GetVisualAncestors().Contains(_dock))
            { CloseDock(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        // Spanning all three overlay rows lets the stretched dock run the full height of the
        // player.
        Grid.SetRowSpan(_dock, 3);
        overlay.Children.Add(_dock);
        // Pointer moves and wheel turns count as activity for the idle check. Wheel events are
        // also marked handled so scrolling the list does not bubble on past the dock.
        _dock.PointerMoved += (_, _) => _dockInput = DateTimeOffset.UtcNow;
        _dock.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) => { _dockInput = DateTimeOffset.UtcNow; e.Handled = true; }, RoutingStrategies.Bubble, true);
        // The tick acts only while the dock is open. It closes the dock once the pointer is off it
        // and no input has arrived for longer than DockIdle.
        _dockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _dockTimer.Tick += (_, _) =>
        { if (IsDockOpen && !_dock.IsPointerOver && DateTimeOffset.UtcNow - _dockInput > DockIdle) CloseDock(); };
    }

    /// <summary>
    /// Returns true when the key was consumed. Every key resets the idle clock, even ones that fall
    /// through with false.
    /// </summary>
    private bool DockKey(Key key)
    {
        _dockInput = DateTimeOffset.UtcNow;
        switch (key)
        {
            case Key.Enter or Key.Space:
                // Enter with nothing selected is still consumed, and the dock stays open.
                if (_dockList?.SelectedItem is CatalogItem channel)
                {
                    CloseDock();
                    _ = ZapAsync(channel);
                }
                return true;
            case Key.Back or Key.Left or Key.Right:
                CloseDock();
                return true;
            default:
                return false;
        }
    }

    private bool LiveKey(Key key)
    {
        // Returns false when zapping is impossible or the stream is not live, so these keys fall
        // through to the other handlers.
        if (!CanZap || !IsLiveStream) return false;
        switch (key)
        {
            // Up and PageUp step to the previous channel (-1), Down and PageDown to the next.
            case Key.PageUp or Key.Up:
                ZapBy(-1);
                return true;
            case Key.PageDown or Key.Down:
                ZapBy(1);
                return true;
            case Key.Left:
                OpenDock();
                return true;
            case Key.Right or Key.I:
                ShowZapBanner(_request!.Item);
                return true;
            // Back is consumed only when a previous channel exists; otherwise it falls to default
            // and returns false.
            case Key.Back when _previousChannel is not null:
                _ = ZapAsync(_previousChannel);
                return true;
            default:
                return false;
        }
    }

    // ---- Panels (Tracks · Episodes · Settings) ----
    internal static PlayerPanel NextPanel(PlayerPanel open, PlayerPanel requested)
        => open == requested ? PlayerPanel.None : requested;

    /// <summary>
    /// The offset translates the panel from its laid-out rect, and each axis is clamped so the
    /// panel stays at least inset from the area's edges. The bounds are min(0, margin−start) and
    /// max(0, size−margin−end), so zero is always allowed even for a panel that is already too big
    /// or beyond the margin. Example: panel X 100..500, width 800, inset 8 → range −92..292, so 400
    /// becomes 292.
    /// </summary>
    internal static Vector ClampPanelOffset(Vector offset, Rect panel, Size area, double inset = 8)
    {
        double ClampAxis(double value, double start, double end, double size, double margin) => Math.Clamp(value, Math.Min(0, margin - start), Math.Max(0, size - margin - end));
        return new(ClampAxis(offset.X, panel.X, panel.Right, area.Width, inset), ClampAxis(offset.Y, panel.Y, panel.Bottom, area.Height, inset));
    }

    // A translucent graded scrim, so the video stays visible behind a panel.
    private static IBrush GlassBackground() => Ui.Gradient(false, ("#E6141418", 0), ("#F00E0E12", 1));

    /// <summary>
    /// Mutates and returns the same card so it can wrap an object initializer; BuildDock overrides
    /// the background afterwards.
    /// </summary>
    private static Border Glass(Border card)
    {
        card.Background = GlassBackground();
        card.BorderBrush = Ui.Hairline;
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(16);
        card.BoxShadow = BoxShadows.Parse("0 18 48 0 #A6000000");
        return card;
    }

    // The drawer's choice rows and its episode rows.
    private static void Themed(StyledElement host, Func<Selector?, Selector> selector, IBrush? background, IBrush? border) =>
        Accent.Skin(host, selector, null, background, border);
    private static Selector ChoiceSelector(Selector? s) => s.OfType<ToggleButton>().Class("panel-choice");
    private static Selector EpisodeItemSelector(Selector? s) => s.OfType<Button>().Class("episode-item");

    /// <summary>
    /// The rise transform comes before the shift in the group. Any bounds change of the drawer
    /// re-runs FitPanel, so the offset is re-clamped as the panel grows or shrinks.
    /// </summary>
    private void InitializePanels(Grid overlay)
    {
        _drawer.RenderTransform = new TransformGroup { Children = { _panelRise, _panelShift } };
        _drawer.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) FitPanel(); };
        Themed(overlay, s => s.OfType<Button>().Class("player-control").Class("active"), Ui.GlassFill, Ui.Action);
        Themed(overlay, s => s.OfType<Button>().Class("player-control").Class("active").Class(":pointerover"),
            Brush.Parse("#40FFFFFF"), null);
        var hoverFill = Brush.Parse("#2A2A34");
        Themed(_drawer, ChoiceSelector, Brushes.Transparent, Brushes.Transparent);
        Themed(_drawer, s => ChoiceSelector(s).Class(":pointerover"), Brush.Parse("#17FFFFFF"), null);
        Themed(_drawer, s => ChoiceSelector(s).Class(":pressed"), Brush.Parse("#0DFFFFFF"), null);
        Themed(_drawer, s => ChoiceSelector(s).Class(":checked"), Ui.SurfaceRaised, Brushes.Transparent);
        Themed(_drawer, s => ChoiceSelector(s).Class(":checked").Class(":pointerover"), hoverFill, null);
        Themed(_drawer, s => ChoiceSelector(s).Class(":focus-visible"), null, Ui.Action);
        Themed(_drawer, EpisodeItemSelector, Ui.SurfaceRaised, Brushes.Transparent);
        Themed(_drawer, s => EpisodeItemSelector(s).Class(":pointerover"), hoverFill, null);
        // Without system animations the background transitions are never added, and colour changes
        // are instant.
        if (!Motion.SystemAnimations) return;
        var transitions = new Transitions { new BrushTransition { Property = ContentPresenter.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(140) } };
        foreach (var kind in new[] { "panel-choice", "episode-item" })
            _drawer.Styles.Add(new Style(s => s.Class(kind).Template().OfType<ContentPresenter>()) { Setters = { new Setter(Animatable.TransitionsProperty, transitions) } });
    }

    /// <summary>
    /// NextPanel makes a repeated request act as a toggle: with Tracks open, asking for Tracks
    /// gives None and closes the drawer, while asking for Settings switches to it.
    /// </summary>
    private void TogglePanel(PlayerPanel kind)
    {
        switch (NextPanel(_panel, kind))
        {
            case PlayerPanel.Tracks: ShowTracks(); break;
            case PlayerPanel.Episodes: ShowEpisodes(); break;
            case PlayerPanel.Settings: ShowPlaybackSettings(); break;
            default: CloseDrawer(); break;
        }
    }

    /// <summary>
    /// The saved offset is per panel kind. Clearing _panelPlaced lets the first FitPanel decide
    /// whether that offset still fits. The post at Loaded priority runs after layout, so bounds are
    /// real. Its kind check skips the fit if another panel was opened in the meantime.
    /// </summary>
    private void OpenPanel(PlayerPanel kind, Control content)
    {
        _panel = kind;
        _panelDragStart = null;
        _drawer.Child = content;
        var saved = _panelOffsets.GetValueOrDefault(kind);
        _panelShift.X = saved.X; _panelShift.Y = saved.Y;
        _panelPlaced = false;
        LayoutPanel();
        _drawer.IsVisible = true;
        UpdatePanelButtons();
        UpdateUpNextCard();
        RiseIn(_drawer, _panelRise);
        Dispatcher.UIThread.Post(() => { if (_panel == kind) FitPanel(); }, DispatcherPriority.Loaded);
    }

    private void RememberDrawerFocus()
    {
        // Only captured while the drawer is hidden, so switching between panels keeps the focus
        // from before the first open.
        if (!_drawer.IsVisible)
            _drawerReturnFocus = TopLevel.GetTopLevel(ControlsRoot)?.FocusManager?.GetFocusedElement() as Control;
    }

    private void CloseDrawer()
    {
        // A no-op when already hidden. Clearing _panelColumns stops LayoutPanel from rearranging a
        // grid that is no longer shown.
        if (!_drawer.IsVisible) return;
        _drawer.IsVisible = false;
        _panel = PlayerPanel.None;
        _panelDragStart = null;
        _panelColumns = null;
        UpdatePanelButtons();
        UpdateUpNextCard();
        Reveal();
        // Focus returns to the remembered element only if it is still visible and enabled;
        // otherwise the pause button gets it.
        if (_drawerReturnFocus is { IsEffectivelyVisible: true, IsEnabled: true } result)
            result.Focus();
        else
            _pause.Focus();
        _drawerReturnFocus = null;
    }

    private void UpdatePanelButtons()
    {
        foreach (var (button, kind) in new[] { (_tracksButton, PlayerPanel.Tracks),
                                               (_episodesButton, PlayerPanel.Episodes),
                                               (_settingsButton, PlayerPanel.Settings) })
            button.Classes.Set("active", _panel == kind);
    }

    /// <summary>
    /// Example: width 800 with Tracks open and no cinematic mode gives side 12 and preferred 540,
    /// so width min(540, 776) = 540. At width 300 it becomes min(360, 276) = 276, and it never
    /// drops below 160. Outside the docked episodes case, MaxHeight leaves room for the bottom
    /// controls plus 24.
    /// </summary>
    private void LayoutPanel()
    {
        if (_panel == PlayerPanel.None) return;
        var width = Bounds.Width;
        var controls = _bottom.Bounds.Height;
        // When the player is tall enough, the episodes panel docks to the middle row and fills it.
        var dock = _panel == PlayerPanel.Episodes && Bounds.Height >= 500;
        Grid.SetRow(_drawer, dock ? 1 : 0);
        Grid.SetRowSpan(_drawer, dock ? 1 : 3);
        var side = _cinematic ? 28d : 12;
        _drawer.Margin = dock ? new Thickness(24, 24, side, 24) : new Thickness(side, 12, side, controls + 12);
        _drawer.Padding = width >= 570 ? new Thickness(20, 12, 20, 18) : new Thickness(14, 10, 14, 14);
        _drawer.VerticalAlignment = _panel == PlayerPanel.Episodes ? VerticalAlignment.Stretch : VerticalAlignment.Bottom;
        var preferred = _panel switch { PlayerPanel.Tracks => width >= 570 ? 540 : 360, PlayerPanel.Settings => 660, _ => 500 };
        _drawer.Width = Math.Max(160, Math.Min(preferred, width - 2 * side));
        _drawer.MaxHeight = dock ? double.PositiveInfinity : Math.Max(80, Bounds.Height - controls - 24);
        // From 570 wide, each child gets its own star column in one row; narrower, they stack in
        // Auto rows. With three children that is "*,*,*" / "Auto" versus "*" / "Auto,Auto,Auto".
        var columns = _panelColumns;
        if (columns is null) return;
        var separate = width >= 570;
        var count = columns.Children.Count;
        columns.ColumnDefinitions = new ColumnDefinitions(separate ? string.Join(",", Enumerable.Repeat("*", count)) : "*");
        columns.RowDefinitions = new RowDefinitions(separate ? "Auto" : string.Join(",", Enumerable.Repeat("Auto", count)));
        for (var i = 0; i < count; i++)
        {
            Grid.SetColumn(columns.Children[i], separate ? i : 0);
            Grid.SetRow(columns.Children[i], separate ? 0 : i);
        }
    }

    private void FitPanel()
    {
        // Skips until both the drawer and the controls root have been measured, since clamping
        // against zero sizes would pin the panel.
        if (_panel == PlayerPanel.None || _drawer.Bounds.Width <= 0 || ControlsRoot.Bounds.Width <= 0) return;
        var raised = new Vector(_panelShift.X, _panelShift.Y);
        var fitted = ClampPanelOffset(raised, _drawer.Bounds, ControlsRoot.Bounds.Size);
        // On the first fit after opening, a saved offset that no longer fits is dropped back to
        // the default position instead of being clamped. Later fits just clamp it.
        if (!_panelPlaced && fitted != raised) fitted = default;
        _panelPlaced = true;
        SetPanelOffset(fitted);
    }

    private void SetPanelOffset(Vector offset)
    {
        _panelShift.X = offset.X; _panelShift.Y = offset.Y;
        // Remembered per kind, so reopening a panel restores where it was dragged.
        if (_panel != PlayerPanel.None) _panelOffsets[_panel] = offset;
    }

    private void BeginPanelDrag(Point point)
    {
        _panelDragStart = point;
        // DragPanel adds the pointer's delta since this press to this origin, so movement is
        // relative to the press, not cumulative per event.
        _panelDragOrigin = new Vector(_panelShift.X, _panelShift.Y);
        Reveal();
    }

    private void DragPanel(Point point)
    {
        // Moves are ignored when no drag has begun or no panel is open; OpenPanel and CloseDrawer
        // both clear the drag start.
        if (_panelDragStart is not { } start || _panel == PlayerPanel.None) return;
        SetPanelOffset(ClampPanelOffset(_panelDragOrigin + (point - start), _drawer.Bounds, ControlsRoot.Bounds.Size));
        Reveal();
    }
}

/// <summary>The panel open in the player's drawer.</summary>
internal enum PlayerPanel { None, Tracks, Settings, Episodes }
