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
using AvaloniaApp = Avalonia.Application;
using LibVLCSharp.Avalonia;
using AvaloniaPoint = Avalonia.Point;
using AvaloniaVector = Avalonia.Vector;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task ShowLiveAsync(CancellationToken ct, string? selectId = null)
    {
        int relinked = 0;

        // Channels and categories load in parallel. Cancellation is checked only after both
        // finish, so a stale load never builds the page.
        var channelsTask = CatalogAsync(MediaKind.Live, ct);
        var catsTask = CategoriesAsync(MediaKind.Live, ct);
        await Task.WhenAll(channelsTask, catsTask);
        ct.ThrowIfCancellationRequested();

        var profile = _profile;
        // Browse state is per profile and is compared by reference. A new profile object resets
        // search, filter and category, and seeds the selection from the last channel saved for
        // that profile. Reloading the same profile keeps the user's place.
        if (!ReferenceEquals(_liveBrowseProfile, profile))
        {
            _liveBrowseProfile = profile;
            _liveBrowseState = new LiveBrowseState { Selection = profile.Data.LastLiveChannelKey };
        }

        var state = _liveBrowseState;
        var largeText = profile.Data.LargeProgramText;
        // The key set is built from visible channels only, after content filtering, so hidden
        // channels never count as present.
        var channels = channelsTask.Result.Where(IsVisibleContent).ToArray();
        var channelKeys = channels.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        // Relinking is skipped on an empty catalog. An empty result would otherwise look as if
        // every saved channel had disappeared.
        if (channels.Length > 0)
        {
            relinked = await profile.RelinkChannelsAsync(channels);
            if (relinked > 0)
            {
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
        // Groups with no visible channel are dropped, so the picker never offers a group that
        // would show an empty list.
        var categoriesList = VisibleCategories(catsTask.Result).Where(c => categoryCounts.ContainsKey(c.Id)).ToArray();
        if (state.Category.Length > 0 && !categoriesList.Any(c => c.Id == state.Category))
        {
            // The remembered group is gone from the list now offered. Forget
            // it silently and show every channel, stating nothing.
            state.Category = "";
        }
        // This starts as a no-op because the picker and row templates capture it before the real
        // handler is assigned further down. Category changes made before that assignment only
        // update state.
        Action filterCategory = () => { };
        var categories = BuildLiveCategoryPicker(profile, categoriesList, categoryCounts,
            () => state.Category,
            id =>
            {
                state.Category = id;
                filterCategory();
            });

        var search = new TextBox
        {
            Name = "LiveSearch",
            Text = state.Search,
            Watermark = L.T("Sender suchen …", "Search channels …")
        };
        AutomationProperties.SetName(search, L.T("Sender suchen", "Search channels"));
        Control searchField = Ui.SearchField(search);
        var field = searchField as Border;
        if (field is not null)
        {
            var rest = NavigationPreferences.NewDesign ? Brush.Parse("#1FFFFFFF") : Brushes.Transparent;
            field.Background = NavigationPreferences.NewDesign ? Brush.Parse("#12FFFFFF") : Ui.Surface;
            field.BorderBrush = rest;
            search.LostFocus += (_, _) => field.BorderBrush = rest;
        }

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
            AutomationProperties.SetName(filter, filter.Content?.ToString());
        }
        var listRow = Ui.Row(6);
        var listRail = LiveKit.ChipRail(listRow);
        listRail.Name = "LiveLists";
        AutomationProperties.SetName(listRail, L.T("Senderlisten", "Channel lists"));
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
        // This is a placeholder until LiveChannelMenu is assigned. Each "…" button reads the
        // variable at click time, so rows built earlier still get the real menu. An empty menu
        // opens nothing.
        Func<CatalogItem, IReadOnlyList<MenuItem>> channelMenu = _ => Array.Empty<MenuItem>();
        list.ItemTemplate = new FuncDataTemplate<CatalogItem>((c, _) =>
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 8 };
            var name = c.Number > 0 ? $"{c.Number}  {c.Name}" : c.Name;
            var number = Ui.Logo(c, 36);
            number.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(number);
            row.Add(Ui.Text(name, 14, Ui.TextPrimary, FontWeight.Medium), 1);
            row.Add(Ui.Text(LiveChannelGroupCatcher(c, profile, channels, categoryCounts, _ => filterCategory()), 12, Ui.TextSecondary), 2, HorizontalAlignment.Right);
            var more = new Button
            {
                Content = Ui.Text("…", 14, Ui.TextSecondary),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 0),
                CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false,
                Tag = c
            };
            more.Click += (_, _) =>
            {
                var items = channelMenu(c);
                if (items.Count > 0)
                {
                    var menu = new ContextMenu();
                    foreach (var item in items) menu.Items.Add(item);
                    menu.Open(more);
                }
            };
            row.Add(more, 3);
            return row;
        });

        var noChannels = Ui.Text(L.T("Keine Sender gefunden. Ändere die Suche oder Kategorie.", "No channels found. Try another search or category."), 13, Ui.TextSecondary);
        noChannels.IsVisible = false;
        var recentLabel = Ui.Text(L.T("Zuletzt gesehene Sender", "Recently watched channels"), 12, Ui.TextSecondary, FontWeight.SemiBold);
        var clearRecent = Ui.Button(L.T("Liste leeren", "Clear list"), "remove");
        clearRecent.Name = "LiveClearRecent";
        clearRecent.Padding = new Thickness(8, 4);
        clearRecent.FontSize = 12;
        clearRecent.MinHeight = 0;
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

        var sidebar = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        sidebar.Children.Add(Ui.Stack(10, searchField, filterRail, listRail, categories.Selector, categories.Shortcuts));
        Grid.SetRow(filtersBlock, 1);
        sidebar.Children.Add(filtersBlock);
        // The drag layer overlays, but is invisible to hit testing, so rows
        // under the list keep receiving clicks and drags.
        var dragLayer = new Canvas { Name = "LiveDragLayer", IsHitTestVisible = false, ClipToBounds = true };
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
        _livePlayerHost = playerHost;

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
        // The first row has height 0. The stage and player host sit in it, and their visibility
        // drives the guide layout through the IsVisible watcher below.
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

        var starting = false;
        var fullscreen = false;
        playerHost.PropertyChanged += (_, change) =>
        {
            if (change.Property == IsVisibleProperty) UpdateGuideLayout();
        };
        var sidebarWidth = LiveSidebarWidth(profile);
        var columns = new Grid
        {
            Name = "LiveColumns",
            ColumnDefinitions = new ColumnDefinitions($"{sidebarWidth.ToString(CultureInfo.InvariantCulture)},22,*")
        };
        // The stored sidebar width is clamped by the column limits, so an out-of-range saved width
        // cannot squeeze the viewing column below 420.
        columns.ColumnDefinitions[0].MinWidth = LiveSidebarMinimum;
        columns.ColumnDefinitions[0].MaxWidth = LiveSidebarMaximum;
        columns.ColumnDefinitions[2].MinWidth = 420;
        columns.Children.Add(sidebar);
        var splitter = LiveSidebarSplitter(columns, profile);
        Grid.SetColumn(viewing, 2);
        columns.Children.Add(viewing);

        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(32, 20, 32, WallTilt) };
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
        var timelineHost = new ContentControl { Name = "LiveTimelineHost", IsVisible = false };
        page.Children.Add(title);
        Grid.SetRow(columns, 1);
        page.Children.Add(columns);
        Grid.SetRow(timelineHost, 1);
        page.Children.Add(timelineHost);
        _body.Content = page;

        CancellationTokenSource? epgCts = null;
        CancellationTokenSource? channelCts = null;
        CancellationTokenSource? startCts = null;
        CatalogItem? activeChannel = null;
        ScrollViewer? channelScroll = null;
        var suppressSelection = false;
        var liveControls = LiveControlsFor(() => channels,
            channel => Dispatcher.UIThread.Post(() => _ = ShowDetailAsync(channel)));
        // Leaving the page cancels guide, channel and start loads still running, so none of them
        // writes into a page that is no longer shown.
        page.DetachedFromVisualTree += (_, _) =>
        {
            liveControls?.Hide();
            epgCts?.Cancel();
            channelCts?.Cancel();
            startCts?.Cancel();
        };
        var canReorder = false;
        string? listSignature = null;
        AttachChannelReorder(list, dragLayer, () => canReorder, (dragged, over) => ReorderChannelAsync(dragged, over));
        missingBar.Click += async (_, _) => await ShowMissingChannelsAsync();
        channelMenu = LiveChannelMenu;
        // This Tag is overwritten further down, so only the fullscreen-chrome action stays
        // attached to the page.
        page.Tag = (Action)(() => liveControls?.Hide());
        for (var i = 0; i < filters.Length; i++)
        {
            var key = filterKeys[i];
            // Picking a filter clears search, category and selection. The new filter therefore
            // starts from the full list instead of intersecting with old narrowing.
            filters[i].Click += async (_, _) =>
            {
                state.Filter = key;
                state.Selection = null;
                search.Text = "";
                state.Category = "";
                RefreshStructure(false);
                await Refresh();
            };
        }
        // A category change drops the selection, because the selected channel may not be in the
        // new group.
        filterCategory = async () => { state.Selection = null; RefreshStructure(false); await Refresh(); };
        Ui.Debounce(search, page, () => _ = Refresh());
        clearRecent.Click += async (_, _) =>
        {
            var entity = profile.Data;
            await _store.ClearLiveHistoryAsync(entity);
            // After clearing, the page shows the now empty recent filter. It is rebuilt with the
            // same token, so the reload is still cancelled if the page goes away.
            filters[2].IsChecked = true;
            state.Filter = "recent";
            state.Selection = null;
            RefreshStructure(false);
            _ = ShowLiveAsync(ct);
        };
        mpegTs.Click += async (_, _) =>
        {
            // Clicking the format that is already active does nothing, which avoids a needless
            // stream restart.
            if (_liveFormat == LiveStreamFormat.MpegTs) return;
            SelectLiveFormat(LiveStreamFormat.MpegTs);
            await RestartLiveAsync(ct, null);
        };
        hls.Click += async (_, _) =>
        {
            if (_liveFormat == LiveStreamFormat.Hls) return;
            SelectLiveFormat(LiveStreamFormat.Hls);
            await RestartLiveAsync(ct, null);
        };
        string? pressedSelection = null;
        list.SelectionChanged += async (_, _) =>
        {
            if (suppressSelection) return;
            // A pending press means a tunnelled pointer press landed just before this selection
            // change. That change belongs to the press, which may start a drag, so it must not
            // open a channel.
            if (pressedSelection is not null)
            {
                var by = list.SelectedItem as CatalogItem;
                var key = pressedSelection;
                pressedSelection = null;
                // A press on any other row is a click, not a drag. A phantom press on no
                // item—e.g. the initial selection marker—must still leave reorder mode.
                if (by?.Key != key) CancelChannelReorder();
                return;
            }
            if (list.SelectedItem is not CatalogItem channel) return;
            state.Selection = channel.Key;
            await OpenLiveChannelAsync(channel);
        };
        // Pressing reports which row, so selection can ignore the press that
        // will become a drag. Releases tell the two apart.
        list.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (object? __, PointerPressedEventArgs e) =>
        {
            // Tunnel routing runs this before the ListBox changes the selection, so
            // pressedSelection is set when SelectionChanged fires. A press outside any row stores
            // null.
            pressedSelection = e.Source is StyledElement { DataContext: CatalogItem c } ? c.Key : null;
        }, RoutingStrategies.Tunnel);
        list.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (object? __, PointerReleasedEventArgs e) =>
        {
            // A release on a row is left to the reorder logic. A release on the list's own
            // scrollbar must not cancel a drag in progress. Any other release ends reorder mode.
            // handledEventsToo is needed because the ListBox marks these releases handled.
            var source = e.Source as StyledElement;
            bool onRow = source is not null &&
                          source.FindLogicalAncestorOfType<ListBoxItem>() is not null;
            if (onRow) return;
            if (IsOwnScrollbar(e.Source as Avalonia.Visual, list)) return;
            CancelChannelReorder();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        list.KeyDown += (_, key) =>
        {
            if (key.Key != Key.Enter || list.SelectedItem is not CatalogItem channel) return;
            key.Handled = true;
            _ = OpenLiveChannelAsync(channel);
        };
        viewList.Click += (_, _) =>
        {
            // Clicking the active view again does nothing. Switching to the list clears the
            // selection, while switching to the guide keeps it.
            if (ReferenceEquals(_liveView, viewList)) return;
            _liveView = viewList;
            state.View = "list";
            state.Selection = null;
            ApplyLiveView();
            Refresh();
        };
        viewGuide.Click += (_, _) =>
        {
            if (ReferenceEquals(_liveView, viewGuide)) return;
            _liveView = viewGuide;
            state.View = "guide";
            ApplyLiveView();
            LoadGuideAsync();
        };
        page.Tag = (Action)(() =>
        {
            if (page.IsVisible && Player.Media is not null && fullscreen)
                StartFullscreenChrome();
        });

        RefreshStructure(false);
        Refresh();
        // Applying the view waits for Loaded priority, once layout exists, so measurements taken
        // for the guide or list are real.
        Dispatcher.UIThread.Post(() => _ = ApplyLiveViewAsync(), DispatcherPriority.Loaded);
        if (channels.Length == 0)
        {
            guide.Content = Ui.Text(L.T("Keine Sender verfügbar. Prüfe deinen Zugang oder die Inhaltsfilter.", "No channels available. Check your account or content filters."), 16, Ui.TextSecondary);
        }
        else if (selectId is not null)
        {
            // A deep link carries only the provider id, so the match is on the key suffix after
            // the last "|" separator. If no channel matches, the first channel opens rather than
            // nothing, and this path always autoplays.
            var selected = channels.FirstOrDefault(c => c.Key.EndsWith("|" + selectId, StringComparison.Ordinal)) ?? channels.First();
            state.Filter = "all";
            state.Selection = selected.Key;
            search.Text = "";
            state.Category = "";
            RefreshStructure(true);
            list.ScrollIntoView(selected);
            await OpenLiveChannelAsync(selected, autoplay: true);
        }
        else
        {
            // Without a deep link, the remembered selection is restored, or the first channel if
            // that key is gone. The list selection is set with suppressSelection raised so
            // SelectionChanged does not open the channel a second time. The channel then opens
            // without autoplay.
            var selected = channels.FirstOrDefault(c => c.Key == state.Selection) ?? channels.First();
            suppressSelection = true;
            // The item is looked up again in the list's current ItemsSource by key, because the
            // source may have been replaced by filtering and may no longer contain this exact
            // instance.
            list.SelectedItem = (list.ItemsSource as IEnumerable<CatalogItem>)?.FirstOrDefault(c => c.Key == selected.Key);
            suppressSelection = false;
            await OpenLiveChannelAsync(selected, autoplay: false);
        }
    }
}
