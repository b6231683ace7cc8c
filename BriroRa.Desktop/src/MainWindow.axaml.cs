/*
 * Builds three pieces of the live-TV window as helpers nested in the main window: a
 * previous/upcoming programme list for one channel, a now-and-next panel under a channel's video,
 * and a full-width detail header for a chosen guide entry. GuideTabs rebuilds its rows through
 * Render whenever the tab, day filter or page size changes. Its dispatcher timer either
 * re-renders, when some entry's on-air state has flipped, or pushes the current time to the
 * progress updaters registered during rendering. LiveNowPanel refreshes from the owner's guide
 * entries on its timer and on GuideChanged, and loads backdrop artwork asynchronously with
 * cancellation. Both timers are started on attach and stopped on detach. GuideScope fills a
 * content control with logo, schedule and actions whose callbacks go through open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>Previous- or upcoming-programmes list for one live channel.</summary>
    private sealed partial class GuideTabs
    {
        /// <summary>
        /// Gives access to the window's action buttons and to the _xc client that builds start-over
        /// and catch-up playback requests.
        /// </summary>
        public MainWindow owner;
        public CatalogItem channel;
        /// <summary>
        /// The channel's guide entries; OnTick checks every one of them for an on-air change.
        /// </summary>
        public IReadOnlyList<EpgEntry> entries;
        /// <summary>
        /// largeText switches every text to the larger font sizes; history selects the
        /// previous-programmes tab instead of the upcoming one.
        /// </summary>
        public bool largeText, history;
        public Func<PlaybackRequest, Task> start;
        /// <summary>
        /// Width of the left time column; progress bars, hairlines and the start-over button are
        /// indented by it so they line up with the titles.
        /// </summary>
        public double timeColumn;
        /// <summary>
        /// Number of previous entries listed; it starts at 20, grows by 20 per older click and is
        /// ignored by the upcoming list.
        /// </summary>
        public int shown = 20;
        public StackPanel rows;
        /// <summary>
        /// Updaters for the live cards built by the last Render; Render clears it so updaters of
        /// discarded controls are no longer called.
        /// </summary>
        public List<Action<DateTimeOffset>> ticking = [];
        public ComboBox picker;
        /// <summary>
        /// Time of the last Render; OnTick compares each entry's on-air state at this moment with
        /// its state now.
        /// </summary>
        public DateTimeOffset renderedAt;
        public ToggleButton previous, currentTab;
        public Button older;
        public ScrollViewer scroller;
        public DispatcherTimer timer;

        static TextBlock GuideText(string text, double size, IBrush color, FontWeight? weight = null)
        {
            var block = Ui.Text(text, size, color, weight);
            block.TextWrapping = TextWrapping.Wrap;
            return block;
        }

        /// <summary>
        /// Duration rounded to whole minutes, e.g. a programme from 19:58 to 21:00 gives 62 minutes
        /// for RuntimeLabel.
        /// </summary>
        static string DurationLabel(EpgEntry entry) => RuntimeLabel((int)Math.Round((entry.End - entry.Start).TotalMinutes));

        static string Day(DateTime day) => DayLabel(day);

        /// <summary>The programme on air: its card with a live badge, progress and time left.</summary>
        Control NowCard(EpgEntry entry, DateTimeOffset now)
        {
            // Indented by the card margin plus timeColumn so the bar starts under the title
            // column, not under the times.
            var progress = new LiveProgress { Height = 4, CornerRadius = new(2), Margin = new(18 + timeColumn, 0, 18, 0) };
            var left = Ui.Text("", 12, Ui.TextSecondary);
            // Closure over the bar and label; it runs once for the initial state and is registered
            // in ticking so OnTick can advance it without rebuilding the card.
            void Update(DateTimeOffset at)
            {
                progress.Fraction = LiveProgress.Of(entry, at);
                left.Text = Remaining(entry, at);
            }
            Update(now);
            ticking.Add(Update);
            var header = Ui.Row(10, LiveKit.Badge("LIVE"), left);
            header.Margin = new(18, 14, 18, 0);
            var card = Ui.Stack(0, header, Card(entry, now), progress);
            // Start over replays the programme on air from its beginning out of the archive.
            if (entry.CanStartOver(channel, now))
            {
                var over = owner.ActionButton(L.T("Von vorne", "Start over"), "rewind", "glass",
                    () => start(owner._xc.StartOver(channel, entry, DateTimeOffset.UtcNow)));
                over.Margin = new(18 + timeColumn, 10, 18, 0);
                over.HorizontalAlignment = HorizontalAlignment.Left;
                card.Children.Add(over);
            }
            return new Border { Classes = { "epg-group", "epg-now" }, Child = card, CornerRadius = new(14), ClipToBounds = true,
                Padding = new(0, 0, 0, 14), Margin = new(0, 2, 0, 8) };
        }

        internal Control Card(EpgEntry entry, DateTimeOffset now)
        {
            // An entry that ended at or before now is dimmed and may get the not-in-archive note.
            var past = entry.End <= now;
            var times = Ui.Stack(3,
                GuideText(entry.Start.ToLocalTime().ToString("HH:mm"), largeText ? 17 : 15,
                    past ? Ui.TextSecondary : Ui.TextPrimary, FontWeight.SemiBold),
                GuideText(DurationLabel(entry), largeText ? 14 : 12, Ui.TextSecondary));
            times.VerticalAlignment = VerticalAlignment.Top;
            var texts = Ui.Stack(4, GuideText(entry.Title, largeText ? 18 : 15,
                past ? Ui.TextSecondary : Ui.TextPrimary, FontWeight.SemiBold));
            if (!string.IsNullOrWhiteSpace(entry.Description))
            {
                var desc = GuideText(entry.Description, largeText ? 16 : 13, Ui.TextSecondary);
                desc.LineHeight = largeText ? 23 : 19;
                texts.Children.Add(desc);
            }
            // Three columns: the times at fixed width timeColumn, the texts filling the rest, and
            // a replay button sized to its content.
            var content = new Grid
            {
                ColumnDefinitions = new($"{timeColumn},*,Auto"), Margin = new(18, 14)
            };
            content.Children.Add(times);
            Grid.SetColumn(texts, 1);
            content.Children.Add(texts);
            // A replayable entry gets a replay button; otherwise a past entry gets a note only
            // when the channel keeps any archive, so channels without archive show neither.
            if (entry.CanReplay(channel, now))
            {
                var replay = owner.ActionButton(L.T("Nachholen", "Watch replay"), "rewind", "glass",
                    () => start(owner._xc.Catchup(channel, entry, DateTimeOffset.UtcNow)));
                replay.VerticalAlignment = VerticalAlignment.Center;
                replay.Margin = new(14, 0, 0, 0);
                Grid.SetColumn(replay, 2);
                content.Children.Add(replay);
            }
            else if (past && channel.ArchiveDays > 0)
            {
                texts.Children.Add(Ui.Text(L.T("Nicht im Archiv", "Not available for replay"),
                    largeText ? 13 : 11, Ui.TextTertiary));
            }
            return content;
        }

        internal void Render(bool resetScroll = true)
        {
            rows.Children.Clear();
            ticking.Clear();
            // The picker's Category Id is "all" or a yyyy-MM-dd string matched against each
            // entry's local start date, so a late UTC start can fall on the next local day.
            var day = (picker.SelectedItem as Category)?.Id;
            var now = DateTimeOffset.Now;
            renderedAt = now;
            previous.IsChecked = history;
            currentTab.IsChecked = !history;
            picker.IsVisible = history;
            // Only the previous list is filtered by day; the upcoming list ignores the hidden
            // picker.
            var found = history
                ? GuideSelection.Previous(entries, now).Where(e =>
                    day == "all" || e.Start.ToLocalTime().ToString("yyyy-MM-dd") == day).ToArray()
                : GuideSelection.Upcoming(entries, now).ToArray();
            StackPanel? groupRows = null;
            DateTime? group = null;
            // The previous list is cut to the first shown entries; the upcoming list is rendered
            // in full.
            foreach (var entry in history ? found.Take(shown) : found)
            {
                // The programme on air gets its own card directly in rows and leaves the current
                // day group unchanged.
                if (entry.IsOnAir(now))
                {
                    rows.Children.Add(NowCard(entry, now));
                    continue;
                }
                var entryDay = entry.Start.ToLocalTime().Date;
                // Consecutive entries on the same local day share one rounded group, separated by
                // an indented hairline; a new day starts a header and a fresh group.
                if (groupRows is not null && group == entryDay)
                {
                    groupRows.Children.Add(new Border
                    {
                        Height = 1, Background = Ui.Hairline, Margin = new(18 + timeColumn, 0, 0, 0)
                    });
                }
                else
                {
                    var dayHeader = Ui.Text(
                        Day(entryDay).ToUpper(L.Culture), 11, Ui.TextSecondary, FontWeight.Bold);
                    dayHeader.LetterSpacing = .8;
                    // The first header sits close to the top, later ones get 20 units above them
                    // to separate the days.
                    dayHeader.Margin = new(6, rows.Children.Count == 0 ? 2 : 20, 0, 8);
                    groupRows = Ui.Stack(0);
                    group = entryDay;
                    rows.Children.Add(dayHeader);
                    rows.Children.Add(new Border
                    {
                        Classes = { "epg-group" }, Child = groupRows, CornerRadius = new(14), ClipToBounds = true
                    });
                }
                groupRows.Children.Add(Card(entry, now));
            }
            // Nothing was added, so a message explains the empty tab instead.
            if (rows.Children.Count == 0)
            {
                rows.Children.Add(new Border
                {
                    Classes = { "epg-group" },
                    Child = Ui.Text(history
                        ? L.T("Für diesen Zeitraum liefert der Sender keine früheren Sendungen.",
                            "This channel has no previous programmes for this period.")
                        : L.T("Keine weiteren Sendungen verfügbar. Unter „Vorherige Sendungen“ findest du das bisherige Programm.",
                            "No more programmes available. Open Previous programmes to see earlier broadcasts."),
                        14, Ui.TextSecondary),
                    CornerRadius = new(14), Padding = new(20, 18)
                });
            }
            // More filtered entries than shown exist, e.g. 45 found with shown at 20, so the older
            // button follows; at shown 60 it is left out.
            if (history && found.Length > shown)
            {
                rows.Children.Add(older);
            }
            // Older clicks and tick re-renders pass false so the list keeps its scroll position.
            if (resetScroll)
            {
                scroller.Offset = default;
            }
        }

        internal void OnPreviousClick(object? sender, RoutedEventArgs e)
        {
            history = true;
            shown = 20;
            Render();
        }

        internal void OnUpcomingClick(object? sender, RoutedEventArgs e)
        {
            history = false;
            shown = 20;
            // Going back to upcoming also resets the day picker to its first item for the next
            // visit to the previous tab.
            picker.SelectedIndex = 0;
            Render();
        }

        internal void OnOlderClick(object? sender, RoutedEventArgs e)
        {
            shown += 20;
            Render(false);
        }

        internal void OnDayChanged(object? sender, SelectionChangedEventArgs e)
        {
            shown = 20;
            Render();
        }

        internal void OnTick(object? sender, EventArgs e)
        {
            // The previous tab holds no live cards, so ticks do nothing there.
            if (history)
            {
                return;
            }
            var now = DateTimeOffset.Now;
            // If any entry started or ended since the last render, the list is rebuilt so the live
            // card moves; otherwise only progress and time left are updated.
            if (entries.Any(entry => entry.IsOnAir(renderedAt) != entry.IsOnAir(now)))
            {
                Render(false);
                return;
            }
            foreach (var update in ticking)
            {
                update(now);
            }
        }

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            timer.Start();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            timer.Stop();
        }
    }

    /// <summary>Time left of a programme on air, e.g. "noch 25 Min."; started minutes round up.</summary>
    private static string Remaining(EpgEntry entry, DateTimeOffset now)
    {
        // Started minutes round up and the result is at least 1: 24 min 10 s left gives 25, 20 s
        // left gives 1, and an ended programme also gives 1.
        var minutes = Math.Max(1, (int)Math.Ceiling((entry.End - now).TotalMinutes));
        return L.T($"noch {minutes} Min.", $"{minutes} min left");
    }

    /// <summary>Current programme plus next-up entry beneath a channel's video.</summary>
    private sealed class LiveNowPanel
    {
        /// <summary>
        /// Tint taken from the channel logo, used for the ambience whenever no artwork is shown.
        /// </summary>
        public Color logoTint;
        public Grid art;
        public Ambience ambience;
        /// <summary>
        /// Title whose backdrop was last requested; it is reset on detach so reattaching loads the
        /// artwork again.
        /// </summary>
        public string? shown;
        /// <summary>
        /// Cancels the running artwork lookup when the programme changes or the panel is detached.
        /// </summary>
        public CancellationTokenSource? lookup;
        public MainWindow owner;
        public CatalogItem channel;
        public HeroBackdrop backdrop;
        public TextBlock title;
        public StackPanel timing;
        public TextBlock note;
        public TextBlock start;
        public TextBlock end;
        public TextBlock remaining;
        public LiveProgress progress;
        public Grid next;
        public TextBlock nextTime;
        public TextBlock nextTitle;
        public DispatcherTimer timer;

        internal void SetTint(Color tint)
        {
            logoTint = tint;
            // The tint is applied at once only while no artwork is visible; otherwise it is kept
            // for when the artwork hides.
            if (art.Opacity == 0)
            {
                ambience.Set(tint);
            }
        }

        internal async Task ShowBackdropAsync(string? programme)
        {
            // Refresh calls this on every tick, so an unchanged title must not restart the lookup.
            if (programme == shown)
            {
                return;
            }
            shown = programme;
            lookup?.Cancel();
            // Old artwork is hidden and the logo tint restored before any new lookup, so a stale
            // image never stays under a new title.
            art.Opacity = 0;
            ambience.Set(logoTint);
            // No lookup without a programme, with TMDB disabled, or for an adult channel while
            // adult artwork is hidden.
            if (programme is null || !owner._tmdb.Enabled || owner.IsAdultContent(channel) && !owner.AdultArtworkVisible)
            {
                return;
            }

            // The local copy keeps this lookup's token; a later call replaces lookup and cancels
            // this one.
            var current = lookup = new CancellationTokenSource();
            try
            {
                // The hold lets quick successive programme changes cancel before any backdrop
                // request is made.
                await Task.Delay(DetailHoldMs, current.Token);
                var path = await owner.LiveBackdropAsync(programme, channel, current.Token);
                // Artwork is shown only for a non-empty path that the backdrop loaded, and only if
                // no newer call cancelled this lookup meanwhile.
                if (path.Length > 0 && await backdrop.ShowAsync(path, true) && !current.IsCancellationRequested)
                {
                    art.Opacity = 1;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The artwork is best-effort; the guide itself must remain available.
            }
        }

        internal void Refresh()
        {
            var now = DateTimeOffset.Now;
            var entries = owner.GuideEntries(channel);
            var current = entries.FirstOrDefault(entry => entry.IsOnAir(now));
            // Next-up is the first entry starting at or after the current programme's end, or at
            // or after now when nothing is on air.
            var upcoming = entries.FirstOrDefault(entry => entry.Start >= (current?.End ?? now));
            // With nothing on air the title falls back to the channel name, timing is hidden and
            // the note is shown.
            title.Text = current?.Title ?? channel.DisplayName;
            timing.IsVisible = current is not null;
            note.IsVisible = current is null;
            if (current is not null)
            {
                start.Text = current.Start.ToLocalTime().ToString("HH:mm");
                end.Text = current.End.ToLocalTime().ToString("HH:mm");
                remaining.Text = Remaining(current, now);
                progress.Fraction = LiveProgress.Of(current, now);
            }
            next.IsVisible = upcoming is not null;
            if (upcoming is not null)
            {
                nextTime.Text = upcoming.Start.ToLocalTime().ToString("HH:mm");
                nextTitle.Text = upcoming.Title;
            }
            // Not awaited; ShowBackdropAsync catches its own failures except OutOfMemoryException.
            _ = ShowBackdropAsync(current?.Title);
        }

        internal void OnTimerTick(object? sender, EventArgs e)
        {
            Refresh();
        }

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // The subscription is removed on detach so a detached panel stops refreshing; the
            // immediate Refresh fills the panel before the first tick.
            owner.GuideChanged += Refresh;
            timer.Start();
            Refresh();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            owner.GuideChanged -= Refresh;
            timer.Stop();
            lookup?.Cancel();
            // Clearing shown makes a reattached panel request the backdrop again even for the same
            // programme.
            shown = null;
        }
    }

    /// <summary>Full-width live guide detail opened from a channel tile.</summary>
    private sealed partial class GuideScope
    {
        public MainWindow owner;
        public Func<CatalogItem, EpgEntry?, Task> open;
        public ContentControl detail;
        public DateTimeOffset windowStart;
        public DateTimeOffset windowEnd;
        public double nowFraction;
        public Action<int?> navigate;
        public DispatcherTimer minute;

        /// <summary>Opens the full-width guide page for <paramref name="channel"/>.</summary>
        internal void Open(CatalogItem channel, EpgEntry? selected)
        {
            // Stores the chosen channel key on the window.
            owner._liveGuideChosen = channel.Key;
            var now = DateTimeOffset.Now;
            // onAir means the selected entry is airing now. With no selection, the page treats
            // the channel as live.
            var onAir = selected?.IsOnAir(now) ?? false;
            var programme = Ui.Text(selected?.Title ?? channel.DisplayName, 24,
                Ui.TextPrimary, FontWeight.Bold);
            programme.MaxLines = 1;
            programme.TextTrimming = TextTrimming.CharacterEllipsis;

            // For example "20:15–21:45 · 25 min left" while on air; entries not on air show only
            // the time range.
            var schedule = selected is not null
                ? $"{selected.Start.ToLocalTime():HH:mm}–{selected.End.ToLocalTime():HH:mm}" +
                  (onAir ? " · " + Remaining(selected, now) : "")
                : L.T("Keine Programmdaten", "No schedule");
            var secondLine = Ui.Row(10, Ui.Text(channel.DisplayName + " · " + schedule, 13, Ui.TextSecondary,
                FontWeight.SemiBold));
            if (onAir)
            {
                secondLine.Children.Insert(0, LiveKit.Badge("LIVE"));
            }
            var context = Ui.Stack(6, secondLine, programme);
            // Only a non-null, non-empty description is shown, clamped to two lines.
            if (selected?.Description is { Length: > 0 } description)
            {
                var text = Ui.Text(description, 13, Ui.TextSecondary);
                text.MaxLines = 2;
                text.TextTrimming = TextTrimming.WordEllipsis;
                text.MaxWidth = 760;
                text.HorizontalAlignment = HorizontalAlignment.Left;
                context.Children.Add(text);
            }

            var actions = Ui.Row(10);
            // No selection or an entry on air offers live viewing; a replayable past entry offers
            // replay; otherwise a text says when it starts or that it is not in the archive.
            if (selected is null || onAir)
            {
                var watch = owner.ActionButton(L.T("Live ansehen", "Watch live"), "play", "primary", () => open(channel, null));
                watch.Name = "GuideWatchLive";
                actions.Children.Add(watch);
            }
            else if (selected.CanReplay(channel, now))
            {
                var replay = owner.ActionButton(L.T("Nachholen", "Watch replay"), "rewind", "primary",
                    () => open(channel, selected));
                replay.Name = "GuideReplay";
                actions.Children.Add(replay);
            }
            else
            {
                actions.Children.Add(Ui.Text(selected.Start > now
                    ? L.T("Beginnt um ", "Starts at ") + selected.Start.ToLocalTime().ToString("HH:mm")
                    : L.T("Nicht im Archiv", "Not available for replay"),
                    13, Ui.TextSecondary));
            }
            // Any selected entry not on air also gets a button that switches to the channel live.
            if (selected is not null && !onAir)
            {
                actions.Children.Add(owner.ActionButton(L.T("Sender einschalten", "Watch channel"), "tv",
                    "glass", () => open(channel, null)));
            }
            actions.Margin = new(0, 6, 0, 0);
            context.Children.Add(actions);

            var header = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 22 };
            var mark = owner.ChannelLogo(channel, 96, 60, 10, null);
            mark.VerticalAlignment = VerticalAlignment.Top;
            header.Children.Add(mark);
            Grid.SetColumn(context, 1);
            header.Children.Add(context);

            // NavigationPreferences.NewDesign picks a gradient with a rim border; otherwise a
            // plain surface without border is used.
            detail.Content = new Border
            {
                Child = header, Padding = new(22, 18),
                CornerRadius = new(14),
                Background = NavigationPreferences.NewDesign
                    ? Ui.Gradient(false, ("#17FFFFFF", 0), ("#08FFFFFF", 1))
                    : Ui.Surface,
                BorderThickness = new(NavigationPreferences.NewDesign ? 1 : 0),
                BorderBrush = NavigationPreferences.NewDesign ? Accent.Rim(1) : null
            };
        }
    }
}
