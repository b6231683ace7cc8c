/*
 * Builds the Live TV page. It loads the live channel catalog and its categories in parallel,
 * relinks saved channels whose provider ids changed, and then assembles a sidebar with search,
 * filters, list chips, a category picker and a channel list with a drag overlay, next to a viewing
 * area with stage, player host, stream format chips and guide. All page state and handlers sit in
 * one LiveScope, whose control fields are filled only after every control exists; events are wired
 * after that. Browse state survives page loads until the profile object changes. The page ends by
 * showing an empty message, autoplaying a deep-linked channel, or opening the remembered channel
 * without autoplay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BriroRa.Core;
using LibVLCSharp.Shared;
using LibVLC = LibVLCSharp.Shared.LibVLC;
using LibVLCMedia = LibVLCSharp.Shared.Media;
using Vlc = LibVLCSharp.Shared;
using LibVLCSharp.Avalonia;
using AvaloniaPoint = Avalonia.Point;
using AvaloniaVector = Avalonia.Vector;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>The live page shown now; its channel lists redraw after a rename or delete.</summary>
    private LiveScope? _liveScope;

    /// <summary>
    /// Loads and shows the live page. ct is checked after each await, so a cancelled load stops
    /// before it replaces _body. selectId, when given, is matched against channels through
    /// scope.MatchesSelectId and makes the chosen channel autoplay.
    /// </summary>
    private async Task ShowLiveAsync(CancellationToken ct, string? selectId = null)
    {
        int relinked = 0;

        // Both tasks start before either is awaited, so the catalog and category requests overlap.
        // The .Result reads further down cannot block, because WhenAll has completed both tasks.
        var channelsTask = CatalogAsync(MediaKind.Live, ct);
        var catsTask = CategoriesAsync(MediaKind.Live, ct);
        await Task.WhenAll(channelsTask, catsTask);
        ct.ThrowIfCancellationRequested();

        var profile = _profile;
        // This compares references, not content. Any new profile object resets filter, search and
        // category, and seeds the selection from LastLiveChannelKey. The same object keeps the
        // state from earlier visits to the page.
        if (!ReferenceEquals(_liveBrowseProfile, profile))
        {
            _liveBrowseProfile = profile;
            _liveBrowseState = new LiveBrowseState { Selection = profile.Data.LastLiveChannelKey };
        }

        var state = _liveBrowseState;
        var largeText = profile.Data.LargeProgramText;
        // The page's state and handlers live in one scope object, so every control's handler
        // refers to this page load.
        var scope = new LiveScope { owner = this, state = state, profile = profile, largeText = largeText, ct = ct, selectId = selectId };
        // Set before any control is built, so the window's other code reaches this load's scope
        // rather than one from an earlier load.
        _liveScope = scope;
        // Only channels that pass IsVisibleContent count anywhere on the page. The ordinal key set
        // gives exact, case-sensitive membership tests.
        var channels = channelsTask.Result.Where(IsVisibleContent).ToArray();
        var channelKeys = channels.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        // An empty catalog skips relinking, so relinked stays 0 and no notice appears.
        if (channels.Length > 0)
        {
            relinked = await profile.RelinkChannelsAsync(channels);
            if (relinked > 0)
            {
                // Singular and plural wording are chosen by count. With relinked = 3 the notice
                // reads "3 saved channels got new ids…".
                Notify(relinked == 1
                    ? L.T("Ein gespeicherter Sender hat beim Anbieter eine neue Kennung und wurde automatisch neu verknüpft.",
                        "A saved channel got a new id from your provider and was relinked automatically.")
                    : L.T($"{relinked} gespeicherte Sender haben beim Anbieter neue Kennungen und wurden automatisch neu verknüpft.",
                        $"{relinked} saved channels got new ids from your provider and were relinked automatically."));
            }
        }
        ct.ThrowIfCancellationRequested();

        // Count from the full catalog so labels do not jump while the user searches.
        var categoryCounts = channels
            .GroupBy(c => c.CategoryId)
            .ToDictionary(g => g.Key, g => g.Count());
        // A category stays in the picker only if at least one visible channel uses it. With
        // channels in A (2) and B (1), a category C with none is dropped, and its label would
        // otherwise show 0.
        var categoriesList = VisibleCategories(catsTask.Result).Where(c => categoryCounts.ContainsKey(c.Id)).ToArray();
        // An empty Category means no category narrowing. The check therefore runs only when a
        // group is remembered.
        if (state.Category.Length > 0 && !categoriesList.Any(c => c.Id == state.Category))
        {
            // The remembered group is gone from the list now offered. Forget
            // it silently and show every channel, stating nothing.
            state.Category = "";
        }
        // The category handler is assigned further down; a choice made before that only updates
        // state.
        scope.filterCategory = () => { };
        // The picker reads the current category through scope.SelectedCategory and reports picks
        // through scope.SelectCategory. The Selector, Shortcuts and Browser it returns are placed
        // in the sidebar below.
        var categories = BuildLiveCategoryPicker(profile, categoriesList, categoryCounts,
            scope.SelectedCategory, scope.SelectCategory);

        var search = new TextBox
        {
            Name = "LiveSearch",
            Text = state.Search,
            Watermark = L.T("Sender suchen …", "Search channels …")
        };
        AutomationProperties.SetName(search, L.T("Sender suchen", "Search channels"));
        Control searchField = Ui.SearchField(search);
        var field = searchField as Border;
        // The field is restyled only when Ui.SearchField returns a Border. Its colours depend on
        // NavigationPreferences.NewDesign, and the resting border brush comes back whenever the
        // box loses focus.
        if (field is not null)
        {
            var rest = NavigationPreferences.NewDesign ? Brush.Parse("#1FFFFFFF") : Brushes.Transparent;
            field.Background = NavigationPreferences.NewDesign ? Brush.Parse("#12FFFFFF") : Ui.Surface;
            field.BorderBrush = rest;
            search.LostFocus += (_, _) => field.BorderBrush = rest;
        }

        // filters and filterKeys are parallel arrays. The button at index i sets state.Filter to
        // filterKeys[i] in the loop further down, so their order must match.
        ToggleButton[] filters =
        [
            new ToggleButton { Name = "LiveFilterAll", Content = L.T("Alle", "All") },
            new ToggleButton { Name = "LiveFilterFavorites", Content = L.T("Meine Sender", "My channels") },
            new ToggleButton { Name = "LiveFilterRecent", Content = L.T("Zuletzt gesehen", "Recently watched") }
        ];
        string[] filterKeys = ["all", "favorites", "recent"];
        var filterRail = LiveKit.Segments(true, filters);
        foreach (var filter in filters)
        {
            // The screen-reader name is taken from each button's visible text.
            AutomationProperties.SetName(filter, filter.Content?.ToString());
        }
        var listRow = Ui.Row(6);
        var listRail = LiveKit.ChipRail(listRow);
        listRail.Name = "LiveLists";
        AutomationProperties.SetName(listRail, L.T("Senderlisten", "Channel lists"));
        // Automatic scrolling to the selection is off. Scrolling happens explicitly through
        // ScrollIntoView for deep links and through RestoreScroll after layout.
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
        list.ItemTemplate = new FuncDataTemplate<CatalogItem>(scope.ChannelItem);

        var noChannels = Ui.Text(L.T("Keine Sender gefunden. Ändere die Suche oder Kategorie.", "No channels found. Try another search or category."), 13, Ui.TextSecondary);
        noChannels.IsVisible = false;
        var recentLabel = Ui.Text(L.T("Zuletzt gesehene Sender", "Recently watched channels"), 12, Ui.TextSecondary, FontWeight.SemiBold);
        var clearRecent = Ui.Button(L.T("Liste leeren", "Clear list"), "remove");
        clearRecent.Name = "LiveClearRecent";
        clearRecent.Padding = new Thickness(8, 4);
        clearRecent.FontSize = 12;
        clearRecent.MinHeight = 0;
        // The label fills the first column and the clear button sits at its natural width on the
        // right. The bar stays hidden until the scope shows it.
        var recentBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 10, 0, 0),
            IsVisible = false
        };
        recentBar.Children.Add(recentLabel);
        Grid.SetColumn(clearRecent, 1);
        recentBar.Children.Add(clearRecent);
        var missingText = Ui.Text("", 13, Ui.TextPrimary, FontWeight.SemiBold);
        missingText.MaxLines = 1;
        missingText.TextTrimming = TextTrimming.CharacterEllipsis;
        // Three columns hold the warning icon, the single-line message and the "Review" label. The
        // message text is filled later through scope.missingText.
        var missingContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        missingContent.Children.Add(Ui.Icon("warning", Quiet.Warn));
        Grid.SetColumn(missingText, 1);
        missingContent.Children.Add(missingText);
        var missingReview = Ui.Text(L.T("Prüfen", "Review"), 13, Ui.TextSecondary, FontWeight.SemiBold);
        Grid.SetColumn(missingReview, 2);
        missingContent.Children.Add(missingReview);
        var missingBar = new Button
        {
            Name = "LiveMissingChannels",
            Content = missingContent,
            IsVisible = false,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        missingBar.Classes.Add("live-notice");
        var sortHint = Ui.Text(L.T("Ohne Suche und Kategorie kannst du die Reihenfolge per Ziehen ändern.", "Clear the search and category to drag channels into order."), 12, Ui.TextSecondary);
        sortHint.Name = "LiveSortHint";
        sortHint.Margin = new Thickness(4, 10, 0, 0);
        sortHint.IsVisible = false;

        var filtersBlock = Ui.Stack(0, recentBar, missingBar, sortHint);

        // Rows hold, in order, the stacked controls, filtersBlock, the no-channels text, and the
        // list, which takes the remaining height. categories.Browser spans all four rows, so it
        // overlays the whole sidebar.
        var sidebar = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        sidebar.Children.Add(Ui.Stack(10, searchField, filterRail, listRail, categories.Selector, categories.Shortcuts));
        Grid.SetRow(filtersBlock, 1);
        sidebar.Children.Add(filtersBlock);
        // The drag layer overlays, but is invisible to hit testing, so rows
        // under the list keep receiving clicks and drags.
        var dragLayer = new Canvas { Name = "LiveDragLayer", IsHitTestVisible = false, ClipToBounds = true };
        // The list and the drag canvas share one grid cell, so the canvas covers the list exactly.
        var listStack = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        listStack.Children.Add(list);
        listStack.Children.Add(dragLayer);
        Grid.SetRow(noChannels, 2);
        sidebar.Children.Add(noChannels);
        Grid.SetRow(listStack, 3);
        sidebar.Children.Add(listStack);
        Grid.SetRowSpan(categories.Browser, 4);
        sidebar.Children.Add(categories.Browser);

        var playerHost = new ContentControl
        {
            Name = "LivePlayerHost",
            IsVisible = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // Kept in a window field so that code outside this method can reach the current page's
        // player host.
        _livePlayerHost = playerHost;

        // The initial chip state mirrors the window's current _liveFormat. Clicks are handled by
        // scope.OnMpegTsClick and scope.OnHlsClick.
        var mpegTs = new ToggleButton { Content = "MPEG-TS", IsChecked = _liveFormat == LiveStreamFormat.MpegTs };
        var hls = new ToggleButton { Content = "HLS", IsChecked = _liveFormat == LiveStreamFormat.Hls };
        mpegTs.Classes.Add("chip");
        hls.Classes.Add("chip");
        AutomationProperties.SetName(mpegTs, "MPEG-TS");
        AutomationProperties.SetName(hls, "HLS");
        var formatNote = Ui.Text("", 12, Ui.TextSecondary);
        var formats = Ui.Row(8, Ui.Text(L.T("Streamformat", "Stream format"), 12, Ui.TextSecondary), mpegTs, hls, formatNote);
        formats.Name = "LiveStreamFormats";
        formats.IsVisible = false;
        formats.HorizontalAlignment = HorizontalAlignment.Right;

        var guide = new ContentControl { Name = "LiveGuide" };
        var stage = new ContentControl { Name = "LiveStageHost" };
        // Stage and player host go in row 0, which starts at zero height. The format row sizes to
        // its content, and the guide fills the rest.
        var viewing = new Grid
        {
            RowDefinitions = new RowDefinitions("0,Auto,*"),
            RowSpacing = 0
        };
        viewing.Children.Add(stage);
        viewing.Children.Add(playerHost);
        Grid.SetRow(formats, 1);
        viewing.Children.Add(formats);
        Grid.SetRow(guide, 2);
        viewing.Children.Add(guide);

        playerHost.PropertyChanged += scope.OnPlayerHostChanged;
        // A player leaving the host while in fullscreen gives the page its layout back.
        playerHost.PropertyChanged += (_, change) =>
        {
            if (change.Property == ContentControl.ContentProperty && change.NewValue is null && scope.fullscreen)
                scope.SetFullscreen(false);
        };
        // The width is formatted with the invariant culture because the grid definition string
        // uses commas as separators. A width of 340.5 under a German culture would otherwise
        // become "340,5", which is two columns. The fixed 22 column between the sidebar and the
        // viewing area is kept for the splitter.
        var sidebarWidth = LiveSidebarWidth(profile);
        var columns = new Grid
        {
            Name = "LiveColumns",
            ColumnDefinitions = new ColumnDefinitions($"{sidebarWidth.ToString(CultureInfo.InvariantCulture)},22,*")
        };
        // The sidebar width stays between LiveSidebarMinimum and LiveSidebarMaximum, however it
        // was saved, and the viewing column never drops below 420.
        columns.ColumnDefinitions[0].MinWidth = LiveSidebarMinimum;
        columns.ColumnDefinitions[0].MaxWidth = LiveSidebarMaximum;
        columns.ColumnDefinitions[2].MinWidth = 420;
        columns.Children.Add(sidebar);
        var splitter = LiveSidebarSplitter(columns, profile);
        Grid.SetColumn(viewing, 2);
        columns.Children.Add(viewing);

        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(32, 20, 32, 24) };
        LiveKit.Attach(page);
        var viewList = new ToggleButton { Name = "LiveViewList", Content = L.T("Liste", "List") };
        var viewGuide = new ToggleButton { Name = "LiveViewGuide", Content = L.T("Guide", "Guide") };
        AutomationProperties.SetName(viewList, L.T("Senderliste", "Channel list"));
        AutomationProperties.SetName(viewGuide, L.T("TV-Guide", "TV guide"));
        var viewChips = LiveKit.Segments(viewList, viewGuide);
        viewChips.VerticalAlignment = VerticalAlignment.Center;
        viewChips.Margin = new Thickness(18, 0, 0, 0);
        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), Margin = new Thickness(0, 0, 0, 18) };
        title.Children.Add(Ui.Text("Live TV", 30, Ui.TextPrimary, FontWeight.Bold));
        Grid.SetColumn(viewChips, 1);
        title.Children.Add(viewChips);
        // The timeline shares row 1 with the columns and starts hidden. ApplyViewMode and the
        // scope decide which of the two is visible.
        var timelineHost = new ContentControl { Name = "LiveTimelineHost", IsVisible = false };
        page.Children.Add(title);
        Grid.SetRow(columns, 1);
        page.Children.Add(columns);
        Grid.SetRow(timelineHost, 1);
        page.Children.Add(timelineHost);
        // Replacing _body's content takes the previous page out of the visual tree. That raises
        // the detach handler of the earlier load's scope.
        _body.Content = page;

        // The scope's control fields are filled only here, after every control exists. The
        // handlers wired below read these fields, so this block must come before them.
        scope.categoryCounts = categoryCounts; scope.field = field!; scope.playerHost = playerHost;
        scope.formats = formats; scope.stage = stage; scope.viewing = viewing; scope.mpegTs = mpegTs; scope.hls = hls;
        scope.formatNote = formatNote; scope.title = title; scope.sidebar = sidebar; scope.guide = guide;
        scope.columns = columns; scope.sidebarWidth = sidebarWidth; scope.splitter = splitter; scope.page = page;
        scope.list = list; scope.channels = channels; scope.search = search; scope.listRow = listRow;
        scope.listRail = listRail; scope.channelKeys = channelKeys; scope.missingBar = missingBar;
        scope.missingText = missingText; scope.sortHint = sortHint; scope.noChannels = noChannels;
        scope.recentBar = recentBar; scope.filters = filters; scope.filterKeys = filterKeys;
        scope.categories = categories; scope.clearRecent = clearRecent; scope.timelineHost = timelineHost;
        scope.viewList = viewList; scope.viewGuide = viewGuide; scope.channelMenu = scope.ChannelMenu;
        scope.liveControls = LiveControlsFor(scope.VisibleChannels, scope.SelectChannel);
        page.DetachedFromVisualTree += scope.OnPageDetached;
        // A drag reorders only when scope.IsReorderable allows it, and each drop goes through
        // scope.MoveAsync.
        AttachChannelReorder(list, dragLayer, scope.IsReorderable, scope.MoveAsync);
        missingBar.Click += scope.OnMissingClick;
        // Favourites changed elsewhere redraw the list (RefreshWatchState runs the Tag).
        page.Tag = (Action)scope.RefreshAll;
        for (var i = 0; i < filters.Length; i++)
        {
            // A local copy per pass, so each click handler keeps its own filter key.
            var key = filterKeys[i];
            // Picking a filter clears search and category. The new filter therefore starts from
            // the full list instead of intersecting with old narrowing.
            filters[i].Click += (_, _) =>
            {
                state.Filter = key;
                search.Text = "";
                state.Category = "";
                scope.RenderLists();
                scope.RefreshFromTop();
            };
        }
        // From here on a category pick refreshes the list from the top, instead of only updating
        // state.
        scope.filterCategory = scope.RefreshFromTop;
        // Typing in the search box refreshes the list through a debounce tied to the page, not on
        // every keystroke.
        Ui.Debounce(search, page, scope.RefreshFromTop);
        clearRecent.Click += scope.OnClearRecentClick;
        mpegTs.Click += scope.OnMpegTsClick;
        hls.Click += scope.OnHlsClick;
        list.SelectionChanged += scope.OnSelectionChanged;
        // Tunnel routing runs the press before the ListBox changes the selection; the release is
        // subscribed with handledEventsToo because the list marks releases as handled.
        list.AddHandler(InputElement.PointerPressedEvent, scope.OnPointerPressed, RoutingStrategies.Tunnel);
        list.AddHandler(InputElement.PointerReleasedEvent, scope.OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        list.KeyDown += scope.OnKeyDown;
        viewList.Click += scope.OnListViewClick;
        viewGuide.Click += scope.OnGuideViewClick;

        // The initial render builds the list chips, fills the channel list without running
        // selection handling, and then shows either list or guide.
        scope.RenderLists();
        scope.RefreshChannels(false);
        scope.ApplyViewMode();
        // Restoring waits for Loaded priority, once layout exists, so the list's scroll viewer is
        // there.
        Dispatcher.UIThread.Post(scope.RestoreScroll, DispatcherPriority.Loaded);
        // With no visible channels, the guide shows a message and no channel is selected or
        // played.
        if (channels.Length == 0)
        {
            guide.Content = Ui.Text(L.T("Keine Sender verfügbar. Prüfe deinen Zugang oder die Inhaltsfilter.", "No channels available. Check your account or content filters."), 16, Ui.TextSecondary);
        }
        else if (selectId is not null)
        {
            // A deep link carries only the provider id. If no channel matches, the first channel
            // opens rather than nothing, and this path always autoplays.
            var selected = channels.FirstOrDefault(scope.MatchesSelectId) ?? channels.First();
            // All narrowing is cleared and list view is forced, so the deep-linked channel is in
            // the visible list before it is scrolled to and played.
            state.Filter = "all";
            state.Selection = selected.Key;
            state.Guide = false;
            search.Text = "";
            state.Category = "";
            scope.ApplyViewMode();
            scope.RefreshChannels();
            // This explicit scroll is needed because automatic scrolling to the selection is off
            // on the list.
            list.ScrollIntoView(selected);
            await scope.Select(selected, true);
        }
        else
        {
            // Without a deep link, the remembered selection is restored, or the first channel if
            // that key is gone. RefreshChannels selects it with selection handling suppressed, so
            // the channel then opens once, without autoplay.
            var selected = channels.FirstOrDefault(scope.MatchesSelection) ?? channels.First();
            // The fallback key is stored, so the next visit restores this channel. An unmatched
            // remembered key would otherwise stay in state.
            state.Selection = selected.Key;
            scope.RefreshChannels(false);
            await scope.Select(selected, false);
        }
    }
}
