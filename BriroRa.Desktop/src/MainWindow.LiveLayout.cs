/*
 * Builds the Live TV page of the main window: the guide's timeline rows, the channel list rows,
 * the list chips above the list, the player area and its fullscreen mode, and drag reordering of
 * channels. GuideScope lays out one timeline row per channel. Programme blocks are star-sized
 * columns, so each block's width matches its share of the window between windowStart and
 * windowEnd. LiveScope holds the page's controls and browse state and rebuilds the parts that
 * change. ChannelRowScope and ListChipScope carry the per-row and per-chip handlers. Event
 * subscriptions made on attach are undone on detach, so rows that leave the visual tree stop
 * updating.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BriroRa.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class GuideScope
    {
        /// <summary>
        /// Builds one clickable guide block for a programme, or for an empty slot when entry is
        /// null. Clicking it calls Open with the same channel and entry. The classes added at the
        /// end (guide-block, live, past, empty) select its style.
        /// </summary>
        internal Button Block(BriroRa.Core.CatalogItem channel, BriroRa.Core.EpgEntry? entry, string label, string time)
        {
            // Read once so that the live, past and replay tests all use the same instant.
            var clock = DateTimeOffset.Now;
            var live = entry?.IsOnAir(clock) == true;
            // A programme whose end equals the current time already counts as past.
            var past = entry is not null && entry.End <= clock;
            // The null-forgiving operator holds because past is only true for a non-null entry.
            var canReplay = past && entry!.CanReplay(channel, clock);
            var title = Ui.Text(label, 12, past ? Ui.TextSecondary : Ui.TextPrimary, FontWeight.SemiBold);
            title.MaxLines = 1;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.TextWrapping = TextWrapping.NoWrap;
            // The replay marker is tested before the on-air prefix, so it wins if both conditions
            // hold. Otherwise the time is shown bare.
            var timeText = Ui.Text((canReplay ? "↺ " : live ? L.T("Läuft · ", "On now · ") : "") + time, 11, Ui.TextSecondary);
            timeText.MaxLines = 1;
            timeText.TextWrapping = TextWrapping.NoWrap;
            var block = new Button
            {
                Content = Ui.Stack(2, title, timeText),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(2, 5), Padding = new Thickness(10, 4),
                MinHeight = 0, ClipToBounds = true
            };
            block.Classes.Add("guide-block");
            if (live) block.Classes.Add("live");
            if (past) block.Classes.Add("past");
            if (entry is null) block.Classes.Add("empty");
            // The accessible name joins channel, label and time, e.g. "Channel: Title 20:15".
            AutomationProperties.SetName(block, $"{channel.DisplayName}: {label} {time}");
            block.Click += (_, _) => Open(channel, entry);
            return block;
        }

        /// <summary>
        /// Builds one 64-pixel timeline row. Column 0 holds the logo and name; column 1 holds the
        /// programme track. The track is filled left to right with star columns weighted by
        /// minutes. With a window of 18:00–21:00 and one programme from 18:30 to 19:30, the columns
        /// are 30* (gap), 60* (block) and 90* (trailing gap), so the block takes a third of the
        /// width.
        /// </summary>
        internal Control GuideTimelineRow(BriroRa.Core.CatalogItem channel)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(GuideChannelColumn)
            };
            grid.Height = 64;
            var chips = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12
            };
            chips.Margin = new Thickness(12, 0, 10, 0);
            var name = Ui.Text(channel.DisplayName, 13, Ui.TextPrimary, FontWeight.SemiBold);
            name.MaxLines = 2;
            name.LineHeight = 16;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(name, 1);
            chips.Children.Add(owner.ChannelLogo(channel, 64, 40, 8));
            chips.Children.Add(name);
            grid.Children.Add(chips);

            // EPG bar for this channel.
            var track = new Grid();

            // Appends a column whose star weight is the span in minutes. With null content the
            // column stays empty and only reserves space.
            void AddTrackColumn(DateTimeOffset from, DateTimeOffset to, Control? content)
            {
                track.ColumnDefinitions.Add(new ColumnDefinition((to - from).TotalMinutes, GridUnitType.Star));
                if (content is null)
                    return;
                // The new column is always the last one, so its index is Count - 1.
                Grid.SetColumn(content, track.ColumnDefinitions.Count - 1);
                track.Children.Add(content);
            }

            // The cursor marks where the last added column ends; each new column starts from it.
            var cursor = windowStart;
            // Only programmes that overlap the window are kept; the loop handles them in the order
            // GuideEntries returns them.
            var programmes = owner.GuideEntries(channel)
                .Where(InGuide)
                .ToArray();
            foreach (var entry in programmes)
            {
                // Clamping to the window edges makes a programme that began before the window
                // start its block at the left edge.
                var start = entry.Start < windowStart ? windowStart : entry.Start;
                var end = entry.End > windowEnd ? windowEnd : entry.End;
                // Trims any overlap with the block already placed, so columns never cover the same
                // time twice.
                if (start < cursor)
                    start = cursor;
                // Drops entries left with no length after clamping, such as one fully covered by
                // the previous block.
                if (end <= start)
                    continue;
                // A gap before this programme gets an empty column, so the block lands at its true
                // position in time.
                if (start > cursor)
                    AddTrackColumn(cursor, start, null);
                AddTrackColumn(start, end,
                    Block(channel, entry, entry.Title,
                          entry.Start.ToLocalTime().ToString("HH:mm")));
                cursor = end;
            }
            // With no overlapping programmes, a single placeholder block with a null entry spans
            // the whole window.
            if (programmes.Length == 0)
                AddTrackColumn(windowStart, windowEnd,
                    Block(channel, null, L.T("Keine Programmdaten", "No schedule"),
                          L.T("Live verfügbar", "Live available")));
            else if (cursor < windowEnd)
                AddTrackColumn(cursor, windowEnd, null);
            Grid.SetColumn(track, 1);
            grid.Children.Add(track);
            // The now line is drawn only when the current time lies strictly inside the window.
            if (nowFraction > 0 && nowFraction < 1)
            {
                // An overlay on the track column with three columns: now*, 2 pixels, and the
                // rest*. For nowFraction 0.25 this gives "0.25*,2,0.75*". Invariant formatting
                // keeps the decimal point in cultures that write a comma. Hit testing is off so
                // clicks reach the blocks below.
                var nowMarker = new Grid
                {
                    IsHitTestVisible = false,
                    ColumnDefinitions = new ColumnDefinitions(
                        nowFraction.ToString(CultureInfo.InvariantCulture) + "*,2," +
                        (1d - nowFraction).ToString(CultureInfo.InvariantCulture) + "*")
                };
                var now = new Border { Background = Ui.Live };
                Grid.SetColumn(now, 1);
                nowMarker.Children.Add(now);
                Grid.SetColumn(nowMarker, 1);
                grid.Children.Add(nowMarker);
            }
            // The bottom hairline separates consecutive channel rows.
            return new Border
            {
                Child = grid,
                BorderBrush = Ui.Hairline,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
        }

        /// <summary>
        /// Overlap test with strict bounds: a programme ending exactly at windowStart, or starting
        /// exactly at windowEnd, is left out.
        /// </summary>
        internal bool InGuide(BriroRa.Core.EpgEntry e) => e.End > windowStart && e.Start < windowEnd;

        /// <summary>
        /// Returns no control for a null channel; otherwise it returns the channel's timeline row.
        /// </summary>
        internal Control? Channel(BriroRa.Core.CatalogItem? channel, INameScope scope)
        {
            if (channel is null) return null;
            return GuideTimelineRow(channel);
        }

        /// <summary>
        /// Earlier, Now and Later pass -60, 0 and 60 to the navigate delegate; Refresh passes null
        /// instead.
        /// </summary>
        internal void Earlier() => navigate(-60);

        internal void Now() => navigate(0);

        internal void Later() => navigate(60);

        /// <summary>
        /// A channel is chosen when its key equals the guide choice stored on the window.
        /// </summary>
        internal bool IsChosen(BriroRa.Core.CatalogItem c) => c.Key == owner._liveGuideChosen;

        internal void Refresh() => navigate(null);

        /// <summary>
        /// Timer tick handler; each tick redraws the guide through Refresh.
        /// </summary>
        internal void OnMinute(object? sender, EventArgs e) => Refresh();

        /// <summary>
        /// Paired with OnDetached so that a guide outside the visual tree neither listens for guide
        /// changes nor keeps its minute timer running.
        /// </summary>
        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            owner.GuideChanged += Refresh;
            minute.Start();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            owner.GuideChanged -= Refresh;
            minute.Stop();
        }
    }

    private sealed partial class LiveScope
    {
        /// <summary>
        /// Keyed by category id; a key's presence is all HasChannels checks.
        /// </summary>
        public Dictionary<string, int> categoryCounts;
        /// <summary>
        /// Browse state kept outside the controls: category, list, selection, search text and
        /// scroll offset.
        /// </summary>
        public LiveBrowseState state;
        public Action filterCategory;
        public Border @field;
        public MainWindow owner;
        public bool largeText;
        public ProfileStore profile;
        public Func<BriroRa.Core.CatalogItem, IReadOnlyList<MenuItem>> channelMenu;
        public ContentControl playerHost;
        /// <summary>
        /// True while playback is being started; UpdatePlayerLayout treats this like playing.
        /// </summary>
        public bool starting;
        public StackPanel formats;
        public bool fullscreen;
        public ContentControl stage;
        public Grid viewing;
        public ToggleButton mpegTs;
        public ToggleButton hls;
        public TextBlock formatNote;
        public Grid title;
        public Grid sidebar;
        public ContentControl guide;
        public Grid columns;
        /// <summary>
        /// The sidebar width saved on entering fullscreen and restored on leaving it.
        /// </summary>
        public double sidebarWidth;
        public GridSplitter splitter;
        public Grid page;
        public ListBox list;
        public BriroRa.Core.CatalogItem[] channels;
        public CancellationToken ct;
        public BriroRa.Core.CatalogItem? activeChannel;
        /// <summary>
        /// Raised only while SelectChannel sets the list's selection itself.
        /// </summary>
        public bool suppressSelection;
        public TextBox search;
        public ScrollViewer? channelScroll;
        /// <summary>
        /// These three sources are cancelled, disposed and cleared when the page is detached.
        /// </summary>
        public CancellationTokenSource? epgCts;
        public CancellationTokenSource? channelCts;
        public CancellationTokenSource? startCts;
        /// <summary>
        /// The chip row's last rendered signature; RenderLists rebuilds the chips only when it
        /// changes.
        /// </summary>
        public string? listSignature;
        public StackPanel listRow;
        public bool canReorder;
        public ScrollViewer listRail;
        public HashSet<string> channelKeys;
        public Button missingBar;
        public TextBlock missingText;
        public TextBlock sortHint;
        public TextBlock noChannels;
        public Grid recentBar;
        public ToggleButton[] filters;
        public string[] filterKeys;
        public LiveCategoryPicker categories;
        public Button clearRecent;
        public LiveControls liveControls;
        public BriroRa.Core.CatalogItem? pressedSelection;
        public ContentControl timelineHost;
        public ToggleButton viewList;
        public ToggleButton viewGuide;
        public string? selectId;

        internal bool HasChannels(Category c) => categoryCounts.ContainsKey(c.Id);

        internal bool IsSelected(Category c) => c.Id == state.Category;

        internal string SelectedCategory() => state.Category;

        /// <summary>
        /// Stores the category first, then runs the filter callback, so the callback sees the new
        /// id.
        /// </summary>
        internal void SelectCategory(string id)
        {
            state.Category = id;
            filterCategory();
        }

        /// <summary>
        /// Builds one channel row. Column 0 holds the drag grip and logo, column 1 the name, the
        /// current programme and the progress bar, and column 2 the favourite star. Font sizes and
        /// line heights grow when largeText is set. Returns null for a null channel.
        /// </summary>
        internal Control? ChannelItem(BriroRa.Core.CatalogItem? channel, INameScope scope)
        {
            var row = new ChannelRowScope { owner = this, channel = channel };
            if (row.channel is null)
                return null;
            // The transparent background makes the whole row, gaps included, take the right-click
            // that opens its menu; without one the click falls through to the list item.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12, Background = Brushes.Transparent };
            grid.Children.Add(Ui.Row(0, LiveGrip(), owner.ChannelLogo(row.channel, 72, 44, 9)));
            var name = Ui.Text(row.channel.DisplayName, largeText ? 16 : 14, Ui.TextPrimary, FontWeight.SemiBold);
            name.LineHeight = largeText ? 20 : 18;
            name.MaxLines = 2;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            row.current = Ui.Text("", largeText ? 14 : 12.5, Ui.TextSecondary);
            row.current.MaxLines = largeText ? 2 : 1;
            row.current.TextTrimming = TextTrimming.CharacterEllipsis;
            row.current.LineHeight = largeText ? 19 : 16;
            // The progress bar starts with NaN; UpdateProgramme sets the real fraction or hides
            // the bar.
            row.progress = new LiveProgress(double.NaN)
            {
                Height = 3, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 5, 0, 1)
            };
            // Filled at once, then refreshed again each time the row is attached.
            row.UpdateProgramme();
            // The row subscribes to guide changes on attach and unsubscribes on detach, so a row
            // leaving the tree stops updating.
            row.current.AttachedToVisualTree += row.OnAttached;
            row.current.DetachedFromVisualTree += row.OnDetached;
            // The channel id in the name keeps each row's star distinguishable.
            row.favorite = new Button
            {
                Name = "LiveFavorite_" + row.channel.Id,
                Width = 30, MinWidth = 30, Height = 30, MinHeight = 30,
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center
            };
            row.favorite.Classes.Add("icon");
            row.favorite.Classes.Add("live-star");
            // The star's redraw action is stored in the button's Tag as a delegate.
            row.favorite.Tag = new Action(row.UpdateFavorite);
            row.UpdateFavorite();
            row.favorite.Click += row.OnFavoriteClick;
            Grid.SetColumn(row.favorite, 2);
            grid.Children.Add(row.favorite);
            var text = Ui.Stack(3, name, row.current, row.progress);
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            // Attaches the media context menu, with the row's Menu method building its items.
            owner.AttachMediaMenu(grid, row.channel, false, null, row.Menu);
            return grid;
        }

        /// <summary>
        /// Sizes the three rows of the viewing grid: the player or stage, the format toggles, and
        /// the rest. Playing live outside fullscreen gives 1.25*, Auto, 1*, so the player gets 1.25
        /// / 2.25 ≈ 56% of the star space. Fullscreen collapses the third row, and the stage gets
        /// Auto height only when it is visible.
        /// </summary>
        internal void UpdatePlayerLayout()
        {
            var playing = playerHost.Content is PlayerView || starting;
            playerHost.IsVisible = playing;
            formats.IsVisible = playing && !fullscreen;
            stage.IsVisible = !playing && stage.Content is not null;
            viewing.RowDefinitions[0].Height = playing
                ? new GridLength(1.25, GridUnitType.Star)
                : stage.IsVisible ? GridLength.Auto : new GridLength(0);
            viewing.RowDefinitions[1].Height = formats.IsVisible ? GridLength.Auto : new GridLength(0);
            viewing.RowDefinitions[2].Height = fullscreen ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            viewing.RowSpacing = (playing || stage.IsVisible) && !fullscreen ? 14 : 0;
            var live = playerHost.Content is PlayerView player && player.IsLiveStream;
            // The stream-format toggles work only for a live stream or while playback is starting.
            mpegTs.IsEnabled = hls.IsEnabled = live || starting;
            // The note appears only while playing content that is not live.
            formatNote.Text = playing && !live && !starting ? L.T("Nur für Live TV", "Live TV only") : "";
        }

        /// <summary>
        /// Only changes to Content can switch between player, stage and empty, so other property
        /// changes are ignored.
        /// </summary>
        internal void OnPlayerHostChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ContentControl.ContentProperty)
                UpdatePlayerLayout();
        }

        /// <summary>
        /// Switches the page in or out of fullscreen. It hides the title, sidebar, guide and
        /// splitter, and collapses the sidebar and splitter columns. Then it updates the player
        /// layout, the page margin and the window chrome. Leaving fullscreen redraws the expiry
        /// notice and starts an account-expiry check.
        /// </summary>
        internal void SetFullscreen(bool full)
        {
            fullscreen = full;
            title.IsVisible = sidebar.IsVisible = guide.IsVisible = !full;
            // The width is saved only if the column has a laid-out width. A second fullscreen call
            // sees 0 and keeps the earlier value.
            if (full && columns.ColumnDefinitions[0].ActualWidth > 0)
                sidebarWidth = columns.ColumnDefinitions[0].ActualWidth;
            // MinWidth must drop to 0 as well, or it would hold the column open despite a width of
            // 0.
            columns.ColumnDefinitions[0].MinWidth = full ? 0 : LiveSidebarMinimum;
            columns.ColumnDefinitions[0].Width = new GridLength(full ? 0 : sidebarWidth);
            // Column 1 is the 22-pixel splitter gap.
            columns.ColumnDefinitions[1].Width = new GridLength(full ? 0 : 22);
            splitter.IsVisible = !full;
            UpdatePlayerLayout();
            page.Margin = full ? new Thickness(0) : new Thickness(32, 20, 32, 24);
            // The chrome is touched only when the shell exists.
            if (owner._shell is not null)
                owner.HideChrome(full);
            if (full)
            {
                if (owner._expiryNoticeBox is not null)
                    owner._expiryNoticeBox.IsVisible = false;
            }
            else
            {
                owner.RenderExpiryNotice();
                owner.Run(CheckExpiryAsync);
            }
        }

        internal Task CheckExpiryAsync() => owner.CheckAccountExpiryAsync(null);

        /// <summary>
        /// Returns the list's current items, which may be filtered. If its source is not a sequence
        /// of catalog items, it falls back to all channels.
        /// </summary>
        internal IReadOnlyList<BriroRa.Core.CatalogItem> VisibleChannels()
            => (list.ItemsSource as IEnumerable<BriroRa.Core.CatalogItem>)?.ToArray() ?? channels;

        /// <summary>
        /// Selects a channel in the list and starts showing it. Items are matched by Key, so the
        /// match does not depend on object identity. A channel absent from the filtered list leaves
        /// no selection and no scroll, but Select still runs. Nothing happens once the page's token
        /// is cancelled.
        /// </summary>
        internal void SelectChannel(BriroRa.Core.CatalogItem channel)
        {
            if (ct.IsCancellationRequested)
                return;
            activeChannel = channel;
            state.Selection = channel.Key;
            // The flag is cleared in finally, so it cannot stay raised if the assignment throws.
            suppressSelection = true;
            try
            {
                list.SelectedItem = (list.ItemsSource as IEnumerable<BriroRa.Core.CatalogItem>)
                    ?.FirstOrDefault(c => c.Key == channel.Key);
            }
            finally
            {
                suppressSelection = false;
            }
            var selected = list.SelectedItem;
            if (selected is not null)
                list.ScrollIntoView(selected);
            owner.Run(() => Select(channel, false));
        }

        /// <summary>
        /// Saves search text and scroll position into state so they come back on return. It cancels
        /// and disposes pending loads and clears the fields so they are not cancelled twice.
        /// Finally it leaves fullscreen so the window chrome reappears.
        /// </summary>
        internal void OnPageDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            state.Search = search.Text ?? "";
            if (channelScroll is not null)
                state.Offset = channelScroll.Offset;
            epgCts?.Cancel();
            epgCts?.Dispose();
            epgCts = null;
            channelCts?.Cancel();
            channelCts?.Dispose();
            channelCts = null;
            startCts?.Cancel();
            startCts?.Dispose();
            startCts = null;
            SetFullscreen(false);
        }

        /// <summary>
        /// Rebuilds the chip row only when list ids, names or the UI language changed. Two lists
        /// (a, News) and (b, Sport) in English give "a\tNews\nb\tSport\nFalse". The checked chip is
        /// updated on every call.
        /// </summary>
        internal void RenderLists()
        {
            var signature = string.Join("\n", profile.Data.ChannelLists.Select(ChannelListSignature))
                + "\n" + L.IsGerman.ToString();
            if (signature != listSignature)
            {
                listSignature = signature;
                listRow.Children.Clear();
                // The favourites chip always comes first, with the id "favorites".
                var lists = profile.Data.ChannelLists
                    .Select(ChannelListChip)
                    .Prepend(("favorites", L.T("Favoriten", "Favorites")));
                foreach (var (id, label) in lists)
                {
                    var chip = new ListChipScope { owner = this, id = id };
                    chip.chip = new ToggleButton
                    {
                        Name = "LiveList_" + chip.id,
                        Content = label,
                        Tag = chip.id
                    };
                    chip.chip.Classes.Add("live-tag");
                    AutomationProperties.SetName(chip.chip, L.T("Senderliste: ", "Channel list: ") + label);
                    chip.chip.Click += chip.OnClick;
                    var channelList = profile.ChannelList(chip.id);
                    // A context menu is attached only when the profile returns a list for the
                    // chip's id.
                    if (channelList is not null)
                        owner.AttachChannelListMenu(chip.chip, profile, channelList, OnListDeleted);
                    listRow.Children.Add(chip.chip);
                }
                var add = new Button
                {
                    Name = "LiveListNew",
                    Content = Ui.Row(6,
                        Ui.Icon("plus", Ui.TextSecondary, 11),
                        Ui.Text(L.T("Neue Liste", "New list"), 13, Ui.TextSecondary, FontWeight.SemiBold))
                };
                add.Classes.Add("live-tag");
                add.Classes.Add("add");
                AutomationProperties.SetName(add, L.T("Neue Senderliste erstellen", "Create a new channel list"));
                add.Click += OnNewList;
                listRow.Children.Add(add);
            }
            // Toggles are matched by their Tag id; the New list button is a plain Button and is
            // skipped.
            foreach (var toggle in listRow.Children.OfType<ToggleButton>())
                toggle.IsChecked = (string?)toggle.Tag == state.List;
        }

        /// <summary>
        /// When the shown list is deleted, the view falls back to favourites.
        /// </summary>
        internal void OnListDeleted(string deleted)
        {
            if (state.List == deleted)
                state.List = "favorites";
        }

        internal void OnNewList(object? sender, RoutedEventArgs e)
        {
            owner.Run(CreateListAsync);
        }

        /// <summary>
        /// Re-renders the chips after the dialog so a newly created list appears.
        /// </summary>
        internal async Task CreateListAsync()
        {
            await ChooseChannelListAsync();
            RenderLists();
        }
    }

    /// <summary>One channel row: its current programme, progress and favourite star.</summary>
    private sealed class ChannelRowScope
    {
        public LiveScope owner;
        public BriroRa.Core.CatalogItem? channel;
        public TextBlock current;
        public LiveProgress progress;
        public Button favorite;

        /// <summary>
        /// Shows the current programme's title and progress. The text and bar are hidden when there
        /// is none. The progress uses UTC now.
        /// </summary>
        internal void UpdateProgramme()
        {
            var now = DateTimeOffset.UtcNow;
            var programme = owner.owner.Programme(channel!).Current;
            current.Text = programme?.Title ?? "";
            current.IsVisible = progress.IsVisible = programme is not null;
            if (programme is not null) progress.Fraction = LiveProgress.Of(programme, now);
        }

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            owner.owner.GuideChanged += UpdateProgramme;
            UpdateProgramme();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => owner.owner.GuideChanged -= UpdateProgramme;

        /// <summary>
        /// Redraws the star: the Live colour when saved and tertiary otherwise, filled by copying
        /// the stroke into the fill. The accessible name is set to the action a click would take.
        /// </summary>
        internal void UpdateFavorite()
        {
            var saved = owner.profile.IsFavorite(channel!);
            favorite.Content = Ui.Icon("star", saved ? Ui.Live : Ui.TextTertiary, 16);
            if (favorite.Content is Avalonia.Controls.Shapes.Path star && saved) star.Fill = star.Stroke;
            AutomationProperties.SetName(favorite, saved
                ? L.T("Aus Favoriten entfernen", "Remove from favorites")
                : L.T("Zu Favoriten hinzufügen", "Add to favorites"));
        }

        internal void OnFavoriteClick(object? sender, RoutedEventArgs e)
        {
            // Marks the click handled so it does not bubble on to handlers outside the button.
            e.Handled = true;
            // The toggle refreshes the watch state, which redraws the star and the page's list.
            owner.owner.Run(() => owner.owner.ToggleFavoriteWithUndoAsync(channel!));
        }

        internal IReadOnlyList<MenuItem> Menu() => owner.ChannelMenu(channel!);
    }

    /// <summary>One channel-list chip above the list.</summary>
    private sealed class ListChipScope
    {
        public LiveScope owner;
        public string id;
        public ToggleButton chip;

        /// <summary>
        /// Makes this list the shown one, re-renders the chips so the checked state moves, and
        /// reloads the channels.
        /// </summary>
        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            owner.state.List = id;
            owner.RenderLists();
            owner.RefreshChannels();
        }
    }

    /// <summary>A channel's picon; the tint callback receives the logo's ambient colour once read.</summary>
    private Control ChannelLogo(BriroRa.Core.CatalogItem channel, double width, double height, double radius, Action<Color>? tint = null)
    {
        var picon = new ChannelPicon(channel.Poster, channel.DisplayName, width, height, radius);
        // The tint callback is attached only when one is given.
        if (tint is not null) picon.Tinted += tint;
        return picon;
    }

    /// <summary>The drag handle of a channel row.</summary>
    private static Border LiveGrip()
    {
        // The transparent background makes the whole 14-pixel strip take the pointer, not just the
        // glyph.
        var grip = new Border
        {
            Width = 14, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeNorthSouth),
            Child = Ui.Text("⋮", 16, Ui.TextTertiary)
        };
        grip.Classes.Add("live-grip");
        return grip;
    }

    /// <summary>
    /// Tab and newline separate the fields, matching how RenderLists joins signatures.
    /// </summary>
    private static string ChannelListSignature(ChannelList list) => list.Id + "\t" + list.Name;

    private static (string Id, string Label) ChannelListChip(ChannelList list) => (list.Id, list.Name);

    /// <summary>Rename and delete (with undo) on a channel-list chip's context menu.</summary>
    private void AttachChannelListMenu(Control chip, ProfileStore profile, ChannelList list, Action<string> deleted)
    {
        var menu = new ContextMenu();
        // The lists are redrawn only when the rename dialog returns a result.
        menu.Items.Add(MenuAction(L.T("Umbenennen …", "Rename …"), async () =>
        {
            if (await ChannelListDialogAsync(list) is not null) RefreshLiveLists();
        }, "edit"));
        menu.Items.Add(MenuAction(L.T("Liste löschen", "Delete list"), async () =>
        {
            var removed = await profile.RemoveChannelListAsync(list.Id);
            // Stops when nothing was removed, or when the active profile changed during the await,
            // so another profile's page is not redrawn.
            if (removed is null || !ReferenceEquals(profile, _profile)) return;
            deleted(list.Id);
            RefreshLiveLists();
            NotifyUndo(L.T($"„{list.Name}“ gelöscht.", $"“{list.Name}” deleted."), async () =>
            {
                // Undo restores the removed list but redraws only if the same profile is still
                // active.
                await profile.RestoreChannelListAsync(removed);
                if (ReferenceEquals(profile, _profile)) RefreshLiveLists();
            });
        }, "remove", true));
        chip.ContextMenu = menu;
    }

    /// <summary>
    /// A channel dragged by its grip drops before the row under the pointer; a line on the overlay
    /// marks the gap while dragging.
    /// </summary>
    private void AttachChannelReorder(ListBox list, Canvas layer, Func<bool> enabled, Func<BriroRa.Core.CatalogItem, BriroRa.Core.CatalogItem?, Task> move)
    {
        // Wires pointer handlers that drag a channel by its grip. They use the tunnel route, so
        // they run before the list's own pointer handling.
        var reorder = new ChannelReorder(list, layer, this, enabled, move);
        list.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // A drag starts only when reordering is enabled, the press hit a handle, and that
            // element's data is a catalog item. Capturing the pointer keeps move and release
            // events coming when it leaves the row.
            if (!enabled() || !IsLaneHandle(e.Source) || (e.Source as StyledElement)?.DataContext is not BriroRa.Core.CatalogItem item) return;
            var start = e.GetPosition(layer);
            reorder.drag = new ChannelDrag { Item = item, Start = start, GrabOffset = 0, Left = 0, PointerY = start.Y };
            e.Pointer.Capture(list);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        list.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (reorder.drag is not { } drag) return;
            drag.PointerY = e.GetPosition(layer).Y;
            (drag.Before, var y) = reorder.Insertion(drag.PointerY);
            drag.Moves = reorder.Moves(drag.Item, drag.Before);
            // The line is created once and re-added after the layer is cleared; it is hidden when
            // the drop would move nothing.
            reorder.line ??= new Border { Height = 2, Background = Ui.Live, IsHitTestVisible = false };
            if (reorder.line.Parent is null) layer.Children.Add(reorder.line);
            reorder.line.Width = layer.Bounds.Width;
            reorder.line.IsVisible = drag.Moves;
            Canvas.SetTop(reorder.line, y);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        list.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (reorder.drag is not { } drag) return;
            // The drag is cleared, the line removed and the pointer released before the move runs.
            // The move runs only when the order changes.
            reorder.drag = null;
            layer.Children.Clear();
            e.Pointer.Capture(null);
            if (drag.Moves) Run(() => move(drag.Item, drag.Before));
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>Redraws the shown live page's list chips and channels.</summary>
    private void RefreshLiveLists()
    {
        // Does nothing unless the live page is shown; otherwise it redraws its chips and channels.
        if (_liveScope is not { } scope) return;
        scope.RenderLists();
        scope.RefreshChannels(false);
    }
}
