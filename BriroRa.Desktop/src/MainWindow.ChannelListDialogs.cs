/*
 * Defines nested helpers of MainWindow for four features: a searchable live-category picker with
 * pinnable shortcut chips, a dialog that names a new channel list or renames an existing one, a
 * dialog that lists saved channels the provider no longer offers, and drop-position math for
 * dragging channels into a new order. Each helper gets its controls, the ProfileStore and the
 * owning window through its constructor and wires its methods to their events. Profile changes run
 * through owner.Run. After a change, the picker rebuilds its rows and chips, while the
 * missing-channels dialog re-renders and collects removals so the window can undo them later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class SelectCategoryDialog
    {
        /// <summary>
        /// Builds the visual for one picker row: header rows become small uppercase captions, and
        /// item rows become a four-column grid of check mark, name, channel count and pin button.
        /// </summary>
        public Control? Template(LiveCategoryEntry entry, INameScope scope)
        {
            if (entry is null) return null;
            if (entry.Row == LiveCategoryRow.Header)
            {
                var header = Ui.Text(entry.Title.ToUpper(L.Culture), 11, Ui.TextSecondary, FontWeight.Bold);
                header.LetterSpacing = .8;
                header.Margin = new Thickness(0, 14, 0, 2);
                return header;
            }
            var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto,Auto"), ColumnSpacing = 10 };
            // The check icon is always added and only faded to opacity 0 when not selected, so the
            // Auto first column keeps the same width on every row and names line up.
            var selected = entry.Id == current();
            var check = Ui.Icon("check", Ui.TextPrimary, 14); check.Opacity = selected ? 1 : 0; grid.Children.Add(check);
            var name = Ui.Text(entry.Title, 14, Ui.TextPrimary, selected ? FontWeight.SemiBold : FontWeight.Normal); name.MaxLines = 2; name.TextTrimming = TextTrimming.CharacterEllipsis; Grid.SetColumn(name, 1); grid.Children.Add(name);
            var count = Ui.Text(entry.Count.ToString(L.Culture), 12, Ui.TextSecondary); Grid.SetColumn(count, 2); grid.Children.Add(count);
            // Only entries with a non-empty id get a pin button; the empty id stands for "all
            // channels" and gets a 30-wide spacer instead, so counts stay aligned.
            if (entry.Id.Length > 0)
            {
                var pinButton = new Button { Name = "LiveCategoryPin_" + entry.Id, Width = 30, MinWidth = 30, Height = 30, MinHeight = 30, Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Center };
                pinButton.Classes.Add("icon"); pinButton.Classes.Add("live-pin"); pinButton.Classes.Set("saved", entry.Pinned);
                var icon = (Avalonia.Controls.Shapes.Path)Ui.Icon("pin", entry.Pinned ? Ui.TextPrimary : Ui.TextSecondary, 16);
                if (entry.Pinned) icon.Fill = Ui.TextPrimary;
                pinButton.Content = icon;
                var tip = $"{CategoryName(entry.Id)}: {(entry.Pinned ? L.T("Lösen", "Unpin") : L.T("Anheften", "Pin"))}";
                AutomationProperties.SetName(pinButton, tip); ToolTip.SetTip(pinButton, tip);
                // Marking the click handled and then refreshing both the list and the shortcut
                // chips keeps the pin state in the rows and the chip row in step after the profile
                // changes.
                pinButton.Click += (_, e) => { e.Handled = true; owner.Run(async () => { await profile.TogglePinnedLiveCategoryAsync(entry.Id); RefreshEntries(); RefreshSaved(); }); };
                Grid.SetColumn(pinButton, 3); grid.Children.Add(pinButton);
            }
            else { var spacer = new Border { Width = 30 }; Grid.SetColumn(spacer, 3); grid.Children.Add(spacer); }
            AutomationProperties.SetName(grid, CategoryName(entry.Id) + ", " + ChannelCountLabel(entry.Count)); return grid;
        }

        public void Open()
        {
            // Remembers where focus was so Close can return it there, falling back to the selector
            // button when nothing focusable is found.
            returnFocus = TopLevel.GetTopLevel(selector)?.FocusManager?.GetFocusedElement() as Control ?? selector;
            search.Text = ""; RefreshEntries();
            browser.IsVisible = true; Motion.Enter(browser);
            // Posted at Input priority so scrolling and focusing happen after the newly shown
            // browser and its refreshed entries have been laid out.
            Dispatcher.UIThread.Post(() => {
                if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
                search.Focus(); },
                DispatcherPriority.Input);
        }

        public void Close()
        {
            // Returns early when already hidden, so a second close from Escape or the close button
            // does not move focus again.
            if (!browser.IsVisible) return;
            browser.IsVisible = false;
            (returnFocus is { IsEffectivelyVisible: true } ? returnFocus : selector).Focus();
            returnFocus = null;
        }

        /// <summary>
        /// Header rows and null are ignored, so only real category items can be chosen.
        /// </summary>
        public void Choose(LiveCategoryEntry? entry)
        {
            if (entry is null || entry.Row != LiveCategoryRow.Item) return;
            // Setting returnFocus to the selector before Close makes focus land on the selector
            // after a choice rather than on whatever had focus when the picker opened.
            choose(entry.Id); returnFocus = selector; Close();
            if (entry.Id.Length > 0) owner.Run(() => profile.RecordLiveCategoryAsync(entry.Id));
        }

        /// <summary>
        /// Rebuilds the selector caption, its count and its accessible name, then the chip row:
        /// pinned categories that still have channels, plus the current category if it is not among
        /// them, all after a leading "All" chip.
        /// </summary>
        internal void RefreshSaved()
        {
            var id = current(); selectorTitle.Text = CategoryName(id);
            // The empty id means all categories, so it shows the total; other ids use their own
            // count, which is 0 when the id is missing from counts.
            selectorCount.Text = ChannelCountLabel(id.Length == 0 ? total : counts.GetValueOrDefault(id));
            AutomationProperties.SetName(selector, L.T("Kategorie wählen. Aktuell: ", "Choose category. Current: ") + selectorTitle.Text);
            // Example: pinned a and b with counts a=3, b=0 and current c gives chips a, c, and the
            // row shows All, a, c.
            var chips = profile.Data.PinnedLiveCategories.Where(p => counts.GetValueOrDefault(p) > 0).ToList();
            if (id.Length > 0 && !chips.Contains(id)) chips.Add(id);
            shortcutRow.Children.Clear();
            foreach (var chipId in chips.Prepend(""))
            {
                var chip = new ToggleButton { Name = "LiveCategory_" + chipId, Content = chipId.Length == 0 ? L.T("Alle", "All") : CategoryName(chipId), IsChecked = chipId == id };
                chip.Classes.Add("live-tag"); AutomationProperties.SetName(chip, L.T("Kategorie: ", "Category: ") + CategoryName(chipId));
                chip.Click += (_, _) => {
                    this.choose(chipId); chip.BringIntoView(); };
                shortcutRow.Children.Add(chip);
            }
            // chips excludes the prepended "All" chip, so the row stays hidden when nothing is
            // pinned and no category is chosen.
            shortcuts.IsVisible = chips.Count > 0;
        }

        public void SelectorClick(object? sender, RoutedEventArgs e) => Open();

        public void CloseClick(object? sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Enter re-runs RefreshEntries before taking the first item row, so the choice is made
        /// from freshly built entries rather than from whatever list was built earlier.
        /// </summary>
        public void SearchKey(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                RefreshEntries();
                Choose(entries.FirstOrDefault(i => i.Row == LiveCategoryRow.Item));
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Down)
            {
                var first = entries.FirstOrDefault(i => i.Row == LiveCategoryRow.Item);
                if (first is null) return;
                // Down arrow keeps an existing selection and only falls back to the first item
                // when none is selected, then moves keyboard focus into the list.
                list.SelectedItem ??= first;
                list.ContainerFromItem(list.SelectedItem)?.Focus(NavigationMethod.Directional);
                e.Handled = true;
            }
        }

        public void ListKey(object? sender, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                Choose(list.SelectedItem as LiveCategoryEntry);
                e.Handled = true;
            }
        }

        public void ListPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Only left-button releases choose a row, and releases inside a Button, such as the
            // pin button, are skipped so pinning does not also select the category.
            if (e.InitialPressMouseButton != MouseButton.Left || e.Source is not Visual source || source.FindAncestorOfType<Button>() is not null) return;
            Choose(source.FindAncestorOfType<ListBoxItem>(true)?.DataContext as LiveCategoryEntry);
        }

        public void BrowserKey(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }

    private sealed class CreateChannelListDialog(
        TextBox input,
        TextBlock error,
        Button save,
        ChannelList? rename,
        ProfileStore profile,
        CatalogItem? add,
        Window dialog,
        MainWindow owner)
    {
        public ChannelList? Result;

        /// <summary>
        /// Validates the name, then creates or renames the list while the save button is disabled;
        /// the dialog closes only when every awaited profile call succeeds.
        /// </summary>
        public async Task Save()
        {
            if (string.IsNullOrWhiteSpace(input.Text))
            {
                error.Text = L.T("Gib der Liste einen Namen.", "Give the list a name.");
                error.IsVisible = true;
                input.Focus();
                return;
            }
            save.IsEnabled = false;
            try
            {
                if (rename is not null)
                {
                    await profile.RenameChannelListAsync(rename.Id, input.Text);
                    Result = rename;
                }
                else
                {
                    // When the dialog was opened for a catalog item, that item is added to the
                    // newly created list right away.
                    Result = await profile.CreateChannelListAsync(input.Text);
                    if (add is not null)
                        await profile.AddToChannelListAsync(Result.Id, add);
                }
                dialog.Close();
            }
            catch (ArgumentException ex)
            {
                error.Text = ex.Message;
                error.IsVisible = true;
                input.Focus();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                error.Text = L.T(
                    "Die Liste konnte nicht gespeichert werden. Bitte erneut versuchen.",
                    "The list could not be saved. Please try again.");
                error.IsVisible = true;
            }
            finally { save.IsEnabled = true; }
        }

        public void Submit(object? sender, RoutedEventArgs _)
            => owner.Run(Save);

        public void InputKey(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Checking IsEnabled keeps repeated Enter presses from starting a second Save while
            // one is still running.
            if (save.IsEnabled) owner.Run(Save);
        }

        public void WindowKey(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) dialog.Close();
        }

        public void Cancel() => dialog.Close();
        public void CloseDialog() => dialog.Close();

        public void Opened(object? sender, EventArgs _)
        {
            input.Focus();
            input.SelectAll();
        }
    }

    private sealed class ChannelListContentDialog(
        StackPanel rows,
        ProfileStore profile,
        string listId,
        IReadOnlySet<string> available,
        MainWindow owner,
        List<ListEntryRemoval> removals,
        Window dialog,
        Button removeAll)
    {
        /// <summary>
        /// Rebuilds one row per list channel whose key is not in the available set; each row's
        /// button removes that channel, records the removal for undo and renders again.
        /// </summary>
        public void Render()
        {
            rows.Children.Clear();
            foreach (var channel in profile.ChannelsOf(listId).Where(c => !available.Contains(c.Key)))
            {
                var title = Ui.Text(channel.DisplayName, 14, Ui.TextPrimary, FontWeight.SemiBold);
                title.MaxLines = 2; title.TextTrimming = TextTrimming.CharacterEllipsis;
                var remove = Ui.Button(
                    L.T("Entfernen", "Remove"), null, "glass");
                remove.MinHeight = 34; remove.Padding = new Thickness(14, 0); remove.FontSize = 13;
                AutomationProperties.SetName(remove,
                    channel.DisplayName + ": " + L.T("entfernen", "remove"));
                remove.Click += (_, _) => owner.Run(async () => {
                    // The button is disabled first so a second click cannot queue a duplicate
                    // removal while the first is awaited.
                    remove.IsEnabled = false;
                    var removal = await profile.RemoveFromChannelListAsync(listId, channel.Key);
                    if (removal is not null) removals.Add(removal);
                    Render();
                });
                var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 14, Margin = new Thickness(0, 6) };
                var logo = owner.ChannelLogo(channel, 56, 34, 6);
                logo.Opacity = .55;
                row.Children.Add(logo);
                Grid.SetColumn(title, 1); row.Children.Add(title);
                Grid.SetColumn(remove, 2); row.Children.Add(remove);
                rows.Children.Add(row);
            }
            // When the last missing channel is gone, no rows remain and the dialog closes itself.
            if (rows.Children.Count == 0) dialog.Close();
        }

        public void Remove(object? sender, RoutedEventArgs _) => owner.Run(async () =>
        {
            removeAll.IsEnabled = false;
            // Removals from Remove all are added to the same list as single removals, so one undo
            // restores both kinds.
            removals.AddRange(await profile.RemoveMissingChannelsAsync(listId, available));
            dialog.Close();
        });

        public void Cancel() => dialog.Close();

        public void KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) dialog.Close();
        }

        public void CloseDialog() => dialog.Close();

        public async Task Restore()
        {
            // Restoring is skipped when the window has since switched to another profile, so
            // entries are never written into the wrong store.
            if (!ReferenceEquals(profile, owner._profile)) return;
            await profile.RestoreEntriesAsync(removals);
            owner.RefreshWatchState();
        }
    }

    /// <summary>
    /// Lists the saved channels the provider no longer offers; removals can be undone together.
    /// </summary>
    private async Task MissingChannelsDialogAsync(ProfileStore profile, string listId, IReadOnlySet<string> available)
    {
        Window dialog = ModalWindow(L.T("Nicht mehr verfügbar", "No longer available"), 520);
        StackPanel rows = Ui.Stack(0);
        List<ListEntryRemoval> removals = [];
        // The remove-all button's own action is empty; its real work comes from the content.Remove
        // click handler attached below.
        Button removeAll = ModalButton(L.T("Alle entfernen", "Remove all"), "remove", "primary", () => { });
        Button close = ModalButton(L.T("Schließen", "Close"), null, "glass", () => dialog.Close());
        ChannelListContentDialog content = new(rows, profile, listId, available, this, removals, dialog, removeAll);
        removeAll.Click += content.Remove;
        dialog.KeyDown += content.KeyDown;
        content.Render();
        dialog.Content = ModalFrame(dialog, "info", Ui.TextPrimary, L.T("Nicht mehr verfügbare Sender", "Channels no longer available"),
            L.T("Dein Anbieter führt diese Sender nicht mehr.", "Your provider no longer offers these channels."),
            new ScrollViewer { Content = rows, MaxHeight = 360 }, [close, removeAll], content.CloseDialog);
        await ShowModalAsync<object>(dialog);
        // The undo notice appears only when something was removed and the profile shown is still
        // the one edited.
        if (removals.Count == 0 || !ReferenceEquals(profile, _profile)) return;
        RefreshWatchState();
        NotifyUndo(L.T("Sender entfernt.", "Channels removed."), content.Restore);
    }

    private sealed partial class ChannelReorder(
        ListBox list,
        Canvas layer,
        MainWindow owner,
        Func<bool> enabled,
        Func<CatalogItem, CatalogItem?, Task> move)
    {
        public ChannelDrag? drag;
        public Border? line;
        public double speed;
        public DispatcherTimer? scroller;

        /// <summary>
        /// Snapshots the list's full item source, including rows that are not realized, as an
        /// array; a source that is not a CatalogItem sequence gives an empty array.
        /// </summary>
        private CatalogItem[] Items()
            => (list.ItemsSource as IEnumerable<CatalogItem>)?.ToArray() ?? [];

        /// <summary>
        /// Maps a pointer y in layer coordinates to the item to insert before and the y where the
        /// drop line goes, using only realized, visible rows sorted from top to bottom.
        /// </summary>
        public (CatalogItem? before, double y) Insertion(double y)
        {
            var items = Items();
            var rows = new List<(CatalogItem Item, double Top, double Bottom)>();
            foreach (var container in list.GetRealizedContainers())
            {
                if (container.DataContext is not CatalogItem item || !container.IsVisible)
                    continue;
                var origin = container.TranslatePoint(default, layer);
                if (origin is null) continue;
                rows.Add((item, origin.Value.Y, origin.Value.Y + container.Bounds.Height));
            }
            // Example: rows spanning 0 to 40 and 40 to 80 with y = 50 skip the first row, whose
            // middle is 20, and stop at the second, whose middle is 60, giving that row and a line
            // at 39.
            rows.Sort((a, b) => a.Top.CompareTo(b.Top));
            // Dropping in a row's upper half means "before it": target the gap.
            foreach (var row in rows)
                if (y < (row.Top + row.Bottom) / 2)
                    return (row.Item, row.Top - 1);
            if (rows.Count == 0) return (null, 0);
            // Below every realized row, the target is the item after the last realized one in the
            // full list, or null at the very end; the line sits one unit under that row.
            var index = Array.FindIndex(items, c => c.Key == rows[^1].Item.Key);
            return ((index >= 0 && index + 1 < items.Length) ? items[index + 1] : null,
                rows[^1].Bottom + 1);
        }

        /// <summary>
        /// Tells whether dropping item before the given target would actually change the order; it
        /// returns false when the item is not in the list or is dropped before itself.
        /// </summary>
        public bool Moves(CatalogItem item, CatalogItem? before)
        {
            var items = Items();
            var from = Array.FindIndex(items, c => c.Key == item.Key);
            if (from < 0 || before?.Key == item.Key) return false;
            var to = from + 1 < items.Length ? items[from + 1] : null;
            // Example with A, B, C: A before B targets the item already after A, so this is false;
            // A before null moves it to the end and is true, while C before null is false.
            return before?.Key != to?.Key;
        }
    }
}
