/*
 * Wires the main window's media cards, detail heroes and catalog pages to their controls and to
 * the window's size. Most bind methods attach click and focus handlers once and return an action
 * that the caller runs later to redraw the parts that depend on the profile, such as progress and
 * favorites. The sizing helpers apply once when their control is attached to the visual tree and
 * follow the window's SizeChanged until it is detached. CatalogFilter returns an Action<bool> that
 * reads the category, search and sort controls, filters the prepared entries, sorts them through
 * the index and hands the result to the card grid.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The Canvas tint gets no wash at all. Any other tint gets a radial gradient centred 13% from
    /// the left edge. It fades from Glow(tint, 140) at the centre to Glow(tint, 0) at the rim, and
    /// each call builds a new brush.
    /// </summary>
    private static IBrush AmbientBrush(Color tint) => tint == AmbientColor.Canvas
        ? Brushes.Transparent
        : new RadialGradientBrush
        {
            Center = new RelativePoint(0.13, 0.5, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.13, 0.5, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
            // Stretched vertically and softened end-to-end: a barely-there wash
            // under the hero, not a spotlight.
            RadiusY = new RelativeScalar(1.1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Glow(tint, 140), 0), new GradientStop(Glow(tint, 0), 1) }
        };

    /// <summary>
    /// The query is deferred, so the catalog is enumerated each time the result is enumerated.
    /// Groups come out in the order their CategoryId first appears.
    /// </summary>
    private static IEnumerable<IGrouping<string, CatalogItem>> CategoryGroups(
        IEnumerable<CatalogItem> catalog)
        => from item in catalog group item by item.CategoryId;

    /// <summary>
    /// DistinctBy keeps the first item for each Key and preserves input order, so duplicates later
    /// in the sequence are dropped.
    /// </summary>
    private static CatalogItem[] DistinctMedia(IEnumerable<CatalogItem> items)
        => [.. items.DistinctBy(i => i.Key)];

    /// <summary>
    /// Like DistinctMedia, but keyed on the wrapped item's Key, so two entries for the same item
    /// keep only the first.
    /// </summary>
    private static SearchEntry[] DistinctSearchEntries(
        IEnumerable<SearchEntry> entries)
        => [.. entries.DistinctBy(
            e => e.Item.Key)];

    // Rescales a hosted page with the window; the optional left inset shrinks
    // as the content grows.
    private void ScaleWithContent(LayoutTransformControl host, bool keepInset)
    {
        // The margin is updated before the early return, so the inset follows the scale even when
        // the transform is reused. For example, a scale of 0.75 gives a left inset of 8 * 0.25 =
        // 2.
        void Apply()
        {
            double scale = ContentScale;
            if (keepInset)
                host.Margin = new Thickness(8 * (1 - scale), 0, 0, 0);
            // Keeps the existing transform when the scale is unchanged instead of replacing it
            // with an equal one on every resize.
            if (host.LayoutTransform is ScaleTransform current && current.ScaleX == scale)
                return;
            host.LayoutTransform = new ScaleTransform(scale, scale);
        }

        void OnSizeChanged(object? sender, SizeChangedEventArgs e) => Apply();

        // Applying on attach sizes the host before the first resize. Subscribing only while
        // attached, and unsubscribing on detach, means the window stops driving hosts that are off
        // screen. Each attach adds exactly one subscription.
        host.AttachedToVisualTree += (_, _) =>
        {
            Apply();
            SizeChanged += OnSizeChanged;
        };
        host.DetachedFromVisualTree += (_, _) => SizeChanged -= OnSizeChanged;
    }

    private void FollowHeroSize(Grid hero, Border side, Func<double>? height)
    {
        void Apply()
        {
            // With no height callback the hero uses HeroHeight() plus HeaderInset. The side panel
            // is 62% of the window width but never narrower than 820: a 1200-wide window gives
            // 744, clamped to 820, while 1600 gives 992.
            hero.Height = height is null ? HeroHeight() + HeaderInset : height();
            side.Width = Math.Max(Bounds.Width * 0.62, 820);
        }

        void OnSizeChanged(object? sender, SizeChangedEventArgs e) => Apply();

        hero.AttachedToVisualTree += (_, _) =>
        {
            Apply();
            SizeChanged += OnSizeChanged;
        };
        hero.DetachedFromVisualTree += (_, _) => SizeChanged -= OnSizeChanged;
    }

    // Play and resume controls of a detail hero; the returned action redraws
    // both after the progress changed.
    private Action BindDetailActions(CatalogItem item, Button play, ContentControl resume,
        Button details, Button trailerButton, string trailer)
    {
        // The rail is shown only when progress has both a positive position and a positive
        // duration. Otherwise the content is cleared so no stale rail remains.
        void UpdateResume()
        {
            WatchProgress? progress = ResumeProgress(item);
            resume.IsVisible = progress is { PositionMs: > 0, DurationMs: > 0 };
            if (!resume.IsVisible)
            {
                resume.Content = null;
                return;
            }
            Border rail = CardStyle.ProgressRail(progress!.Fraction, 3);
            rail.Width = 240;
            rail.VerticalAlignment = VerticalAlignment.Center;
            StackPanel row = Ui.Row(12, rail);
            if (progress.Episode is { } episode)
            {
                // An empty episode title drops the separator, leaving only the season/episode
                // label.
                string text = SeasonEpisodeLabel(episode) + (episode.Title.Length > 0 ? " · " + episode.Title : "");
                TextBlock label = Ui.Text(text, 13, Ui.TextSecondary, FontWeight.Medium);
                label.MaxLines = 1;
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                label.MaxWidth = 328;
                row.Children.Add(label);
            }
            resume.Content = row;
        }

        // There are three cases. With no usable progress the label reads Watch for series and Play
        // otherwise. Episode progress gives Resume with its season/episode, and other progress
        // gives Resume with the minutes left.
        string PlayLabel()
        {
            WatchProgress? progress = ResumeProgress(item);
            if (progress is not { PositionMs: > 0, DurationMs: > 0 })
                return item.Kind == MediaKind.Series ? L.T("Ansehen", "Watch") : L.T("Abspielen", "Play");
            if (progress.Episode is { } episode)
                return L.T("Fortsetzen · ", "Resume · ") + SeasonEpisodeLabel(episode);
            return L.T($"Fortsetzen · noch {MinutesLeft(progress)} Min.", $"Resume · {MinutesLeft(progress)} min left");
        }

        void UpdatePlay()
        {
            string label = PlayLabel();
            play.Content = Ui.Row(10, Ui.Icon("play", Ui.OnAction, 18), Ui.Text(label, 15, Ui.OnAction, FontWeight.SemiBold));
            // The accessible name is set to the same text as the visible label, so screen readers
            // follow the resume state.
            AutomationProperties.SetName(play, label);
        }

        // Handlers are added on each call, so binding the same buttons twice would run each action
        // twice.
        play.Click += (_, _) => Run(() => PlayItemAsync(item));
        details.Click += (_, _) => Run(() => ShowDetailsAsync(item, null));
        trailerButton.Click += (_, _) => OpenUrl(trailer);
        // Play and resume each read ResumeProgress themselves, so both reflect the progress at the
        // moment the returned action runs.
        return () =>
        {
            UpdatePlay();
            UpdateResume();
        };
    }

    // Poster tile: progress rail, open on click, and the focus actions that are
    // built the first time the tile or its row receives keyboard focus.
    private Action BindPosterTile(CatalogItem item, Grid tile, Grid cover, Border rail,
        TextBlock watched, Button open)
    {
        // Holds the focus actions once built, so they are created at most once for each tile.
        Control? actions = null;

        void RefreshProgress()
        {
            // Several progress records can share the item's key. The most recently updated one
            // wins.
            WatchProgress? progress = _profile.Data.Progress.Values
                .Where(p => p.Item.Key == item.Key)
                .OrderByDescending(p => p.Updated)
                .FirstOrDefault();
            // The rail and the watched text are shown or hidden together.
            rail.IsVisible = watched.IsVisible = progress is not null;
            if (progress is null)
                return;
            CardStyle.SetProgress(rail, progress.Fraction);
            // A fraction of 0.43 becomes "43% watched"; finished progress shows Watched instead of
            // a percentage.
            watched.Text = progress.Finished
                ? L.T("Angesehen", "Watched")
                : Math.Round(progress.Fraction * 100).ToString(L.Culture) + L.T(" % angesehen", "% watched");
        }

        void EnsureActions()
        {
            if (actions is null)
                tile.Children.Add(actions = FocusActions(tile, item, CardTitleWidth, 231));
        }

        // Live items open the channel. Other items open details, and the cover is passed only when
        // Motion.Enabled is true, otherwise null.
        open.Click += (_, _) => Run(() => item.Kind != MediaKind.Live
            ? ShowDetailsAsync(item, Motion.Enabled ? cover : null)
            : ShowLiveChannelAsync(item));
        tile.PropertyChanged += (_, e) =>
        {
            // Only reacts when keyboard focus enters the tile; focus leaving it is ignored.
            if (e.Property != InputElement.IsKeyboardFocusWithinProperty || !tile.IsKeyboardFocusWithin)
                return;
            EnsureActions();
            if (tile.Parent is Panel row)
            {
                int position = row.Children.IndexOf(tile);
                // Also runs the builder registered for the tile just before this one in the row,
                // if any. The first tile in a row has no predecessor.
                if (position > 0 && CardActionBuilders.TryGetValue(row.Children[position - 1], out Action? build))
                    build();
            }
        };
        tile.AttachedToVisualTree += (_, _) =>
        {
            // Builds the actions immediately if the parent already holds keyboard focus when the
            // tile is attached.
            if (tile.Parent is InputElement parent && parent.IsKeyboardFocusWithin)
                EnsureActions();
        };
        return RefreshProgress;
    }

    // Hover/focus overlay of a media card; the returned action redraws the
    // favorite button.
    private Action BindCardOverlay(CatalogItem item, Control tile, Border overlay,
        Button play, Button menu, Button favorite)
    {
        void UpdateFavorite()
        {
            // A null profile counts as not saved.
            bool saved = _profile?.IsFavorite(item) ?? false;
            CardStyle.SetRoundIcon(favorite, "heart", saved
                ? L.T("Aus Favoriten entfernen", "Remove from favorites")
                : L.T("Zu Favoriten hinzufügen", "Add to favorites"));
            // Filling the heart with its stroke colour turns the outline into a solid heart for
            // saved items.
            if (saved && favorite.Content is Avalonia.Controls.Shapes.Path heart)
                heart.Fill = heart.Stroke;
        }

        void UpdateOverlay()
        {
            // The overlay is visible and clickable only while keyboard focus is inside the tile.
            // There is no initial call, so it keeps its starting state until focus first changes.
            overlay.Opacity = tile.IsKeyboardFocusWithin ? 1 : 0;
            overlay.IsHitTestVisible = tile.IsKeyboardFocusWithin;
        }

        play.Click += (_, _) => Run(() => item.Kind == MediaKind.Live ? ShowLiveChannelAsync(item) : PlayItemAsync(item));
        menu.Click += (_, _) => OpenMediaMenu(tile);
        favorite.Click += (_, _) => Run(() => ToggleFavoriteWithUndoAsync(item));
        tile.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsKeyboardFocusWithinProperty)
                UpdateOverlay();
        };
        return UpdateFavorite;
    }

    private Action BindSaveButton(CatalogItem item, Button button, bool myList)
    {
        void Update()
        {
            bool saved = _profile.IsFavorite(item);
            // In my-list mode the text always reads My list. The icon and the accessible name
            // still follow the saved state.
            string label = myList ? L.T("Meine Liste", "My list")
                : saved ? L.T("Gemerkt", "Saved")
                : L.T("Merken", "Save");
            button.Content = Ui.Row(9, Ui.Icon(saved ? "check" : "plus", Ui.TextPrimary, 20), Ui.Text(label, 14, Ui.TextPrimary, FontWeight.SemiBold));
            AutomationProperties.SetName(button, saved
                ? L.T("Aus Favoriten entfernen", "Remove from favorites")
                : L.T("Zu Favoriten hinzufügen", "Add to favorites"));
        }

        button.Click += (_, _) => Run(() => ToggleFavoriteWithUndoAsync(item));
        return Update;
    }

    // Category, search and sort of a catalog page. A token matches the title
    // key, the entry's search text or the year; two- and three-letter tokens
    // also match the entry's codes. Unchanged filters are not redrawn.
    private Action<bool> CatalogFilter(CatalogBrowseState state, CatalogIndex index,
        List<(CatalogItem Item, int Index, string Text, string[] Codes)> entries,
        ComboBox category, TextBox search, ComboBox sort, TextBlock count, CatalogCardGrid cards,
        CancellationToken ct)
    {
        (string Category, string Search, int Sort)? renderedFilter = null;

        void Apply(bool restore)
        {
            // After cancellation every call is a no-op, including calls from the control handlers
            // below.
            if (ct.IsCancellationRequested)
                return;
            var filter = (
                Category: (category.SelectedItem as Category)?.Id ?? "",
                Search: search.Text ?? "",
                Sort: Math.Max(0, sort.SelectedIndex));
            // The filter is compared as read from the controls, so an unchanged filter returns
            // early even when restore is true. A SelectedIndex of -1 is clamped to 0 before
            // comparing.
            if (renderedFilter == filter)
                return;
            renderedFilter = filter;
            state.CategoryId = (category.SelectedItem as Category)?.Id ?? "";
            state.Search = search.Text ?? "";
            state.Sort = (CatalogSort)Math.Max(0, sort.SelectedIndex);

            string[] tokens = TextTools.SearchTokens(state.Search);
            // Only tokens of two or three characters get an upper-cased code, so "de 2019" yields
            // codes "DE" and null.
            string?[] codes = tokens
                .Select(t => t.Length is 2 or 3 ? t.ToUpperInvariant() : null)
                .ToArray();
            var items = new List<CatalogItem>();
            var positions = new List<int>();
            foreach (var entry in entries)
            {
                // An empty category id matches every entry.
                if (state.CategoryId.Length > 0 && entry.Item.CategoryId != state.CategoryId)
                    continue;
                string title = index.TitleKeys[entry.Index];
                bool match = true;
                // Every token must match at least one field. With no tokens, all entries in the
                // category match. For example, "de 2019" matches an entry whose codes contain "DE"
                // and whose year is "2019".
                for (int i = 0; match && i < tokens.Length; i++)
                {
                    match = title.Contains(tokens[i], StringComparison.Ordinal)
                        || entry.Text.Contains(tokens[i], StringComparison.Ordinal)
                        || entry.Item.Year == tokens[i]
                        || codes[i] is { } code && Array.IndexOf(entry.Codes, code) >= 0;
                }
                if (match)
                {
                    items.Add(entry.Item);
                    positions.Add(entry.Index);
                }
            }

            // The positions are passed in step with the items, so the index can sort by each
            // entry's precomputed position.
            CatalogItem[] sorted = index.Sort(items.ToArray(), positions.ToArray(), state.Sort);
            // N0 adds group separators for L.Culture, for example 1,234 titles in English.
            count.Text = sorted.Length.ToString("N0", L.Culture) + L.T(" Titel", " titles");
            cards.SetItems(sorted, L.T("Keine passenden Titel gefunden. Ändere die Suche oder Kategorie.",
                "No matching titles found. Try another search or category."), restore);
        }

        category.SelectionChanged += (_, _) => Apply(false);
        sort.SelectionChanged += (_, _) => Apply(false);
        // Typing only resets the stored search, offset and focus key. It does not call Apply, so
        // results change only when the returned action runs.
        search.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty && !ct.IsCancellationRequested)
            {
                state.Search = search.Text ?? "";
                state.Offset = 0;
                state.FocusKey = null;
            }
        };
        return Apply;
    }
}
