/*
 * Builds and maintains the live-channel page: RefreshChannels filters the catalog by category and
 * search term, then narrows and orders it by a saved channel list or by watch recency, and pushes
 * the result into the list, its empty and missing-channel messages, filter toggles and scroll
 * offset. Moves, removals, clearing the recent list and choosing a list all go through the profile
 * store and then call RefreshChannels. Each of them redraws only when `profile` is still
 * `owner._profile`, so an await that finishes after a profile switch leaves the page alone. List
 * and guide view are switched through `state.Guide` and ApplyViewMode. The guide reads the list's
 * current ItemsSource, so it shows whatever the last refresh produced. Small scope classes capture
 * a channel, the shown array and its index for menu actions and undo callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class LiveScope
    {
        // Handlers made once per page and reused on every click.
        public Func<Task>? showMissingHandler, clearRecentHandler, showGuideHandler;

        /// <summary>
        /// Rebuilds the shown channels from `channels` and `state`; with resetScroll false the
        /// current offset is kept (taken from the live ScrollViewer, or from `state.Offset` before
        /// one is found), otherwise the list returns to the top.
        /// </summary>
        internal void RefreshChannels(bool resetScroll = true)
        {
            string category = state.Category;
            string term = search.Text ?? "";
            state.Search = term;
            // A list id the profile no longer resolves falls back to favorites, so the later
            // lookups always have a list to read.
            if (state.List != "favorites" && profile.ChannelList(state.List) == null)
            {
                state.List = "favorites";
            }

            // The "favorites" filter is the saved-list view: it shows favorites or whichever
            // custom list `state.List` names.
            bool savedList = state.Filter == "favorites";
            IReadOnlyList<CatalogItem> saved;
            IEnumerable<CatalogItem> matching;
            CatalogItem[] shown;
            Vector offset;
            int missing;
            string listTitle;
            IReadOnlyList<CatalogItem> t;
            if (!savedList)
            {
                IReadOnlyList<CatalogItem> i = Array.Empty<CatalogItem>();
                t = i;
            }
            else
            {
                t = profile.ChannelsOf(state.List);
            }

            saved = t;
            // Maps each recent key to its first position; Distinct drops repeats so ToDictionary
            // cannot meet a duplicate key. For example, keys [a, b, a] give {a:0, b:1}.
            Dictionary<string, int> recent = profile.Data.RecentLiveChannelKeys.Distinct(StringComparer.Ordinal).Select<string, (string, int)>((string key, int index) => (key, index)).ToDictionary(((string Key, int Index) x) => x.Key, ((string Key, int Index) x) => x.Index);
            // Lazy query: an empty category accepts every category, and the trimmed term is
            // matched case-insensitively as a substring, so an empty or blank term matches every
            // name.
            matching = channels.Where((CatalogItem c) => (category.Length == 0 || c.CategoryId == category) && c.Name.Contains(term.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (savedList)
            {
                // Keeps only catalog channels that are in the saved list and orders them by their
                // position there; saved entries absent from the catalog simply do not appear.
                Dictionary<string, int> order = saved.Select<CatalogItem, (string, int)>((CatalogItem c, int index) => (c.Key, index)).ToDictionary(((string Key, int Index) x) => x.Key, ((string Key, int Index) x) => x.Index, StringComparer.Ordinal);
                matching = from c in matching
                    where order.ContainsKey(c.Key)
                    orderby order[c.Key]
                    select c;
            }

            // Recent view keeps watched channels ordered by recency index, 0 first; Filter holds
            // one value, so this and the saved-list branch never both apply.
            if (state.Filter == "recent")
            {
                matching = from c in matching
                    where recent.ContainsKey(c.Key)
                    orderby recent[c.Key]
                    select c;
            }

            // Materialised once so the comparison, selection, counts and messages below all see
            // the same snapshot.
            shown = matching.ToArray();
            Vector vector2;
            if (!resetScroll)
            {
                ScrollViewer scrollViewer = channelScroll;
                if ((object)scrollViewer == null)
                {
                    vector2 = state.Offset;
                }
                else
                {
                    vector2 = scrollViewer.Offset;
                }
            }
            else
            {
                Vector vector = default(Vector);
                vector2 = vector;
            }

            offset = vector2;
            // Replacing ItemsSource and setting SelectedItem raise SelectionChanged; the flag
            // makes OnSelectionChanged ignore them so a refresh never starts playback, and finally
            // clears it even if an assignment throws.
            suppressSelection = true;
            try
            {
                // The source is swapped only when the sequence differs, which leaves the existing
                // items and their containers untouched on a refresh that changes nothing.
                if (list.ItemsSource is not IEnumerable<CatalogItem> source || !source.SequenceEqual(shown))
                {
                    list.ItemsSource = shown;
                }

                // Selection is restored by key and becomes null when the selected channel is not
                // among those shown.
                list.SelectedItem = shown.FirstOrDefault((CatalogItem c) => c.Key == state.Selection);
            }
            finally
            {
                suppressSelection = false;
            }

            // Reordering needs the unfiltered saved view with at least two rows, so the shown
            // order is the saved order without unavailable entries and the neighbours
            // ChannelMoveScope uses as anchors sit next to each other in the list.
            canReorder = savedList && category.Length == 0 && term.Trim().Length == 0 && shown.Length > 1;
            list.Classes.Set("reorderable", canReorder);
            listRail.IsVisible = savedList;
            if (savedList)
            {
                owner.ScheduleJumpListRefresh();
            }

            // Counts saved entries whose keys the catalog lacks; with an empty catalog every entry
            // would count, so the count stays 0 then.
            missing = savedList && channels.Length != 0 ? saved.Count((CatalogItem c) => !channelKeys.Contains(c.Key)) : 0;
            missingBar.IsVisible = missing > 0;
            // The text is set even while the bar is hidden, and the bar's accessible name is built
            // from it.
            missingText.Text = missing == 1 ? L.T("1 Sender ist nicht mehr verfügbar", "1 channel is no longer available") : L.T($"{missing} Sender sind nicht mehr verfügbar", $"{missing} channels are no longer available");
            AutomationProperties.SetName(missingBar, missingText.Text + ". " + L.T("Prüfen", "Review"));
            // Shown when a saved list has several rows but reordering is off, which here means a
            // category or search term is active.
            sortHint.IsVisible = savedList && !canReorder && shown.Length > 1;
            noChannels.IsVisible = shown.Length == 0;
            recentBar.IsVisible = state.Filter == "recent" && profile.Data.RecentLiveChannelKeys.Count > 0;
            listTitle = ChannelListTitle(profile, state.List);
            // Saved list with no entries: a favorites or named-list hint. Otherwise the recent
            // view with no category or term explains the recent list, and every other empty result
            // gets the generic message.
            noChannels.Text = ((!savedList || saved.Count != 0) ? ((state.Filter == "recent" && category.Length == 0 && term.Length == 0) ? L.T("Hier erscheinen Sender, die du live angesehen hast.", "Channels you have watched live appear here.") : L.T("Keine Sender gefunden. Ändere die Suche, Kategorie oder Ansicht.", "No channels found. Try another search, category or view.")) : ((state.List == "favorites") ? L.T("Noch keine Favoriten. Markiere Sender mit dem Stern.", "No favorites yet. Use a channel’s star to save it.") : L.T("„" + listTitle + "“ ist noch leer. Füge Sender per Rechtsklick hinzu: „Zu Senderliste hinzufügen“.", "“" + listTitle + "” is empty. Add channels with a right-click: “Add to channel list”.")));
            // `filters` and `filterKeys` are parallel arrays; exactly the toggle whose key equals
            // the current filter ends up checked.
            for (int i = 0; i < filters.Length; i++)
            {
                filters[i].IsChecked = state.Filter == filterKeys[i];
            }

            categories.Refresh();
            // The offset is stored and applied last, after the items and visibility have changed.
            state.Offset = offset;
            if (channelScroll != null)
            {
                channelScroll.Offset = offset;
            }
        }

        internal bool IsSelection(CatalogItem c)
        {
            return c.Key == state.Selection;
        }

        internal bool IsMissing(CatalogItem c)
        {
            return !channelKeys.Contains(c.Key);
        }

        /// <summary>
        /// Returns a copy of the current ItemsSource, or an empty array when it is unset or not a
        /// CatalogItem sequence.
        /// </summary>
        internal CatalogItem[] ShownChannels()
        {
            IEnumerable<CatalogItem> source = ((ItemsControl)list).ItemsSource as IEnumerable<CatalogItem>;
            CatalogItem[] obj;
            if (source == null)
            {
                obj = null;
            }
            else
            {
                obj = source.ToArray();
            }

            return obj ?? Array.Empty<CatalogItem>();
        }

        /// <summary>
        /// The list id is read before the await; the page redraws with its scroll kept only when
        /// the store reports a move and the profile has not changed meanwhile.
        /// </summary>
        internal async Task MoveAsync(CatalogItem channel, CatalogItem? before)
        {
            string listId = state.List;
            if (await profile.MoveChannelAsync(listId, channel.Key, before?.Key) && profile == owner._profile)
            {
                RefreshChannels(resetScroll: false);
                owner.ScheduleJumpListRefresh();
            }
        }

        internal bool IsReorderable()
        {
            return canReorder;
        }

        internal void OnMissingClick(object sender, RoutedEventArgs e)
        {
            // The delegate is created on the first click and reused; owner.Run executes the
            // returned task.
            owner.Run(showMissingHandler ?? (showMissingHandler = () => ShowMissingChannelsAsync()));
        }

        internal Task ShowMissingChannelsAsync()
        {
            return owner.MissingChannelsDialogAsync(profile, state.List, channelKeys);
        }

        /// <summary>
        /// Menu entries exist only in the saved-list view and only for a channel currently shown;
        /// otherwise the returned list is empty.
        /// </summary>
        internal IReadOnlyList<MenuItem> ChannelMenu(CatalogItem channel)
        {
            ChannelMoveScope moves = new ChannelMoveScope();
            moves.page = this;
            moves.channel = channel;
            List<MenuItem> items = new List<MenuItem>();
            if (state.Filter != "favorites")
            {
                return items;
            }

            moves.shown = this.ShownChannels();
            moves.index = Array.FindIndex(moves.shown, moves.IsChannel);
            if (moves.index < 0)
            {
                return items;
            }

            // Move entries need reordering enabled; the first row gets no upward moves and the
            // last row no downward ones.
            if (canReorder)
            {
                if (moves.index > 0)
                {
                    items.Add(owner.MenuAction(L.T("An den Anfang", "Move to top"), () => moves.MoveToTopAsync(), "to-top", false));
                    items.Add(owner.MenuAction(L.T("Nach oben", "Move up"), () => moves.MoveUpAsync(), "arrow-up", false));
                }

                if (moves.index < moves.shown.Length - 1)
                {
                    items.Add(owner.MenuAction(L.T("Nach unten", "Move down"), () => moves.MoveDownAsync(), "arrow-down", false));
                    items.Add(owner.MenuAction(L.T("Ans Ende", "Move to bottom"), () => moves.MoveToBottomAsync(), "to-bottom", false));
                }
            }

            // The list id is captured only after the early returns; removal is offered for custom
            // lists only, never for favorites.
            moves.listId = state.List;
            if (moves.listId != "favorites")
            {
                ChannelListRemovalScope removal = new ChannelListRemovalScope();
                removal.moves = moves;
                removal.name = MainWindow.ChannelListTitle(profile, removal.moves.listId);
                items.Add(owner.MenuAction(L.T("Aus „" + removal.name + "“ entfernen", "Remove from “" + removal.name + "”"), () => removal.RemoveChannelAsync(), "remove", true));
            }

            return items;
        }

        internal void RefreshInPlace()
        {
            RefreshChannels(false);
        }

        /// <summary>
        /// RefreshFromTop and RefreshReset both call RefreshChannels with a scroll reset;
        /// RefreshInPlace keeps the offset.
        /// </summary>
        internal void RefreshFromTop()
        {
            RefreshChannels(true);
        }

        internal void RefreshReset()
        {
            RefreshChannels(true);
        }

        internal void OnClearRecentClick(object sender, RoutedEventArgs e)
        {
            owner.Run(clearRecentHandler ?? (clearRecentHandler = () => ClearRecentAsync()));
        }

        /// <summary>
        /// Disables the button while the store clears the list, keeps the removed keys for undo,
        /// and re-enables the button in finally even when clearing fails.
        /// </summary>
        internal async Task ClearRecentAsync()
        {
            clearRecent.IsEnabled = false;
            try
            {
                RecentChannelsUndo undo = new RecentChannelsUndo();
                undo.page = this;
                undo.removed = await profile.ClearRecentLiveChannelsAsync();
                // Redraw and undo offer are skipped if another profile became active during the
                // await.
                if (profile == owner._profile)
                {
                    RefreshChannels();
                    owner.NotifyUndo(L.T("Zuletzt gesehene Sender geleert.", "Recently watched channels cleared."), () => undo.RestoreAsync(), null);
                }
            }
            finally
            {
                clearRecent.IsEnabled = true;
            }
        }

        /// <summary>
        /// Stores the format on the owner and syncs both toggles. Playback of the active channel
        /// restarts only when the format actually changed, using the channel token if one exists
        /// and the page token otherwise.
        /// </summary>
        internal void SetLiveFormat(LiveStreamFormat format)
        {
            CatalogItem channel;
            bool changed = owner._liveFormat != format;
            owner._liveFormat = format;
            mpegTs.IsChecked = format == LiveStreamFormat.MpegTs;
            hls.IsChecked = format == LiveStreamFormat.Hls;
            if (changed && activeChannel != null)
            {
                // Copied to a local so the queued lambda uses this channel even if `activeChannel`
                // changes before it runs.
                channel = activeChannel;
                owner.Run(() => PlaySelected(channel, channelCts?.Token ?? ct));
            }
        }

        internal void OnMpegTsClick(object sender, RoutedEventArgs e)
        {
            SetLiveFormat(LiveStreamFormat.MpegTs);
        }

        internal void OnHlsClick(object sender, RoutedEventArgs e)
        {
            SetLiveFormat(LiveStreamFormat.Hls);
        }

        /// <summary>
        /// Only user-driven selections start playback; changes made during RefreshChannels are
        /// filtered out by `suppressSelection`.
        /// </summary>
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CatalogItem channel;
            if (!suppressSelection)
            {
                channel = list.SelectedItem as CatalogItem;
                if (channel != null)
                {
                    owner.Run(() => Select(channel, true));
                }
            }
        }

        /// <summary>
        /// Remembers the selection at press time so the release handler can tell whether the click
        /// changed it.
        /// </summary>
        internal void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            pressedSelection = list.SelectedItem as CatalogItem;
        }

        /// <summary>
        /// A left click that kept the selection replays the already selected channel, since no
        /// SelectionChanged fires then. It is skipped when that channel's name is already the
        /// playback title, and when the click landed on a button, on a "live-grip" border or
        /// outside any list item.
        /// </summary>
        internal void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            CatalogItem channel;
            if (e.InitialPressMouseButton == MouseButton.Left && (object)pressedSelection == list.SelectedItem)
            {
                channel = list.SelectedItem as CatalogItem;
                if (channel != null && (owner._player == null || owner._player.PlaybackTitle != channel.DisplayName) && e.Source is Visual visual && visual is not Button && !visual.GetVisualAncestors().OfType<Button>().Any()
                    && !visual.GetSelfAndVisualAncestors().OfType<Border>().Any((Border b) => b.Classes.Contains("live-grip")) && (visual is ListBoxItem || visual.GetVisualAncestors().OfType<ListBoxItem>().Any()))
                {
                    owner.Run(() => Select(channel, true));
                }
            }
        }

        /// <summary>
        /// Enter plays the selected channel unless the key came from a button; marking it handled
        /// stops further processing of the key.
        /// </summary>
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            CatalogItem channel;
            if (e.Key == Key.Return && e.Source is not Button)
            {
                channel = list.SelectedItem as CatalogItem;
                if (channel != null)
                {
                    e.Handled = true;
                    owner.Run(() => Select(channel, true));
                }
            }
        }

        /// <summary>
        /// Does nothing in list view; the guide is built from the list's current ItemsSource, so it
        /// shows the same channels, and gets ShiftGuide and OpenFromGuideAsync as callbacks.
        /// </summary>
        internal void RenderGuide()
        {
            if (!state.Guide)
            {
                return;
            }

            IEnumerable<CatalogItem> last = ((ItemsControl)list).ItemsSource as IEnumerable<CatalogItem>;
            CatalogItem[] obj;
            if (last == null)
            {
                obj = null;
            }
            else
            {
                obj = last.ToArray();
            }

            CatalogItem[] channels = obj ?? Array.Empty<CatalogItem>();
            timelineHost.Content = owner.LiveGuide(channels, state.GuideShiftMinutes, ShiftGuide, (CatalogItem channel, EpgEntry? entry) => OpenFromGuideAsync(channel, entry));
        }

        /// <summary>
        /// Null only redraws, 0 returns to now, and any other delta is added and clamped to the
        /// owner's range for the shown channels. For example, a shift of 60, a delta of 120 and a
        /// range of (-180, 120) give 180, clamped to 120.
        /// </summary>
        internal void ShiftGuide(int? delta)
        {
            int? num = delta;
            int num2 = 0;
            if (num.GetValueOrDefault() == num2 & num.HasValue)
            {
                state.GuideShiftMinutes = 0;
            }
            else if (delta.HasValue)
            {
                int deltaValue = delta.GetValueOrDefault();
                (int minimum, int maximum) tuple = owner.GuideShiftRange(((ItemsControl)list).ItemsSource as IEnumerable<CatalogItem> ?? Array.Empty<CatalogItem>());
                int item = tuple.minimum;
                int item2 = tuple.maximum;
                state.GuideShiftMinutes = Math.Clamp(state.GuideShiftMinutes + deltaValue, item, item2);
            }

            RenderGuide();
        }

        /// <summary>
        /// Switches to list view and selects the channel. If the current filters hide it, they are
        /// cleared and the list refreshed from the top. A guide entry plays as catch-up built for
        /// the current UTC time after a non-playing select; with no entry the channel plays live.
        /// </summary>
        internal async Task OpenFromGuideAsync(CatalogItem channel, EpgEntry? entry)
        {
            state.Guide = false;
            state.Selection = channel.Key;
            ApplyViewMode();
            RefreshChannels(resetScroll: false);
            CatalogItem selected = list.SelectedItem as CatalogItem;
            if (selected == null || selected.Key != channel.Key)
            {
                state.Filter = "all";
                search.Text = "";
                state.Category = "";
                RefreshChannels();
            }

            list.ScrollIntoView(channel);
            if (entry != null)
            {
                await Select(channel, false);
                await PlaySelected(channel, channelCts?.Token ?? ct, owner._xc.Catchup(channel, entry, DateTimeOffset.UtcNow));
            }
            else
            {
                await Select(channel, true);
            }
        }

        /// <summary>
        /// Shows either the list columns or the timeline; leaving guide view drops the timeline
        /// content.
        /// </summary>
        internal void ApplyViewMode()
        {
            viewList.IsChecked = !state.Guide;
            viewGuide.IsChecked = state.Guide;
            columns.IsVisible = !state.Guide;
            timelineHost.IsVisible = state.Guide;
            if (state.Guide)
            {
                RenderGuide();
                return;
            }

            timelineHost.Content = null;
        }

        internal void OnListViewClick(object sender, RoutedEventArgs e)
        {
            state.Guide = false;
            ApplyViewMode();
        }

        internal void OnGuideViewClick(object sender, RoutedEventArgs e)
        {
            owner.Run(showGuideHandler ?? (showGuideHandler = () => ShowGuideAsync()));
        }

        /// <summary>
        /// A player docked in this page's host, not in picture-in-picture, is closed before the
        /// guide replaces the view.
        /// </summary>
        internal async Task ShowGuideAsync()
        {
            PlayerView? player = owner._player;
            if (player != null && !player.IsPictureInPicture && playerHost.Content == player)
            {
                await player.ClosePlaybackAsync();
            }

            state.Guide = true;
            ApplyViewMode();
        }

        /// <summary>
        /// Redraws the list with its scroll kept, then the guide from the new ItemsSource.
        /// </summary>
        internal void RefreshAll()
        {
            RefreshChannels(false);
            RenderGuide();
        }

        /// <summary>
        /// Does nothing once the page token is cancelled. It caches the list's inner ScrollViewer
        /// for RefreshChannels, reapplies the saved offset and brings the checked category shortcut
        /// into view.
        /// </summary>
        internal void RestoreScroll()
        {
            if (!ct.IsCancellationRequested)
            {
                channelScroll = list.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
                if (channelScroll != null)
                {
                    channelScroll.Offset = state.Offset;
                }

                ToggleButton toggleButton = categories.Shortcuts.GetLogicalDescendants().OfType<ToggleButton>()
                    .FirstOrDefault((ToggleButton c) => c.IsChecked == true);
                if (toggleButton != null)
                {
                    toggleButton.BringIntoView();
                }
            }
        }

        internal bool MatchesSelectId(CatalogItem c)
        {
            return c.Id == selectId;
        }

        internal bool MatchesSelection(CatalogItem c)
        {
            return c.Key == state.Selection;
        }

        /// <summary>
        /// Switches to the chosen list and refreshes from the top; nothing changes when the dialog
        /// yields no list or the profile changed meanwhile.
        /// </summary>
        internal async Task ChooseChannelListAsync()
        {
            ChannelList? channelList = await owner.ChannelListDialogAsync(null, null);
            if (channelList != null && profile == owner._profile)
            {
                state.List = channelList.Id;
                RefreshChannels();
            }
        }
    }

    /// <summary>The moves and the removal offered by a saved channel's menu.</summary>
    private sealed class ChannelMoveScope
    {
        /// <summary>
        /// Filled by ChannelMenu; `shown` and `index` are the snapshot at menu time, and each move
        /// places `channel` before the anchor it passes, with null meaning the end.
        /// </summary>
        public LiveScope page;
        public CatalogItem channel;
        public CatalogItem[] shown;
        public int index;
        public string listId;

        internal bool IsChannel(CatalogItem c) => c.Key == channel.Key;

        internal Task MoveToTopAsync() => page.MoveAsync(channel, shown[0]);

        /// <summary>
        /// From index 3 the anchor is shown[2], so the channel lands at index 2.
        /// </summary>
        internal Task MoveUpAsync() => page.MoveAsync(channel, shown[index - 1]);

        // Moving down one place puts the channel before the entry two below it, or at the end.
        internal Task MoveDownAsync() => page.MoveAsync(channel, index + 2 < shown.Length ? shown[index + 2] : null);

        /// <summary>
        /// No anchor puts the channel at the end. For MoveDownAsync, index 3 of 5 finds no entry at
        /// 5 and also uses null.
        /// </summary>
        internal Task MoveToBottomAsync() => page.MoveAsync(channel, null);
    }

    private sealed class ChannelListRemovalScope
    {
        public ChannelMoveScope moves;
        public string name;

        /// <summary>
        /// A null removal means nothing was removed, and no redraw or undo follows. The undo
        /// restores the entry through the captured store and redraws only if that profile is still
        /// active.
        /// </summary>
        internal async Task RemoveChannelAsync()
        {
            LiveScope page = moves.page;
            ProfileStore profile = page.profile;
            ListEntryRemoval? removal = await profile.RemoveFromChannelListAsync(moves.listId, moves.channel.Key);
            if (removal is null || profile != page.owner._profile) return;
            page.RefreshChannels(resetScroll: false);
            page.owner.NotifyUndo(L.T($"Aus „{name}“ entfernt.", $"Removed from “{name}”."), async () =>
            {
                await profile.RestoreEntryAsync(removal);
                if (profile == page.owner._profile) page.RefreshChannels(resetScroll: false);
            });
        }
    }

    private sealed class RecentChannelsUndo
    {
        public LiveScope page;
        public IReadOnlyList<string> removed;

        /// <summary>
        /// Puts the cleared keys back and refreshes from the top when the profile is still the
        /// active one.
        /// </summary>
        internal async Task RestoreAsync()
        {
            await page.profile.RestoreRecentLiveChannelsAsync(removed);
            if (page.profile == page.owner._profile) page.RefreshChannels();
        }
    }
}
