/*
 * Builds the Live TV screen. The channel catalog and the categories load in parallel, and the
 * screen is rebuilt from them on each call, while the filter, category, search and selection
 * persist in a browse state object tied to the current profile. A sidebar holds the search, the
 * filter chips, the category picker, the notices and the channel list. Beside it sit the player
 * host, the stream-format chips and the guide. Selecting a channel cancels the previous channel's
 * work through its own token source, saves the choice to the profile, starts playback and then
 * loads that channel's programme guide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    #region Live TV

    /// <summary>
    /// The Live screen: channel list with search, filters and categories, the player, and the
    /// selected channel's guide.
    /// </summary>
    private async Task ShowLiveAsync(CancellationToken ct, string? selectId)
    {
        // Both loads start before either is awaited, so they run concurrently; the token is
        // checked afterwards because the user may have left the screen while waiting.
        var catalogTask = CatalogAsync(MediaKind.Live, ct);
        var categoriesTask = CategoriesAsync(MediaKind.Live, ct);
        await Task.WhenAll(catalogTask, categoriesTask);
        ct.ThrowIfCancellationRequested();
        var profile = _profile;
        // The browse state is recreated only when the profile object itself changes, so it
        // survives reopening the screen under the same profile and starts on that profile's last
        // channel.
        if (!ReferenceEquals(_liveBrowseProfile, profile))
        {
            _liveBrowseProfile = profile;
            _liveBrowseState = new LiveBrowseState { Selection = profile.Data.LastLiveChannelKey };
        }
        var state = _liveBrowseState;
        var largeText = profile.Data.LargeProgramText;
        var channels = catalogTask.Result.Where(IsVisibleContent).ToArray();
        // Ordinal set of the keys in this catalog; the selection handler ignores any item whose
        // key is not in it.
        var channelKeys = channels.Select(channel => channel.Key).ToHashSet(StringComparer.Ordinal);

        // Saved channels whose ids changed at the provider are relinked automatically.
        if (channels.Length > 0)
        {
            // Returns how many saved channels were relinked; a count of 1 selects the singular
            // message and a count above 1 selects the plural one.
            var relinked = await profile.RelinkChannelsAsync(channels);
            if (relinked > 0)
            {
                Notify(L.T(
                    relinked > 1
                        ? $"{relinked} gespeicherte Sender haben beim Anbieter neue Kennungen und wurden automatisch neu verknüpft."
                        : "Ein gespeicherter Sender hat beim Anbieter eine neue Kennung und wurde automatisch neu verknüpft.",
                    relinked > 1
                        ? $"{relinked} saved channels got new ids from your provider and were relinked automatically."
                        : "A saved channel got a new id from your provider and was relinked automatically."));
            }
        }
        ct.ThrowIfCancellationRequested();
        // Counts visible channels per category, so a category with no visible channels is left out
        // of the picker, e.g. counts {news: 12} keep "news" but drop an empty "sports".
        var categoryCounts = channels.GroupBy(c => c.Category).ToDictionary(g => g.Key, g => g.Count());
        var visibleCategories = VisibleCategories(categoriesTask.Result).Where(c => categoryCounts.ContainsKey(c.Id)).ToArray();

        // A saved category that is no longer visible falls back to all channels.
        if (state.Category.Length > 0 && !visibleCategories.Any(c => CategoryId.Equals(c.Id, state.Category)))
            state.Category = "";

        // Starts as a no-op and is replaced further down with an action that clears the category
        // and refreshes the shortcut selection.
        Action filterCategory = () => { };
        // The picker reads and writes the category through these delegates, so it and the channel
        // filter share state.Category.
        var categories = BuildLiveCategoryPicker(profile, visibleCategories, categoryCounts, () => state.Category, id => state.Category = id);

        var search = new TextBox
        {
            Name = "LiveSearch",
            Text = state.Search,
            Watermark = L.T("Sender suchen …", "Search channels …")
        };
        AutomationProperties.SetName(search, L.T("Sender suchen", "Search channels"));
        var searchCard = Ui.SearchField(search);
        var field = searchCard as Border;
        if (field is not null)
        {
            // With the new design the idle border is a faint white and the field a darker tint;
            // otherwise the border is transparent on the theme's surface colour.
            var rest = !NavigationPreferences.NewDesign ? (IBrush)Brushes.Transparent : Brush.Parse("#1FFFFFFF");
            field.Background = !NavigationPreferences.NewDesign ? Ui.Surface : Brush.Parse("#12FFFFFF");
            field.BorderBrush = rest;
            // Restores the idle border colour whenever the search box loses focus.
            search.LostFocus += (_, _) =>
            {
                field.BorderBrush = rest;
            };
        }

        ToggleButton[] filters =
        [
            new() { Name = "LiveFilterAll", Content = L.T("Alle", "All") },
            new() { Name = "LiveFilterFavorites", Content = L.T("Meine Sender", "My channels") },
            new() { Name = "LiveFilterRecent", Content = L.T("Zuletzt gesehen", "Recently watched") }
        ];
        // Parallel to filters by index, so the two arrays must keep the same order.
        string[] filterKeys = ["all", "favorites", "recent"];
        var listTabs = LiveKit.Segments(true, filters);
        foreach (var tab in filters)
            AutomationProperties.SetName(tab, tab.Content?.ToString());

        var listRow = Ui.Row(6);
        var listRail = LiveKit.ChipRail(listRow);
        listRail.Name = "LiveLists";
        AutomationProperties.SetName(listRail, L.T("Senderlisten", "Channel lists"));

        // Automatic scrolling is off; the code scrolls explicitly through ScrollIntoView and
        // ScrollToActiveChannel.
        var list = new ListBox
        {
            Name = "LiveChannelList",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemsSource = channels,
            AutoScrollToSelectedItem = false
        };
        list.Classes.Add("live-channels");
        AutomationProperties.SetName(list, L.T("Sender", "Channels"));
        // Starts empty and is replaced with ChannelContextActions once the page is built.
        Func<CatalogItem, IReadOnlyList<MenuItem>> channelMenu = _ => [];
        list.ItemTemplate = new FuncDataTemplate<CatalogItem>((item, _) => LiveChannelRow(item!));

        var noChannels = Ui.Text(L.T("Keine Sender gefunden. Ändere die Suche oder Kategorie.",
            "No channels found. Try another search or category."), 13, Ui.TextSecondary);
        noChannels.IsVisible = false;

        var recentBar = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new Thickness(4, 10, 0, 0), IsVisible = false };
        var recentTitle = Ui.Text(L.T("Zuletzt gesehene Sender", "Recently watched channels"), 12, Ui.TextSecondary, FontWeight.SemiBold);
        var clearRecent = Ui.Button(L.T("Liste leeren", "Clear list"), "remove", "nav");
        clearRecent.Name = "LiveClearRecent";
        clearRecent.Padding = new Thickness(8, 4);
        clearRecent.FontSize = 12;
        clearRecent.MinHeight = 0;
        recentBar.Children.Add(recentTitle);
        Grid.SetColumn(clearRecent, 1);
        recentBar.Children.Add(clearRecent);

        var missingText = Ui.Text("", 13, Ui.TextPrimary, FontWeight.SemiBold);
        missingText.MaxLines = 1;
        missingText.TextTrimming = TextTrimming.CharacterEllipsis;
        var missingAction = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 10 };
        missingAction.Children.Add(Ui.Icon("warning", Quiet.Warn));
        Grid.SetColumn(missingText, 1);
        missingAction.Children.Add(missingText);
        var missingReview = Ui.Text(L.T("Prüfen", "Review"), 13, Ui.TextSecondary, FontWeight.SemiBold);
        Grid.SetColumn(missingReview, 2);
        missingAction.Children.Add(missingReview);
        var missingBar = new Button { Name = "LiveMissingChannels", Content = missingAction, IsVisible = false,
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        missingBar.Classes.Add("live-notice");

        var sortHint = Ui.Text(L.T("Ohne Suche und Kategorie kannst du die Reihenfolge per Ziehen ändern.", "Clear the search and category to drag channels into order."), 12, Ui.TextSecondary);
        sortHint.Name = "LiveSortHint";
        sortHint.Margin = new Thickness(4, 10, 0, 0);
        sortHint.IsVisible = false;
        var notices = Ui.Stack(0, recentBar, missingBar, sortHint);

        // Sidebar rows: 0 the controls, 1 the notices, 2 the empty-result text, 3 the list area;
        // the category browser spans all four rows.
        var sidebar = new Grid { RowDefinitions = new("Auto,Auto,Auto,*") };
        sidebar.Children.Add(Ui.Stack(10, searchCard, listTabs, listRail, categories.Selector, categories.Shortcuts));
        Grid.SetRow(notices, 1);
        sidebar.Children.Add(notices);

        // A non-capturing overlay above the list (hit-testing off) that draws the floating drag image.
        var dragLayer = new Canvas { Name = "LiveDragLayer", IsHitTestVisible = false, ClipToBounds = true };
        // The list and the drag layer share one grid cell, so the layer is drawn on top of the
        // list.
        var listArea = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        listArea.Children.Add(list);
        listArea.Children.Add(dragLayer);
        Grid.SetRow(noChannels, 2);
        sidebar.Children.Add(noChannels);
        Grid.SetRow(listArea, 3);
        sidebar.Children.Add(listArea);
        Grid.SetRowSpan(categories.Browser, 4);
        sidebar.Children.Add(categories.Browser);

        var playerHost = new ContentControl { Name = "LivePlayerHost", IsVisible = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _livePlayerHost = playerHost;
        // Each chip's initial state mirrors the current _liveFormat.
        var mpegTs = new ToggleButton { Content = "MPEG-TS", IsChecked = _liveFormat == LiveStreamFormat.MpegTs };
        var hls = new ToggleButton { Content = "HLS", IsChecked = _liveFormat == LiveStreamFormat.Hls };
        mpegTs.Classes.Add("chip");
        hls.Classes.Add("chip");
        AutomationProperties.SetName(mpegTs, "MPEG-TS");
        AutomationProperties.SetName(hls, "HLS");
        var formatNote = Ui.Text("", 12, Ui.TextSecondary);
        var formats = Ui.Row(8, Ui.Text(L.T("Streamformat", "Stream format"), 12, Ui.TextSecondary), mpegTs, hls, formatNote);
        formats.Name = "LiveStreamFormats";
        formats.IsVisible = false; // only while a specific channel is chosen
        formats.HorizontalAlignment = HorizontalAlignment.Right;

        var guide = new ContentControl { Name = "LiveGuide" };
        var stage = new ContentControl { Name = "LiveStageHost" };
        // Row 0 starts at zero height and holds both the stage and the player host, row 1 holds
        // the format chips, and row 2 holds the guide.
        var viewing = new Grid
        {
            RowDefinitions = new("0,Auto,*"),
            RowSpacing = 0
        };
        viewing.Children.Add(stage);
        viewing.Children.Add(playerHost);
        Grid.SetRow(formats, 1);
        viewing.Children.Add(formats);
        Grid.SetRow(guide, 2);
        viewing.Children.Add(guide);

        // Local flags captured by the handlers and local functions; fullscreen decides where the
        // guide is placed after a channel starts.
        var starting = false;
        var fullscreen = false;
        playerHost.PropertyChanged += OnHostPropertyChanged;
        var sidebarWidth = LiveSidebarWidth(profile);
        // Invariant culture keeps the decimal point a dot; in a German culture 340.5 would print
        // as "340,5" and break the column definition string.
        var columns = new Grid
        {
            Name = "LiveColumns",
            ColumnDefinitions = new($"{sidebarWidth.ToString(CultureInfo.InvariantCulture)},22,*")
        };
        columns.ColumnDefinitions[0].MinWidth = LiveSidebarMinimum;
        columns.ColumnDefinitions[0].MaxWidth = LiveSidebarMaximum;
        columns.ColumnDefinitions[2].MinWidth = 420;
        columns.Children.Add(sidebar);
        var splitter = LiveSidebarSplitter(columns, profile);
        Grid.SetColumn(viewing, 2);
        columns.Children.Add(viewing);

        var page = new Grid
        {
            RowDefinitions = new("Auto,*"),
            Margin = new Thickness(32, 20, 32, WallTilt)
        };
        LiveKit.Attach(page);
        // List / Guide is the standard two-tab switcher.
        var viewList = new ToggleButton { Name = "LiveViewList", Content = L.T("Liste", "List") };
        var viewGuide = new ToggleButton { Name = "LiveViewGuide", Content = L.T("Guide", "Guide") };
        AutomationProperties.SetName(viewList, L.T("Senderliste", "Channel list"));
        AutomationProperties.SetName(viewGuide, L.T("TV-Guide", "TV guide"));
        var viewTabs = LiveKit.Segments(viewList, viewGuide);
        viewTabs.VerticalAlignment = VerticalAlignment.Center;
        viewTabs.Margin = new Thickness(18, 0, 0, 0);
        var title = new Grid
        {
            ColumnDefinitions = new("Auto,Auto,*"),
            Margin = new Thickness(0, 0, 0, 18)
        };
        title.Children.Add(Ui.Text("Live TV", 30, Ui.TextPrimary, FontWeight.Bold));
        Grid.SetColumn(viewTabs, 1);
        title.Children.Add(viewTabs);
        // Shares row 1 with the columns and stays hidden until it is shown.
        var timelineHost = new ContentControl { Name = "LiveTimelineHost", IsVisible = false };
        page.Children.Add(title);
        Grid.SetRow(columns, 1);
        page.Children.Add(columns);
        Grid.SetRow(timelineHost, 1);
        page.Children.Add(timelineHost);
        _body.Content = page;
        // Per-screen token sources for guide loading, channel switching and startup; replacing one
        // lets its previous work be cancelled.
        CancellationTokenSource? epgCts = null, channelCts = null, startCts = null;
        CatalogItem? activeChannel = null;
        ScrollViewer? channelScroll = null;
        var suppressSelection = false;
        LiveControls? liveControls = null;
        // The list callback reads ItemsSource when it is called, so the controls follow whatever
        // the current filter shows.
        liveControls = LiveControlsFor(() => (IReadOnlyList<CatalogItem>?)list.ItemsSource ?? [], item => Backend.ToggleFavorite(_profile, MediaKind.Live, item));
        page.DetachedFromVisualTree += OnLivePageDetached;

        var canReorder = false;
        string? listSignature = null;
        // Dragging is allowed only when reordering is enabled, the "all" filter is active, the
        // search is null, empty or whitespace, and no category is chosen.
        AttachChannelReorder(list, dragLayer,
            () => Reordering && state.Filter == "all" && search.Text?.Trim().Length is null or 0 && state.Category.Length is 0,
            ReorderChannelAsync);
        missingBar.Click += async (_, _) => await RelinkFromBannerAsync();

        // The right-click menu reflects the channel's current favourite/excluded/hidden state.
        channelMenu = ChannelContextActions;

        page.Tag = new Action(RefreshLiveView);

        // Each filter chip is its own pill; selection retints all three.
        for (var i = 0; i < filters.Length; i++)
        {
            // Copying the key into a per-iteration local keeps each handler on its own filter;
            // capturing i would leave every handler with i == 3 after the loop and index past the
            // end.
            var key = filterKeys[i];
            filters[i].Click += (_, _) =>
            {
                state.Filter = key;
                LiveFilterChanged();
                UpdateLiveFilterButtons();
            };
        }

        filterCategory = () =>
        {
            state.Category = "";
            categories.Shortcuts.RefreshSelection();
        };

        Ui.Debounce(search, page, LiveFilterChanged);
        // Clears the removed favourites, reloads the channels if the list has been populated, then
        // refreshes the favourite banners.
        clearRecent.Click += async (_, _) =>
        {
            await Backend.ClearRemovedLiveFavoritesAsync(_profile);
            if (list.ItemsSource is not null)
                await ReloadChannelsAsync();
            RefreshLiveFavoriteBanners();
        };

        // Each format chip stores its choice in memory and in the profile ("ts" or "hls"), saves,
        // retints both chips and restarts playback without awaiting it.
        mpegTs.Click += (_, _) => { _liveFormat = LiveStreamFormat.MpegTs; _profile.Data.LastLiveStreamFormat = "ts"; _profile.Save(); UpdateFormatButtons(); _ = PlaySelectedChannelAsync(); };
        hls.Click += (_, _) => { _liveFormat = LiveStreamFormat.Hls; _profile.Data.LastLiveStreamFormat = "hls"; _profile.Save(); UpdateFormatButtons(); _ = PlaySelectedChannelAsync(); };

        list.SelectionChanged += async (_, _) =>
        {
            // Ignores selections made while suppressSelection is set, non-channel items, and items
            // not in this screen's catalog.
            if (suppressSelection || list.SelectedItem is not CatalogItem item || !channelKeys.Contains(item.Key)) return;
            // Cancels the previous channel's startup and guide work before any new state is
            // written.
            channelCts?.Cancel();
            ResetLiveStartup();
            _liveStartup.ClearPassword();
            _liveAttemptedPassword = null;
            state.Selection = item.Key;
            _profile.Data.LastLiveChannelKey = item.Key;
            _profile.Save();
            // Each selection gets a fresh token, and every later await checks it, so a newer
            // selection aborts the rest of this one.
            var token = (channelCts = new()).Token;
            SeekSteady = false;

            // Kept so a cancelled start can report the abort for the stream that was playing
            // before.
            var previous = activeChannel?.StreamUrl is string url ? url : null;
            if (activeChannel is not null) UnwatchChannel(activeChannel.StreamUrl);
            // Collapses the stage row if an earlier view had expanded it.
            if (viewing.RowDefinitions![0].Height.Value > 0) viewing.RowDefinitions![0].Height = new(0);
            activeChannel = item;
            UpdateFullscreenState();
            UpdateFormatButtons();

            // A playback-check cancel that did not come from this token ends quietly; a cancel
            // from this token also marks the previous stream as aborted.
            try { await EnsureStartedAsync(item, remember: true, token); }
            catch (PlaybackCheckCanceledException) when (!token.IsCancellationRequested) { return; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { _player.MarkActiveStreamAbort(previous); return; }
            if (token.IsCancellationRequested) return;

            RefreshSelectedButton();
            // In fullscreen the guide moves up to row 1 and spans two rows; otherwise it stays in
            // row 2.
            Grid.SetRow(guide, fullscreen ? 1 : 2);
            Grid.SetRowSpan(guide, fullscreen ? 2 : 1);
            guide.IsVisible = true;

            // Clears the guide first, then loads the saved programme memory; when none exists the
            // EPG is fetched in the background under the same token.
            SetGuideContent(null);
            _programmeMemory = await ProgrammeMemory.LoadForLiveAsync(profile, item);
            if (token.IsCancellationRequested) return;
            if (ReferenceEquals(_programmeMemory, ProgrammeMemory.Empty))
                Prefetch(Backend.EnsureEpgForAsync(item, token), token);
            // The record callback toggles the archive mark, stores the profile and updates only
            // the affected programme's button before passing on to the recording handler.
            guide.Content = _nowView = _snapshotChannel.BuildLocked(_profile, item, async (ch, data) =>
            {
                _snapshotChannel.Toggle(_profile, data, "archive");
                await _profile.StoreAsync();
                // Only the archived programme's button changes; the guide is not rebuilt.
                if (_nowView is not null)
                {
                    var focus = _nowView.Archived;
                    _nowView.SetArchived(focus);
                    _nowView.MarkProgrammeInformed(focus);
                }
                await OnLiveRecordingClickedAsync(ch, data);
            }, programmeData =>
            {
                _snapshotChannel.ShowInformation(_profile, programmeData, _nowView!);
            });

            // A failure that is not a cancellation gets one retry; if the retry also fails, that
            // failure is swallowed and the guide stays as it is.
            try { await SeekEpgForLiveAsync(item, offsetDays: 0, epgProfile: null, archivedOn: null, controls: null, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception) when (!token.IsCancellationRequested)
            { try { await SeekEpgForLiveAsync(item, offsetDays: 0, epgProfile: null, archivedOn: null, controls: null, token); } catch { } }
        };

        CatalogItem? pressedSelection = null;
        // Pressed is caught while tunnelling, before the list handles it; released is caught while
        // bubbling, including events the list already marked handled.
        list.AddHandler(InputElement.PointerPressedEvent, ListPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        list.AddHandler(InputElement.PointerReleasedEvent, ListPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        list.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter && e.Key != Key.Space) return;
            // Enter schedules the activation while Space activates right away; marking the key
            // handled stops the list from also acting on it.
            _ = e.Key == Key.Enter ? ScheduleActivateSelectedChannel()
                                   : ActivateSelectedChannelAsync();
            e.Handled = true;
        };

        viewList.Click += async (_, _) => await SetLiveViewAsync(list: true);
        viewGuide.Click += async (_, _) => await SetLiveViewAsync(list: false);

        // Return to wherever the user was when leaving for another section.
        page.Tag = new Action(() => ScrollToActiveChannel());

        // Applies the saved filter state to the list, then posts the scroll at Loaded priority so
        // it runs after layout has measured the items.
        ApplyLiveFilter(false);
        UpdateLiveFilterButtons();
        Dispatcher.UIThread.Post(() => ScrollToActiveChannel(), DispatcherPriority.Loaded);

        // With no channels the filters are still set up, but the guide shows a message and nothing
        // is played.
        if (channels.Length == 0)
        {
            guide.Content = Ui.Text(L.T("Keine Sender verfügbar. Prüfe deinen Zugang oder die Inhaltsfilter.",
                "No channels available. Check your account or content filters."), 16, Ui.TextSecondary);
            return;
        }

        if (selectId is not null)
        {
            // An unknown requested key falls back to the first channel; the filter, search and
            // category are reset so that channel is sure to appear in the list.
            var requested = channels.FirstOrDefault(c => c.Key == selectId) ?? channels.First();
            state.Filter = "all";
            state.Selection = requested.Key;
            search.Text = "";
            state.Category = "";
            ApplyLiveFilter(true);
            list.ScrollIntoView(requested);
            await EnsureStartedAsync(requested, remember: true);
            return;
        }

        // The saved selection falls back to the first channel when it is no longer in the catalog.
        var selected = channels.FirstOrDefault(c => c.Key == state.Selection) ?? channels.First();
        // Suppression makes the selection handler return early, so playback starts once here with
        // remember: false instead of through the handler.
        suppressSelection = true;
        // The item is taken from the filtered ItemsSource, so the selection stays empty when the
        // current filter hides that channel.
        list.SelectedItem = (list.ItemsSource as IEnumerable<CatalogItem>)?.FirstOrDefault(c => c.Key == selected.Key);
        suppressSelection = false;
        await EnsureStartedAsync(selected, remember: false);

        // Retints both chips to match _liveFormat; it is shared by the chip clicks and the
        // selection handler.
        void UpdateFormatButtons()
        {
            mpegTs.IsChecked = _liveFormat == LiveStreamFormat.MpegTs;
            hls.IsChecked = _liveFormat == LiveStreamFormat.Hls;
        }
    }
    #endregion
}
