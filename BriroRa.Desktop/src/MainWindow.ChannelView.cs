/*
 * Builds the live-channel view: a schedule panel that switches between now-and-next and earlier
 * programmes, and a hero stage that shows the current programme over ambient artwork. Both panels
 * push their state into helper objects (GuideTabs, LiveNowPanel), and each helper's timer is tied
 * to its control's attach and detach events. The other members support them. They read the shared
 * _guide map, which is keyed by a channel's EpgId, or by its Id when EpgId is empty. They look up
 * programme backdrops through a bounded _liveBackdrops cache, and they work out the
 * half-hour-aligned guide window and how far it may shift.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using BriroRa.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    Control LiveSchedule(CatalogItem channel, IReadOnlyList<EpgEntry> entries,
        bool largeText, Func<PlaybackRequest, Task> start, Action refresh)
    {
        // Picker days are the distinct local dates of programmes that have already ended, newest
        // first. For example, entries ending yesterday 23:00 and today 08:00 give [today,
        // yesterday].
        var days = entries.Where(e => e.End <= DateTimeOffset.Now).Select(e => e.Start.ToLocalTime().Date)
            .Distinct().OrderDescending().ToArray();
        var schedule = new GuideTabs { owner = this, channel = channel, entries = entries, largeText = largeText, start = start };
        // The first item is the "all" category, followed by one item per day keyed as yyyy-MM-dd.
        // The picker starts hidden, with "all" selected.
        schedule.picker = new ComboBox
        {
            ItemsSource = new[] { new Category("all", L.T("Alle Tage", "All days"), false) }
                .Concat(days.Select(d => new Category(d.ToString("yyyy-MM-dd"), DayLabel(d), false))).ToArray(),
            Width = 190,
            SelectedIndex = 0,
            IsVisible = false,
            MinHeight = 42
        };
        AutomationProperties.SetName(schedule.picker, L.T("Vergangenen Programmtag auswählen", "Select a previous schedule date"));
        schedule.previous = new ToggleButton { Name = "EpgPrevious", Content = L.T("Vorherige Sendungen", "Previous programmes") };
        schedule.currentTab = new ToggleButton { Name = "EpgCurrent", Content = L.T("Jetzt & gleich", "Now & next"), IsChecked = true };
        AutomationProperties.SetName(schedule.previous, L.T("Vorherige Sendungen", "Previous programmes"));
        AutomationProperties.SetName(schedule.currentTab, L.T("Jetzt & gleich", "Now & next"));
        schedule.older = Ui.Button(L.T("Weiter zurück", "Show earlier"), "back", "glass");
        schedule.older.HorizontalAlignment = HorizontalAlignment.Center;
        schedule.older.Margin = new Thickness(0, 18, 0, 4);
        schedule.rows = Ui.Stack(0);
        schedule.scroller = Ui.Scroll(schedule.rows);
        // A wider time column keeps start times on one line when large text is on.
        schedule.timeColumn = largeText ? 84 : 72;
        schedule.previous.Click += schedule.OnPreviousClick;
        schedule.currentTab.Click += schedule.OnUpcomingClick;
        schedule.older.Click += schedule.OnOlderClick;
        schedule.picker.SelectionChanged += schedule.OnDayChanged;
        // The first render runs only after every part and handler of schedule has been assigned
        // above.
        schedule.Render();

        var title = Ui.Text(L.T("Programm", "Schedule"), 20, Ui.TextPrimary, FontWeight.Bold);
        var scope = Ui.Text(channel.DisplayName, 15, Ui.TextSecondary,
            FontWeight.Medium);
        scope.MaxLines = 1;
        scope.TextTrimming = TextTrimming.CharacterEllipsis;
        scope.Margin = new Thickness(0, 2, 0, 0);
        // The title keeps its natural width, and the channel name takes the remaining space,
        // trimming with an ellipsis. The refresh button stays pinned in the last column.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        header.Children.Add(title);
        Grid.SetColumn(scope, 1);
        header.Children.Add(scope);
        var refreshButton = Ui.IconButton("refresh", L.T("Programm aktualisieren", "Refresh schedule"), refresh);
        Grid.SetColumn(refreshButton, 2);
        header.Children.Add(refreshButton);

        var tabs = new WrapPanel { Orientation = Orientation.Horizontal };
        // The segmented toggle pair and the picker share a wrap panel, so the picker drops to a
        // new line on narrow widths.
        foreach (var item in new Control[] { LiveKit.Segments(schedule.currentTab, schedule.previous), schedule.picker })
        {
            item.Margin = new Thickness(0, 0, 10, 6);
            item.VerticalAlignment = VerticalAlignment.Center;
            tabs.Children.Add(item);
        }

        var weeklySchedule = new Grid { Name = "LiveSchedule", RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 12 };
        weeklySchedule.Children.Add(header);
        Grid.SetRow(tabs, 1);
        weeklySchedule.Children.Add(tabs);
        Grid.SetRow(schedule.scroller, 2);
        weeklySchedule.Children.Add(schedule.scroller);
        // The tick and the visual-tree attach and detach events all go to schedule, so this
        // one-minute timer follows the grid's lifetime on screen.
        schedule.timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        schedule.timer.Tick += schedule.OnTick;
        weeklySchedule.AttachedToVisualTree += schedule.OnAttached;
        weeklySchedule.DetachedFromVisualTree += schedule.OnDetached;
        return weeklySchedule;
    }

    /// <summary>
    /// If the channel has no guide data, the result is an empty array. Otherwise it is a new array
    /// sorted by Start, which leaves the stored list untouched.
    /// </summary>
    EpgEntry[] GuideEntries(CatalogItem channel) => _guide.TryGetValue(channel.EpgId.Length > 0 ? channel.EpgId : channel.Id, out var entries)
        ? [.. entries.OrderBy(e => e.Start)] : [];

    Control LiveStage(CatalogItem channel, Func<Task> watch)
    {
        var stage = new Grid { Name = "LiveStage", MinHeight = 232 };
        var atmosphere = new Ambience();
        var panel = new LiveNowPanel { owner = this, channel = channel, ambience = atmosphere };
        // The surface colour seeds the art scrim, so the artwork fades into the card background.
        var canvas = ((ISolidColorBrush)Ui.Surface).Color;
        // The canvas tint yields a transparent layer, meaning no glow. Any other tint gives a
        // radial glow centred 13% across and halfway down, fading from alpha 140 to 0.
        var backdropLayer = atmosphere.Layer(tint => tint == AmbientColor.Canvas ? Brushes.Transparent
            : new RadialGradientBrush
            {
                Center = new RelativePoint(0.13, 0.5, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.13, 0.5, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(1.1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Glow(tint, 140), 0),
                    new GradientStop(Glow(tint, 0), 1)
                }
            });
        // The backdrop starts with an empty source.
        panel.backdrop = new HeroBackdrop("", atmosphere);
        // Artwork fills the right 60% of the stage. It starts fully transparent and never takes
        // clicks, so it cannot block the buttons.
        panel.art = new Grid { ColumnDefinitions = new ColumnDefinitions("40*,60*"),
            IsHitTestVisible = false, Opacity = 0 };
        var artScrim = new Border();
        // Canvas alpha runs 255, 205, 90, 0 at stops 0, .3, .65 and 1, which covers the art's near
        // edge and leaves its far edge clear.
        artScrim.Background = Ambience.Gradient(canvas, true,
            (byte.MaxValue, 0), (byte.MaxValue - 50, .3), (byte.MaxValue - 165, .65), (0, 1));
        var artLayers = new Panel { Children = { panel.backdrop, artScrim } };
        bool newDesign = NavigationPreferences.NewDesign;
        // The new design drops the scrim and masks the art with rising alpha (0, 60, 170, 255)
        // instead. The art fades out at the same edge, but no canvas colour is painted over it.
        if (newDesign)
        {
            artLayers.Children.Remove(artScrim);
            artLayers.OpacityMask = Ui.Gradient(true, (Color.FromArgb(0, 0, 0, 0), 0),
                (Color.FromArgb(60, 0, 0, 0), .3),
                (Color.FromArgb(170, 0, 0, 0), .65),
                (Color.FromArgb(255, 0, 0, 0), 1));
        }
        Grid.SetColumn(artLayers, 1);
        panel.art.Children.Add(artLayers);
        if (Motion.Enabled) panel.art.Transitions = new Transitions { new DoubleTransition
            { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(500) } };
        // The art is added before the glow layer, so the glow draws on top of it.
        var visual = new Grid();
        visual.Children.Add(panel.art);
        visual.Children.Add(backdropLayer);

        // The classic design uses a flat surface card. The new one uses a translucent white
        // gradient with an accent rim and a drop shadow. Both clip the art to the rounded corners.
        Control heroSurface = !newDesign
            ? new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = Ui.Surface,
                ClipToBounds = true,
                Child = visual
            }
            : new Border
            {
                CornerRadius = new CornerRadius(18),
                Background = Ui.Gradient(false, ("#1AFFFFFF", 0), ("#08FFFFFF", 1)),
                BorderThickness = new Thickness(1),
                BorderBrush = Accent.Rim(1),
                BoxShadow = BoxShadows.Parse("0 16 40 0 #59000000"),
                ClipToBounds = true,
                Child = visual
            };
        stage.Children.Add(heroSurface);

        // Upper-casing uses the app's culture rather than the current thread's culture.
        var channelName = Ui.Text(channel.DisplayName.ToUpper(L.Culture), 12, Ui.TextSecondary, FontWeight.SemiBold);
        channelName.LetterSpacing = 0.6;
        channelName.MaxLines = 1;
        channelName.TextTrimming = TextTrimming.CharacterEllipsis;
        channelName.TextWrapping = TextWrapping.NoWrap;
        panel.title = Ui.Text("", 28, Ui.TextPrimary, FontWeight.Bold);
        panel.title.MaxLines = 2;
        panel.title.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.title.LineHeight = 34;
        panel.start = Ui.Text("", 13, Ui.TextPrimary, FontWeight.SemiBold);
        panel.end = Ui.Text("", 13, Ui.TextSecondary, FontWeight.SemiBold);
        panel.progress = new LiveProgress(220)
        {
            Height = 4,
            CornerRadius = new CornerRadius(2)
        };
        panel.remaining = Ui.Text("", 13, Ui.TextSecondary, null);
        var separator = Ui.Text("·", 13, Ui.TextTertiary, null);
        panel.timing = Ui.Row(10, panel.start, panel.progress, panel.end, separator, panel.remaining);
        panel.note = Ui.Text(L.T("Für diesen Sender liegen gerade keine Programmdaten vor.",
            "No schedule is available for this channel right now."), 13,
            Ui.TextSecondary, null);
        var nextLabel = Ui.Text(L.T("DANACH", "UP NEXT"), 11, Ui.TextTertiary,
            FontWeight.Bold);
        nextLabel.LetterSpacing = 0.8;
        panel.nextTime = Ui.Text("", 13, Ui.TextSecondary, FontWeight.SemiBold);
        panel.nextTitle = Ui.Text("", 13, Ui.TextSecondary, null);
        panel.nextTitle.MaxLines = 1;
        panel.nextTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.nextTitle.TextWrapping = TextWrapping.NoWrap;
        panel.next = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 8
        };
        panel.next.Children.Add(nextLabel);
        Grid.SetColumn(panel.nextTime, 1);
        panel.next.Children.Add(panel.nextTime);
        Grid.SetColumn(panel.nextTitle, 2);
        panel.next.Children.Add(panel.nextTitle);

        var watchButton = ActionButton(L.T("Ansehen", "Watch"), "play", "primary", watch);
        watchButton.Name = "LiveStageWatch";
        watchButton.Classes.Add("hero");
        var saveButton = FavoriteButton(channel);
        saveButton.Name = "LiveStageFavorite";
        saveButton.Classes.Add("glass");
        saveButton.Classes.Add("hero");
        var actions = Ui.Row(10, watchButton, saveButton);
        actions.Margin = new Thickness(0, 12, 0, 0);

        var liveBadge = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10 };
        liveBadge.Children.Add(LiveKit.Badge("LIVE"));
        Grid.SetColumn(channelName, 1);
        liveBadge.Children.Add(channelName);
        // Timing, note and next are all stacked here; LiveNowPanel holds references to them, so it
        // can update them later.
        var copy = Ui.Stack(0, liveBadge, panel.title, panel.timing, panel.note, panel.next, actions);
        copy.VerticalAlignment = VerticalAlignment.Center;
        panel.title.Margin = new Thickness(0, 10, 0, 12);
        panel.next.Margin = new Thickness(0, 10, 0, 0);
        var meta = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 28,
            Margin = new Thickness(28, 24)
        };
        // Canvas is the tint that the glow layer renders as transparent. The stage therefore
        // starts without a glow until a logo colour arrives.
        panel.logoTint = AmbientColor.Canvas;
        meta.Children.Add(ChannelLogo(channel, 128, 72,
            // The logo colour can arrive later; it tints the ambience while no artwork shows.
            12, panel.SetTint));
        Grid.SetColumn(copy, 1);
        meta.Children.Add(copy);
        stage.Children.Add(meta);
        // The 30-second refresh runs only while the stage is attached; attaching fills it at once.
        panel.timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        panel.timer.Tick += panel.OnTimerTick;
        stage.AttachedToVisualTree += panel.OnAttached;
        stage.DetachedFromVisualTree += panel.OnDetached;
        return stage;
    }

    /// <summary>
    /// Each channel is brightened by a factor of 2.4 and capped at 255. For example, a tint of (40,
    /// 80, 120) becomes (96, 192, 255).
    /// </summary>
    static Color Glow(Color tint, byte alpha) => Color.FromArgb(alpha,
        (byte)Math.Min(255, tint.R * 2.4), (byte)Math.Min(255, tint.G * 2.4), (byte)Math.Min(255, tint.B * 2.4));

    /// <summary>
    /// The cache is keyed by the exact programme string. Empty results are cached too, so a title
    /// with no match is not looked up again until the cache is cleared.
    /// </summary>
    async Task<string> LiveBackdropAsync(string programme, CatalogItem channel, CancellationToken ct)
    {
        if (_liveBackdrops.TryGetValue(programme, out var cached)) return cached;
        string backdrop = "";
        // The candidates are the whole title and the text before its first colon, both trimmed and
        // de-duplicated case-insensitively. For example, "Tatort: Der Fall" gives "Tatort: Der
        // Fall" and then "Tatort". A candidate is skipped if its match key is shorter than 4
        // characters or equals the channel name's key.
        foreach (var candidate in new[] { programme, programme.Split(':', 2)[0] }
                     .Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                     .Where(t => TextTools.MatchKey(t).Length >= 4 && TextTools.MatchKey(t)
                         != TextTools.MatchKey(channel.Name)))
        {
            // Movie is tried before Series. Once any backdrop is found, each remaining loop pass
            // stops straight away, so the first hit wins.
            foreach (var kind in new[] { MediaKind.Movie, MediaKind.Series })
            {
                if (backdrop.Length > 0) break;
                // The lookup carries only the media kind and the candidate text; every other field
                // is empty or zero.
                var lookup = new TitleDetails(new CatalogItem("", kind, candidate, "", "", "mp4", "", "", "", "", "", 0,
                    0, "", false), "", "", "", "", "", "", "", "", 0, "", [], "");
                // The enrichment call runs on the thread pool, so the UI thread does not wait on
                // it. Cancellation is observed both by Task.Run and inside the call.
                backdrop = (await Task.Run(() => _tmdb.EnrichAsync(lookup, ct), ct)).Backdrop;
            }
        }
        // At 256 entries the whole cache is emptied, rather than evicting single entries, which
        // keeps its size bounded.
        if (_liveBackdrops.Count >= 256) _liveBackdrops.Clear();
        _liveBackdrops[programme] = backdrop;
        return backdrop;
    }

    /// <summary>
    /// Local time is floored to the half hour, then moved back 30 minutes plus the shift. For
    /// example, 14:47 gives 14:00 with shift 0, and 15:00 with shift 60. The local offset is
    /// preserved.
    /// </summary>
    static DateTimeOffset GuideWindowStart(DateTimeOffset now, int shiftMinutes)
    {
        var local = now.ToLocalTime();
        int minute = local.Minute < 30 ? 0 : 30;
        return new DateTimeOffset(local.Year, local.Month, local.Day, local.Hour, minute, 0, local.Offset)
            .AddMinutes(-30 + shiftMinutes);
    }

    (int Past, int Future) GuideShiftRange(IEnumerable<CatalogItem> channels)
    {
        // The earliest start and the latest end are gathered across every listed channel that has
        // guide data.
        DateTimeOffset? firstListed = null, lastListed = null;
        foreach (var channel in channels)
        {
            if (!_guide.TryGetValue(channel.EpgId.Length > 0 ? channel.EpgId : channel.Id, out var guide)) continue;
            foreach (var entry in guide)
            {
                if (firstListed is null || entry.Start < firstListed) firstListed = entry.Start;
                if (lastListed is null || entry.End > lastListed) lastListed = entry.End;
            }
        }
        // The unshifted window spans 180 minutes from its start.
        var currentStart = GuideWindowStart(DateTimeOffset.Now, 0);
        var currentEnd = currentStart.AddMinutes(180);
        // Overhangs are rounded up to whole hours, with past as a negative value. Take a window of
        // 14:00 to 17:00: an oldest start of 09:15 gives -300, and a newest end of 23:10 gives
        // 420. Either side is 0 when there is no data or the data stays inside the window.
        int past = firstListed is { } oldest && oldest < currentStart
            ? -(int)Math.Ceiling((currentStart - oldest).TotalMinutes / 60d) * 60 : 0;
        int future = lastListed is { } newest && newest > currentEnd
            ? (int)Math.Ceiling((newest - currentEnd).TotalMinutes / 60d) * 60 : 0;
        return (past, future);
    }
}
