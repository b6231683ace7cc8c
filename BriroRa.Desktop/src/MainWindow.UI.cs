/*
 * Attaches behaviour to controls built elsewhere: media rows that scroll sideways with an eased
 * glide, section headings that highlight on hover, and the media context menu. Each method hooks
 * event handlers whose closures hold their own local state, so the behaviour stays on the controls
 * after the call returns. AttachMediaMenu registers its builder in _menuBuilders, so the pointer
 * route (Opening) and the keyboard route (OpenMediaMenu) both show a freshly built menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// A horizontal media row: the wheel (sideways, or Shift with the
    /// ordinary wheel) and the arrow buttons glide it; the arrows show while
    /// the row is hovered or holds keyboard focus and disable at either end.
    /// With Reduce Motion the row jumps instead of gliding.
    /// </summary>
    private static void WireScrollRow(StackPanel row, ScrollViewer scroll, StackPanel arrows, Button previous, Button next)
    {
        // glideTarget carries the pending end offset between calls; glide is non-null only while
        // an animation runs.
        double glideTarget = 0;
        DispatcherTimer? glide = null;

        void Glide(double delta)
        {
            double from = scroll.Offset.X;
            // During a glide the delta adds to the pending target, not the current offset, so
            // repeated clicks stack. For example, from offset 0 with a target of 800, another +800
            // aims at 1600, clamped to the range 0 to Extent − Viewport.
            glideTarget = Math.Clamp((glide == null ? from : glideTarget) + delta, 0, Math.Max(0, scroll.Extent.Width - scroll.Viewport.Width));
            if (!Motion.Enabled)
            {
                scroll.Offset = new Vector(glideTarget, 0);
                return;
            }
            // The running timer is stopped before a new one replaces it, so two timers never write
            // the offset at once.
            glide?.Stop();
            DateTimeOffset began = DateTimeOffset.UtcNow;
            // A copy, so later changes to glideTarget do not move this animation's end point.
            double target = glideTarget;
            glide = new DispatcherTimer(TimeSpan.FromMilliseconds(14), DispatcherPriority.Render, (_, _) =>
            {
                // p is the elapsed fraction of 460 ms, capped at 1. The ease-out curve 1 − (1 −
                // p)³ covers most of the distance early; at p = 0.5 the row has moved 0.875 of the
                // way.
                double p = Math.Min(1, (DateTimeOffset.UtcNow - began).TotalMilliseconds / 460);
                scroll.Offset = new Vector(from + (target - from) * (1 - Math.Pow(1 - p, 3)), 0);
                if (p >= 1)
                {
                    // At p = 1 the offset equals the target; clearing glide makes the next Glide
                    // start from the actual offset.
                    glide?.Stop();
                    glide = null;
                }
            });
            glide.Start();
        }

        void Wheel(object? sender, PointerWheelEventArgs e)
        {
            // A larger sideways delta wins; a vertical delta counts only with Shift, otherwise it
            // is 0.
            double delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y)
                ? e.Delta.X
                : e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? e.Delta.Y : 0;
            // Left unhandled when there is nothing to scroll, so ordinary vertical scrolling is
            // not swallowed by the row.
            if (delta == 0 || scroll.Extent.Width <= scroll.Viewport.Width) return;
            e.Handled = true;
            // 180 pixels per wheel unit, with the sign flipped so a positive delta moves toward
            // the start.
            Glide(-delta * 180);
        }

        void UpdateArrows()
        {
            // The 1-pixel tolerance absorbs fractional offsets, so each arrow disables at its end.
            previous.IsEnabled = scroll.Offset.X > 1;
            next.IsEnabled = scroll.Offset.X + scroll.Viewport.Width < scroll.Extent.Width - 1;
        }

        // Only opacity changes, so the arrows keep their layout space when hidden.
        void ShowArrows() => arrows.Opacity = row.IsPointerOver || arrows.IsKeyboardFocusWithin ? 1 : 0;

        scroll.PointerWheelChanged += Wheel;
        // Each click pages by 80% of the visible width.
        previous.Click += (_, _) => Glide(-scroll.Viewport.Width * 0.8);
        next.Click += (_, _) => Glide(scroll.Viewport.Width * 0.8);
        // Both scrolling and resizing change whether an end has been reached.
        scroll.ScrollChanged += (_, _) => UpdateArrows();
        scroll.SizeChanged += (_, _) => UpdateArrows();
        row.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsPointerOverProperty) ShowArrows();
        };
        arrows.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsKeyboardFocusWithinProperty) ShowArrows();
        };
    }

    /// <summary>A section heading that lights up on hover and opens its page.</summary>
    private void WireSectionLink(Button link, TextBlock label, Avalonia.Controls.Shapes.Path chevron, Func<Task> open)
    {
        void Paint(IBrush brush)
        {
            label.Foreground = brush;
            chevron.Stroke = brush;
        }

        link.PointerEntered += (_, _) => Paint(Ui.TextPrimary);
        link.PointerExited += (_, _) => Paint(Ui.TextSecondary);
        link.Click += (_, _) => Run(open);
    }

    /// <summary>
    /// The media context menu, rebuilt on every opening so list membership,
    /// favourites and history are current. The Menu key or Shift+F10 opens
    /// it from the keyboard.
    /// </summary>
    private void AttachMediaMenu(Control target, CatalogItem item, bool history = false, string? listId = null, Func<IReadOnlyList<MenuItem>>? extra = null)
    {
        // One menu per target; Build replaces its items on every opening.
        var menu = new ContextMenu();
        // Shared by the helper objects behind the list, watch-later, removal and visibility
        // entries, so they all act on this item and list id.
        var context = new MediaMenuContext { owner = this, item = item, listId = listId };

        MenuItem Entry(string label, Func<Task> action, string icon = "plus", bool danger = false) =>
            MenuAction(label, action, icon, danger);

        void Build()
        {
            var lists = new MenuItem
            {
                Header = L.T("Zu einer Liste hinzufügen", "Add to a list"),
                Icon = Ui.Icon("plus", Ui.TextSecondary, 17),
            };
            // A list that already holds the item's key shows a disabled entry with a check icon.
            foreach (MediaList list in _profile.Data.Lists)
            {
                bool added = list.Items.Any(i => i.Key == item.Key);
                MenuItem entry = Entry(ListName(list) + (added ? L.T(" · Bereits enthalten", " · Already added") : ""),
                    new MediaListEntry { list = list, context = context }.AddAsync, added ? "check" : "plus");
                entry.IsEnabled = !added;
                lists.Items.Add(entry);
            }
            // The separator appears only when at least one list exists above the create entry.
            if (lists.Items.Count > 0) lists.Items.Add(new Separator());
            lists.Items.Add(Entry(L.T("Neue Liste erstellen …", "Create a new list …"), () => CreateListDialogAsync(item)));

            // Cleared first, so rebuilding on each opening does not duplicate entries.
            menu.Items.Clear();
            var header = new MenuItem { Header = item.DisplayName, IsEnabled = false, Tag = MenuHeader(item) };
            header.Classes.Add("media-menu-header");
            menu.Items.Add(header);
            menu.Items.Add(new Separator());
            // Live items tune in; other items read Continue watching when ResumeFor reports a
            // position above 0, and Play otherwise.
            menu.Items.Add(Entry(
                item.Kind == MediaKind.Live
                    ? L.T("Sender einschalten", "Watch channel")
                    : ResumeFor(item) > 0 ? L.T("Weiterschauen", "Continue watching") : L.T("Abspielen", "Play"),
                () => item.Kind == MediaKind.Live ? ShowLiveChannelAsync(item) : PlayItemAsync(item), "play"));
            if (item.Kind != MediaKind.Live)
                menu.Items.Add(Entry(L.T("Details anzeigen", "View details"), () => ShowDetailsAsync(item, null), "info"));
            menu.Items.Add(new Separator());
            menu.Items.Add(lists);
            menu.Items.Add(Entry(L.T("Zu „Später ansehen“ hinzufügen", "Add to Watch later"), context.SaveForLaterAsync, "clock"));
            menu.Items.Add(Entry(
                _profile.IsFavorite(item) ? L.T("Aus Favoriten entfernen", "Remove from favorites") : L.T("Zu Favoriten hinzufügen", "Add to favorites"),
                () => ToggleFavoriteWithUndoAsync(item), "heart"));

            // Channel lists apply only to live items and follow the same already-added rule as the
            // media lists.
            if (item.Kind == MediaKind.Live)
            {
                var channelLists = new MenuItem
                {
                    Header = L.T("Zu Senderliste hinzufügen", "Add to channel list"),
                    Icon = Ui.Icon("list", Ui.TextSecondary, 17),
                };
                foreach (ChannelList list in _profile.Data.ChannelLists)
                {
                    bool added = list.Channels.Any(c => c.Key == item.Key);
                    MenuItem entry = Entry(list.Name + (added ? L.T(" · Bereits enthalten", " · Already added") : ""),
                        new ChannelListEntry { list = list, context = context }.AddAsync, added ? "check" : "plus");
                    entry.IsEnabled = !added;
                    channelLists.Items.Add(entry);
                }
                if (channelLists.Items.Count > 0) channelLists.Items.Add(new Separator());
                channelLists.Items.Add(Entry(L.T("Neue Senderliste …", "New channel list …"), () => ChannelListDialogAsync(null, item)));
                menu.Items.Add(channelLists);
            }

            // Offered only when the menu was attached with a list id.
            if (listId != null)
                menu.Items.Add(Entry(L.T("Aus dieser Liste entfernen", "Remove from this list"), context.RemoveAsync, "remove", true));

            // Shown from a history view or whenever any progress entry matches the item's key; the
            // toggle's label reflects the hidden state at the moment the menu is built.
            if (history || _profile.Data.Progress.Values.Any(p => p.Item.Key == item.Key))
            {
                menu.Items.Add(new Separator());
                bool hidden = _profile.IsContinueWatchingHidden(item);
                menu.Items.Add(Entry(
                    hidden ? L.T("In Weiterschauen einblenden", "Show in Continue watching") : L.T("Aus Weiterschauen ausblenden", "Hide from Continue watching"),
                    new ContinueVisibility { hidden = hidden, context = context }.ToggleAsync, "remove"));
                menu.Items.Add(Entry(L.T("Verlauf und Fortschritt löschen", "Delete history and progress"), () => RemoveHistoryAsync(item), "remove", true));
            }

            // Invoked on every build so the caller's entries are current too; null or an empty
            // list adds no trailing separator.
            IReadOnlyList<MenuItem>? more = extra?.Invoke();
            if (more != null && more.Count > 0)
            {
                menu.Items.Add(new Separator());
                foreach (MenuItem entry in more)
                    menu.Items.Add(entry);
            }
        }

        menu.Opening += (_, _) => Build();
        // Opening fires for a pointer's request only; the keyboard opens through OpenMediaMenu, which runs this builder.
        _menuBuilders.AddOrUpdate(menu, Build);
        // Assigned after the builder is registered, so the keyboard path through OpenMediaMenu
        // finds it.
        target.ContextMenu = menu;
        target.KeyDown += (_, e) =>
        {
            // The Menu key or Shift+F10 opens the same menu from the keyboard; marking the key
            // handled stops it from going on to other handlers.
            if (e.Key == Key.Apps || (e.Key == Key.F10 && e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
            {
                OpenMediaMenu(target);
                e.Handled = true;
            }
        };
    }
}
