/*
 * Small helper objects nested in MainWindow hold the state and handlers for the window's list
 * menus, the list-creation dialog, the history page, horizontal row scrolling and the
 * live-category picker. Each helper keeps a reference back to its owning MainWindow and reaches
 * the profile store through it, so its fields must be set before any handler runs. After a profile
 * write, the helpers call RefreshWatchState and usually Notify, which receives a German and an
 * English text through L.T. The history page rebuilds its cards from saved progress, holds back
 * background refreshes while keyboard focus is inside it, and resumes them once focus leaves. The
 * row scroller animates the horizontal offset on a timer and keeps its arrow buttons enabled or
 * disabled to match that offset.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using System.Collections.Concurrent;
using BriroRa.Core;
using MediaList = BriroRa.Core.MediaList;

namespace BriroRa.Desktop
{
    public sealed partial class MainWindow : Window
    {
        sealed partial class MediaMenuContext
        {
            internal MainWindow owner;
            internal CatalogItem item;
            internal string listId;

            // Ajoute un film ou une série à "Später ansehen" (À voir plus tard).
            internal async Task SaveForLaterAsync()
            {
                // The list is created first because its Id is needed for the add.
                // RefreshWatchState runs only after both awaits, so the UI reflects the item as
                // stored.
                MediaList list = await owner._profile.CreateListAsync("Später ansehen");
                await owner._profile.AddToListAsync(list.Id, item);
                owner.RefreshWatchState();
                owner.Notify(L.T("In „Später ansehen“ gespeichert.", "Saved to Watch later."));
            }

            //pour supprimer un catalogue dans une liste personnelle
            internal async Task RemoveAsync()
            {
                // listId is the list this menu was opened from. Unlike the add paths, removal
                // shows no notice; it only refreshes the watch state.
                await owner._profile.RemoveFromListAsync(listId, item);
                owner.RefreshWatchState();
            }
        }

        // Ajoute un élément du catalogue à une liste personnelle (mise à jour immédiate de l'icône)
        sealed class MediaListEntry
        {
            internal MediaList list;
            internal MediaMenuContext context;

            internal async Task AddAsync()
            {
                await context.owner._profile.AddToListAsync(list.Id, context.item);
                context.owner.RefreshWatchState();
                // The notice gets its name from ListName(list) in both languages rather than
                // reading list.Name directly.
                context.owner.Notify(L.T($"Zu „{ListName(list)}“ hinzugefügt.",
                    $"Added to “{ListName(list)}”."));
            }
        }

        // Ajoute une chaîne en direct à une liste personnelle
        sealed class ChannelListEntry
        {
            internal ChannelList list;
            internal MediaMenuContext context;

            internal async Task AddAsync()
            {
                // Unlike the media-list path, the result is checked. Refresh and notice happen
                // only when AddToChannelListAsync returns true; a false result leaves the UI
                // unchanged and shows nothing.
                if (await context.owner._profile.AddToChannelListAsync(list.Id, context.item))
                {
                    context.owner.RefreshWatchState();
                    context.owner.Notify(L.T($"Zu „{list.Name}“ hinzugefügt.", $"Added to “{list.Name}”."));
                }
            }
        }

        sealed class ContinueVisibility
        {
            internal bool hidden;
            internal MediaMenuContext context;

            internal Task ToggleAsync()
            {
                // The new state is the negation of the flag stored with this menu when it was
                // built, not a value read back from the profile.
                return context.owner.SetContinueHiddenAsync(context.item, !hidden);
            }
        }

        // Modal de création d'une nouvelle playlist de films.
        // Optionnellement, permet d'ajouter directement l'élément actuellement sélectionné dans la nouvelle playlist.
        sealed class ListCreation
        {
            internal TextBox input;
            internal TextBlock error;
            internal Button save;
            internal ProfileStore profile;
            internal CatalogItem item;
            internal Window dialog;
            internal MainWindow owner;

            internal async Task SaveAsync()
            {
                // Empty and whitespace-only names are rejected before Save is disabled. The error
                // is shown and focus goes back to the field.
                if (string.IsNullOrWhiteSpace(input.Text))
                {
                    error.Text = L.T("Gib deiner Liste einen Namen.", "Give your list a name.");
                    error.IsVisible = true;
                    input.Focus();
                    return;
                }

                // Save stays disabled across both awaits. InputEnter checks save.IsEnabled, so
                // pressing Enter cannot start a second save; the finally block re-enables the
                // button on every outcome.
                save.IsEnabled = false;
                try
                {
                    // If the add on the next await fails, the newly created list stays stored and
                    // the dialog remains open with the error.
                    MediaList list = await profile.CreateListAsync(input.Text);
                    if (item is not null)
                    {
                        await profile.AddToListAsync(list.Id, item);
                    }

                    // The dialog closes only after both writes have succeeded.
                    dialog.Close();
                    owner.RefreshWatchState();
                    owner.Notify(L.T($"„{ListName(list)}“ ist bereit.",
                        $"“{ListName(list)}” is ready."));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // Only IO, access and argument exceptions are caught and shown in the dialog;
                    // any other exception leaves SaveAsync.
                    error.Text = L.T("Die Liste konnte nicht gespeichert werden. Bitte erneut versuchen.",
                        "The list could not be saved. Please try again.");
                    error.IsVisible = true;
                }
                finally
                {
                    save.IsEnabled = true;
                }
            }

            internal void SaveClicked(object? sender, RoutedEventArgs args)
            {
                owner.Run(SaveAsync);
            }

            // Gestion des événements clavier (Entrée pour sauvegarder la liste, Echap pour fermer la fenêtre)
            internal void InputEnter(object? sender, KeyEventArgs e)
            {
                if (e.Key == Key.Enter)
                {
                    // Enter is marked handled even while a save is running, so the key does not
                    // reach other handlers.
                    e.Handled = true;
                    if (save.IsEnabled)
                    {
                        owner.Run(SaveAsync);
                    }
                }
            }

            internal void InputEscape(object? sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) dialog.Close();
            }

            internal void Cancel()
            {
                // Cancel and Close do the same thing: both simply close the dialog.
                dialog.Close();
            }

            internal void Close()
            {
                dialog.Close();
            }

            internal void DialogOpened(object? sender, EventArgs args)
            {
                // Focusing the field when the dialog opens lets typing go straight into the name.
                input.Focus();
            }
        }

        sealed class HistoryPage
        {
            internal MainWindow owner;
            internal bool updating;
            internal TextBlock loading;
            internal TextBlock count;
            internal WrapPanel cards;
            internal StackPanel empty;
            internal Button clear;
            internal StackPanel page;
            internal bool backgroundRefreshPending;
            internal bool attached;

            internal void ShowFilms()
            {
                owner.Run(() => owner.NavigateAsync("Filme"));
            }

            internal void ClearHistory()
            {
                owner.Run(owner.ClearHistoryAsync);
            }

            internal void Refresh()
            {
                // The updating flag prevents a nested rebuild if Refresh is reached again while
                // cards are being rebuilt. The finally block always clears it.
                if (updating) return;
                updating = true;
                try
                {
                    // Entries are sorted newest-first by Updated, and DistinctBy keeps the first
                    // entry per Key. If one item has entries updated at t1 < t2, the t2 entry wins
                    // and sets the item's position.
                    CatalogItem[] watched = owner._profile.Data.Progress.Values
                        .OrderByDescending(p => p.Updated)
                        .Select(p => p.Item)
                        .DistinctBy(i => i.Key).ToArray();
                    // The loading indicator shows while any watched item's Kind has no entry in
                    // owner._categories.
                    loading.IsVisible = watched.Any(i => !owner._categories.ContainsKey(i.Kind));
                    CatalogItem[] visible = watched.Where(owner.IsVisibleContent).ToArray();
                    // The count uses only visible items, and N0 with L.Culture groups thousands.
                    // The English text is singular only at exactly 1; the German text is the same
                    // for every count.
                    count.Text = L.T(visible.Length.ToString("N0", L.Culture) + " Titel",
                        visible.Length.ToString("N0", L.Culture) + " " + (visible.Length == 1 ? "title" : "titles"));
                    cards.Children.Clear();
                    foreach (CatalogItem item in visible)
                    {
                        Control card = owner.MediaCard(item, true, null, false);
                        card.Margin = new Thickness(0, 0, 18, 24);
                        cards.Children.Add(card);
                    }
                    // Clear depends on watched, not visible. With 3 watched items, none visible
                    // and all kinds loaded, the page shows 0 titles and the empty panel, and Clear
                    // stays visible.
                    empty.IsVisible = visible.Length == 0 && !loading.IsVisible;
                    clear.IsVisible = watched.Length != 0;
                }
                finally
                {
                    updating = false;
                }
            }

            internal void RefreshWhenIdle()
            {
                if (page.IsKeyboardFocusWithin)
                {
                    backgroundRefreshPending = true; // L'écran est occupé (frappe clavier en cours) : on reviendra frais à la prochaine occasion.
                    return;
                }
                backgroundRefreshPending = false;
                Refresh();
            }

            internal void FocusLeft(object? sender, RoutedEventArgs args)
            {
                // Posting the call defers ResumeRefresh until after the current event, so its
                // focus check runs later.
                Dispatcher.UIThread.Post(ResumeRefresh, default);
            }

            internal void ResumeRefresh()
            {
                // The attached check stops a page that has left the visual tree from rebuilding.
                if (attached && backgroundRefreshPending && !page.IsKeyboardFocusWithin)
                {
                    RefreshWhenIdle();
                }
            }

            internal void Attached(object? sender, VisualTreeAttachmentEventArgs args)
            {
                attached = true;
                // The CatalogChanged subscription lasts only while the page is attached; Detached
                // removes the same handler.
                owner.CatalogChanged += RefreshWhenIdle;
            }

            internal void Detached(object? sender, VisualTreeAttachmentEventArgs args)
            {
                attached = false;
                owner.CatalogChanged -= RefreshWhenIdle;
            }
        }

        sealed class RowScroller
        {
            internal ScrollViewer scroll;
            internal double glideTarget;
            internal DispatcherTimer? glide;
            internal Button previous;
            internal Button next;

            internal void Glide(double delta)
            {
                double from = scroll.Offset.X;
                // While an animation is running, the new target builds on the previous
                // glideTarget, so quick repeated clicks add up. The result is clamped to [0,
                // Extent − Viewport]. For example, extent 2000, viewport 800, offset 1000 and
                // delta +640 give a target of 1200.
                glideTarget = Math.Clamp((glide is null ? from : glideTarget) + delta,
                    0, Math.Max(0, scroll.Extent.Width - scroll.Viewport.Width));
                if (!Motion.Enabled)
                {
                    // With motion disabled, the offset jumps straight to the target.
                    scroll.Offset = new Vector(glideTarget, 0);
                    return;
                }
                glide?.Stop();
                // from and target are captured for this animation. A new Glide stops the old timer
                // and starts again from the current offset.
                DateTimeOffset began = DateTimeOffset.UtcNow; double target = glideTarget;
                glide = new DispatcherTimer(TimeSpan.FromMilliseconds(14), DispatcherPriority.Render, (_, _) =>
                {
                    // e goes from 0 to 1 over 460 ms on ticks of roughly 14 ms. The cubic ease-out
                    // 1 − (1 − e)³ has covered 87.5% of the distance at e = 0.5.
                    double e = Math.Min(1, (DateTimeOffset.UtcNow - began).TotalMilliseconds / 460);
                    scroll.Offset = new Vector(from + (target - from) * (1 - Math.Pow(1 - e, 3)), 0);
                    if (e >= 1) { glide?.Stop(); glide = null; }
                });
                glide.Start();
            }

            internal void Wheel(object? sender, PointerWheelEventArgs e)
            {
                // Horizontal delta is used when it is larger than the vertical one. Vertical delta
                // counts only with Shift held; otherwise delta is 0 and a plain vertical wheel is
                // left for the page. With Shift, Delta.Y = −1 becomes Glide(+180).
                double delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X
                    : e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? e.Delta.Y : 0;
                // The event stays unhandled when the row does not overflow, so the wheel can
                // scroll the page instead.
                if (delta == 0 || scroll.Extent.Width <= scroll.Viewport.Width) return;
                e.Handled = true; Glide(-delta * 180);
            }

            internal void Previous()
            {
                // Each step is 80% of the viewport width, so part of the previous view stays
                // visible.
                Glide(-scroll.Viewport.Width * .8);
            }

            internal void Next()
            {
                Glide(scroll.Viewport.Width * .8);
            }

            internal void UpdateButtons()
            {
                // The one-pixel tolerances absorb fractional offsets. With extent 2000, viewport
                // 800 and offset 1199.5, the check 1999.5 < 1999 is false, so Next is disabled.
                previous.IsEnabled = scroll.Offset.X > 1;
                next.IsEnabled = scroll.Offset.X + scroll.Viewport.Width < scroll.Extent.Width - 1;
            }

            internal void ScrollChanged(object? sender, ScrollChangedEventArgs args) => UpdateButtons();
            internal void SizeChanged(object? sender, SizeChangedEventArgs args) => UpdateButtons();
        }

        private sealed partial class SelectCategoryDialog
        {
            public System.Collections.Generic.IReadOnlyList<BriroRa.Core.Category> categories;
            public Border? field;
            public ListBox list;
            public System.Collections.Generic.IReadOnlyList<LiveCategoryEntry> entries; public System.Collections.Generic.IReadOnlyDictionary<string, int> counts;
            public BriroRa.Core.ProfileStore profile;
            public TextBox search;
            public System.Func<string> current; public TextBlock empty;
            public MainWindow owner; public Control? returnFocus;
            public Button? selector; public Grid? browser; public System.Action<string> choose; public TextBlock? selectorTitle; public TextBlock? selectorCount;
            public int total; public StackPanel? shortcutRow; public ScrollViewer? shortcuts;

            public string CategoryName(string id)
            {
                // An empty id means all categories; an unknown id falls back to showing the id
                // itself.
                if (id.Length == 0) return L.T("Alle Kategorien", "All categories");
                return categories.FirstOrDefault(c => c.Id == id)?.Name ?? id;
            }

            public void RefreshEntries()
            {
                // The offset is saved so the list keeps its position after ItemsSource is
                // replaced.
                Vector remembered = list.Scroll?.Offset ?? default;
                // Entries combine categories, counts, pinned and recent categories, and the search
                // text, with a null search treated as empty.
                entries = LiveCategoryIndex.Build(categories, counts, profile.Data.PinnedLiveCategories,
                    profile.Data.RecentLiveCategories, search.Text ?? "");
                list.ItemsSource = entries;
                list.SelectedItem = entries.FirstOrDefault(e => e.Row == LiveCategoryRow.Item && e.Id == current() && (search.Text ?? "").Length == 0); // Filtered order/headers would put a category in someone else's place and steal its eventual Enter; a restored search has no selected category.
                if (list.Scroll is not null) list.Scroll.Offset = remembered;
                // The empty panel shows whenever Build returns no entries, whether because of the
                // search or because no categories exist.
                empty.IsVisible = entries.Count == 0;
            }
        }
    }
}
