/*
 * Builds the contents of the player's drawer: the audio and subtitle track picker, the episode
 * browser and the playback settings panel. Each Show method returns early while closing or
 * disposed, clears the shared _choices list, and builds sections of Choice toggle buttons whose
 * checked state comes from a delegate. It wraps them with a draggable PanelHeader in PanelFrame,
 * then hands the frame to OpenPanel and FocusPanel. A click on a choice runs its action, and
 * RefreshChoices then repaints every registered button from its delegate, so each panel must clear
 * _choices before registering its own. A subtitle size change restarts the stream, and
 * _changingSubtitle disables the choices until it finishes.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;
using LibVLCSharp.Shared;
using SkiaSharp;
using System.Globalization;

namespace BriroRa.Desktop;

public sealed partial class PlayerView : UserControl
{
    /// <summary>
    /// The whole header is the drag handle. It holds a centered grabber bar, a one-line title
    /// trimmed with an ellipsis, and a close button that calls CloseDrawer.
    /// </summary>
    Control PanelHeader(string title, string closeLabel)
    {
        var grabber = new Border
        {
            Width = 36,
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = Brush.Parse("#47FFFFFF"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        var close = Ui.IconButton("close", closeLabel, CloseDrawer);
        close.Classes.Add("player-control");
        // Cursor is inherited in Avalonia, so without this the close button would show the
        // header's SizeAll cursor.
        close.Cursor = Cursor.Default;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        var heading = Ui.Text(title, 17, Ui.TextPrimary, FontWeight.SemiBold);
        heading.MaxLines = 1;
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(heading);
        Grid.SetColumn(close, 1);
        row.Children.Add(close);
            var header = new Border
            {
                Name = "PlayerPanelHeader",
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Child = Ui.Stack(0, grabber, row)
            };
            AutomationProperties.SetHelpText(header, L.T("Zum Verschieben ziehen", "Drag to move"));
            header.PointerPressed += (_, e) =>
            {
                // Only the left button starts a drag; other buttons leave the event unhandled.
                if (!e.GetCurrentPoint(header).Properties.IsLeftButtonPressed) return;
                BeginPanelDrag(e.GetPosition(ControlsRoot));
                // Capture keeps the move and release events coming to the header after the pointer
                // leaves its bounds.
                e.Pointer.Capture(header);
                e.Handled = true;
            };
            header.PointerMoved += (_, e) =>
            {
                // Moves and releases are ignored unless _panelDragStart holds a value, so a stray
                // release does not release someone else's capture.
                if (_panelDragStart is null) return;
                DragPanel(e.GetPosition(ControlsRoot));
                e.Handled = true;
            };
            header.PointerReleased += (_, e) =>
            {
                if (_panelDragStart is null) return;
                _panelDragStart = null;
                e.Pointer.Capture(null);
                e.Handled = true;
            };
            // Losing capture without a release still ends the drag, so a later move over the
            // header cannot resume it.
            header.PointerCaptureLost += (_, _) => _panelDragStart = null;
            return header;
    }

    /// <summary>
    /// The header sits in an Auto row, the optional lead control in a second Auto row, and the body
    /// in the star row that takes the remaining height; with a lead the rows are "Auto,Auto,*" and
    /// the body moves to row 2.
    /// </summary>
    static Grid PanelFrame(Control header, Control body, Control? lead = null)
    {
        var frame = new Grid
        {
            RowDefinitions = new RowDefinitions(lead is null ? "Auto,*" : "Auto,Auto,*"),
            RowSpacing = 14
        };
        frame.Children.Add(header);
        if (lead is not null) { Grid.SetRow(lead, 1); frame.Children.Add(lead); }
        Grid.SetRow(body, lead is null ? 1 : 2);
        frame.Children.Add(body);
        return frame;
    }

    static StackPanel Section(string title, Control body)
    {
        var heading = Ui.Text(title, 12, Ui.TextSecondary, FontWeight.SemiBold);
        heading.Margin = new Thickness(4, 0, 0, 0);
        return Ui.Stack(8, heading, body);
    }

    /// <summary>
    /// The selected delegate owns the checked state, not the user's toggling. The click handler
    /// runs the action, and RefreshChoices then resets IsChecked on every registered button,
    /// including the one the ToggleButton just flipped itself. The button is painted once here so
    /// it starts correct.
    /// </summary>
    ToggleButton Choice(string name, string text, Func<bool> selected, Action action)
    {
        var label = Ui.Text(text, 13);
        label.MaxLines = 2;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        var mark = Ui.Icon("check", Ui.Action, 14);
        Grid.SetColumn(mark, 1);
        row.Children.Add(label); row.Children.Add(mark);
        var button = new ToggleButton
        {
            Name = name,
            Content = row,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8),
            MinHeight = 38,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Classes.Add("panel-choice");
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => { action(); RefreshChoices(); };
        _choices.Add((button, selected));
        PaintChoice(button, selected()); return button;
    }

    void RefreshChoices()
    {
        // Every choice is disabled while a subtitle size switch is running and once the view is
        // closing or disposed.
        foreach (var c in _choices) { PaintChoice(c.Button, c.Selected()); c.Button.IsEnabled = !_changingSubtitle && !_closing && !_disposed; }
    }

    /// <summary>
    /// Expects the layout built by Choice, a Grid with the label at index 0 and the check icon at
    /// index 1; any other content only gets IsChecked. The check is hidden by opacity, so its
    /// column keeps its width and labels do not shift.
    /// </summary>
    static void PaintChoice(ToggleButton button, bool active)
    {
        button.IsChecked = active;
        if (button.Content is not Grid row || row.Children[0] is not TextBlock label) return;
        label.Foreground = active ? Ui.TextPrimary : Ui.TextSecondary;
        label.FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal;
        row.Children[1].Opacity = active ? 1 : 0;
    }

    void FocusPanel(Control content, Control? fallback = null)
    {
        // With no selected choice, FirstOrDefault yields a default tuple whose Button is null, so
        // the fallback is used. Focus is posted at Input priority and only applied if the drawer
        // still shows this content, so a panel closed or replaced in the meantime does not take
        // focus.
        var target = _choices.FirstOrDefault(c => c.Selected()).Button ?? fallback;
        Dispatcher.UIThread.Post(() => { if (_drawer.IsVisible && ReferenceEquals(_drawer.Child, content)) target?.Focus(); },
            DispatcherPriority.Input);
    }

    static void RiseIn(Control control, TranslateTransform rise)
    {
        // Transitions are removed first so the start values below apply instantly instead of
        // animating.
        control.Transitions = null;
        rise.Transitions = null;
        if (!Motion.Enabled)
        {
            control.Opacity = 1;
            rise.Y = 0;
            return;
        }
        control.Opacity = 0;
        rise.Y = 14;
        var duration = TimeSpan.FromMilliseconds(220);
        var easing = new SplineEasing(0.23, 1, 0.32, 1);
        control.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = duration, Easing = easing }
        };
        rise.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = TranslateTransform.YProperty,
                Duration = duration,
                Easing = easing
            }
        };
        // The final values are posted at Render priority so the start values (opacity 0, Y 14) are
        // applied first; the change then animates over 220 ms.
        Dispatcher.UIThread.Post(() => { control.Opacity = 1; rise.Y = 0; }, DispatcherPriority.Render);
    }

    void ShowTracks()
    {
        if (_closing || _disposed) return;
        RememberDrawerFocus(); Reveal(); _choices.Clear();
        // Audio entries with id -1 are dropped. Subtitles keep id -1 as "Off", and one is inserted
        // at the top if the player lists none: subtitle ids 3 and 4 give Off, 3, 4.
        var audio = _mp!.AudioTrackDescription.Where(t => t.Id != -1)
            .Select(t => new TrackChoice(t.Id, TrackLabel(t.Name))).ToArray();
        var subs = _mp.SpuDescription.Select(t => new TrackChoice(t.Id, t.Id == -1 ? L.T("Aus", "Off") : TrackLabel(t.Name))).ToList();
        if (subs.All(t => t.Id != -1)) subs.Insert(0, new TrackChoice(-1, L.T("Aus", "Off")));
        var audioGroup = new StackPanel { Name = "PlayerAudioTracks", Spacing = 3 };
        // Each choice compares the player's current AudioTrack or Spu with its id whenever it is
        // painted, so the selection follows the player, not the click.
        foreach (var track in audio) audioGroup.Children.Add(Choice("AudioTrack" + track.Id,
            track.Label, () => _mp.AudioTrack == track.Id, () => ChooseAudioTrack(track.Id)));
        // An empty audio list shows a hint instead of an empty section.
        if (audio.Length == 0)
            audioGroup.Children.Add(new Border { Padding = new Thickness(4, 6), Child = Ui.Text(
                L.T("Noch keine Audiospuren erkannt.", "No audio tracks detected yet."), 13, Ui.TextSecondary)});
        var subGroup = new StackPanel { Name = "PlayerSubtitleTracks", Spacing = 3 };
        foreach (var track in subs) subGroup.Children.Add(Choice(track.Id == -1 ? "SubtitleTrackOff" : "SubtitleTrack" + track.Id,
            track.Label, () => _mp.Spu == track.Id, () => ChooseSubtitleTrack(track.Id)));
        _panelColumns = new Grid { ColumnSpacing = 20, RowSpacing = 18 };
        _panelColumns.Children.Add(Section(L.T("Sprache", "Language"), audioGroup));
        _panelColumns.Children.Add(Section(L.T("Untertitel", "Subtitles"), subGroup));
        var content = PanelFrame(PanelHeader(L.T("Ton & Untertitel", "Audio & subtitles"),
            L.T("Auswahl schließen", "Close selection")), Ui.Scroll(_panelColumns));
        OpenPanel(PlayerPanel.Tracks, content); FocusPanel(content);
    }

    void ShowEpisodes()
    {
        // Without episodes nothing opens. Seasons keep their first-appearance order in _episodes.
        // The requested episode's season is selected if it is listed, otherwise the first.
        if (_episodes.Count == 0 || _closing || _disposed) return;
        RememberDrawerFocus(); Reveal();
        _choices.Clear();
        // No columns grid exists for this panel, so the field is cleared.
        _panelColumns = null;
        var seasons = _episodes.Select(e => e.Season).Distinct().ToArray();
        var selected = _request.Episode?.Season is { } wanted && seasons.Contains(wanted) ? wanted : seasons[0];
        var list = new StackPanel { Name = "PlayerEpisodeList", Spacing = 4 };
        var scroll = Ui.Scroll(list);
        Control? current = null;
        Control seasonControl;
        // Up to eight seasons are shown as chips; with more, for example ten, a ComboBox is used,
        // starting at the selected season's index.
        if (seasons.Length <= 8)
        {
            var pills = new WrapPanel { Name = "PlayerSeasons" };
            foreach (var season in seasons)
            {
                var pill = new ToggleButton
                {
                    Name = "Season" + season,
                    Content = L.T("Staffel ", "Season ") + season,
                    IsChecked = season == selected,
                    Margin = new Thickness(0, 0, 6, 6)
                };
                pill.Classes.Add("chip");
                pill.Click += (_, _) =>
                {
                    // The chips behave as a radio group: only the clicked chip ends up checked,
                    // even if the click had toggled it off.
                    foreach (var other in pills.Children.OfType<ToggleButton>()) other.IsChecked = ReferenceEquals(other, pill);
                    Populate(season);
                };
                pills.Children.Add(pill);
            }
            seasonControl = pills;
        }
        else
        {
            var box = new ComboBox
            {
                Name = "PlayerSeasons",
                ItemsSource = seasons.Select(s => new Category(s.ToString(),
                    L.T("Staffel ", "Season ") + s)).ToArray(),
                SelectedIndex = Array.IndexOf(seasons, selected),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            box.SelectionChanged += (_, _) =>
            {
                // SelectedIndex can be -1 when nothing is selected, and then the list is left as
                // it is.
                if (box.SelectedIndex >= 0) Populate(seasons[box.SelectedIndex]);
            };
            seasonControl = box;
        }

        // Populate rebuilds the card list for one season and records the card of the playing
        // episode as current when that season contains it.
        void Populate(int season)
        {
            list.Children.Clear();
            foreach (var episode in _episodes.Where(e => e.Season == season))
            {
                var button = EpisodeCard(episode);
                // The playing episode becomes the scroll and focus target.
                if (episode.Id == _request.Episode?.Id) current = button;
                list.Children.Add(button);
            }
        }

        Populate(selected);
        var content = PanelFrame(PanelHeader(L.T("Episoden", "Episodes"),
            L.T("Auswahl schließen", "Close selection")), scroll, seasonControl);
        // Focus falls back from the playing episode's card to the checked season chip, then to the
        // season control itself (the ComboBox case).
        OpenPanel(PlayerPanel.Episodes, content); var focus = current ?? (seasonControl as Panel)?.Children
            .OfType<ToggleButton>().FirstOrDefault(p => p.IsChecked == true) ?? seasonControl;
        // Posted at Loaded priority so layout has run before TranslatePoint, Viewport and Bounds
        // are read.
        Dispatcher.UIThread.Post(OnLoaded, DispatcherPriority.Loaded);

        void OnLoaded()
        {
            if (current is not null)
            {
                var target = current.TranslatePoint(default, list)?.Y ?? 0;
                // Centers the current card and clamps at zero: a card at Y 500, 60 high, in a 300
                // high viewport gives 500 - (300 - 60) / 2 = 380.
                scroll.Offset = new Vector(scroll.Offset.X, Math.Max(0, target - (scroll.Viewport.Height - current.Bounds.Height) / 2));
            }
            // _choices is empty for this panel, so focus always goes to the fallback.
            FocusPanel(content, focus);
        }
    }

    void ShowPlaybackSettings()
    {
        if (_closing || _disposed) return;
        RememberDrawerFocus(); Reveal(); _choices.Clear();
        StackPanel Group(string name, IEnumerable<ToggleButton> choices)
        {
            var group = new StackPanel { Name = name, Spacing = 3 };
            group.Children.AddRange(choices);
            return group;
        }
        // Names come from rate times 100, as in Speed75 or Speed125. A rate of 1 is labelled
        // Normal; the others are formatted with L.Culture. Comparing floats with == works here
        // because _playbackRate is only set from these same literals.
        var speeds = Group("PlayerSpeeds", new[] { .5f, .75f, 1f, 1.25f, 1.5f, 2f }.Select(rate => Choice("Speed" + (int)(rate * 100),
            rate == 1 ? L.T("Normal", "Normal") : rate.ToString("0.##", L.Culture) + " ×", () => _playbackRate == rate,
            () => { _playbackRate = rate; _mp.SetRate(rate); })));
        // Names drop the colon, so "16:9" becomes Format169. Selecting a format stores its key and
        // applies it through UpdateVideoFormat.
        var formats = Group("PlayerFormats", new[] { ("original", L.T("Original", "Original")), ("fill", L.T("Bild füllen", "Fill the screen")),
            ("16:9", "16:9"), ("4:3", "4:3") }.Select(format => Choice("Format" + format.Item1.Replace(":", ""), format.Item2,
            () => _videoFormat == format.Item1, () => { _videoFormat = format.Item1; UpdateVideoFormat(); })));
        var sizes = Group("PlayerSubtitleSizes", new[] { 75, 100, 125, 150 }.Select(scale => Choice("SubtitleSize" + scale,
            scale + " %", () => _subtitleScale == scale, () => _ = ChangeSubtitleScaleAsync(scale))));
        _panelColumns = new Grid { ColumnSpacing = 20, RowSpacing = 18 };
        _panelColumns.Children.Add(Section(L.T("Geschwindigkeit", "Speed"), speeds));
        _panelColumns.Children.Add(Section(L.T("Bildformat", "Picture format"), formats));
        _panelColumns.Children.Add(Section(L.T("Untertitelgröße", "Subtitle size"), sizes));
        var content = PanelFrame(PanelHeader(L.T("Wiedergabeeinstellungen", "Playback settings"),
            L.T("Einstellungen schließen", "Close settings")), Ui.Scroll(_panelColumns));
        OpenPanel(PlayerPanel.Settings, content); FocusPanel(content);
    }

    /// <summary>Subtitle size belongs to the engine, so the stream restarts where it is on an engine of that size.</summary>
    async Task ChangeSubtitleScaleAsync(int scale)
    {
        // A repeated size, or a click while a switch is still running, is ignored.
        if (scale == _subtitleScale || _changingSubtitle) return;
        _changingSubtitle = true;
        _subtitleScale = scale;
        // The new size is stored and painted as selected before the switch, and every choice is
        // disabled until it ends.
        RefreshChoices();
        // The request is rebuilt at the current timeline position so playback resumes where it
        // was. The finally block clears the flag and re-enables the choices even if the switch
        // throws.
        try { await SwitchAsync(RequestAt(TimelinePosition)); }
        finally { _changingSubtitle = false; RefreshChoices(); }
    }

}

/// <summary>One audio or subtitle track as the drawer lists it: the player's id and its label.</summary>
internal sealed record TrackChoice(int Id, string Label);
