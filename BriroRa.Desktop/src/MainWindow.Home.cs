using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BriroRa.Core;
using CatalogRow = System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IReadOnlyList<BriroRa.Core.CatalogItem>>;
using Path = System.IO.Path;

namespace BriroRa.Desktop {
public sealed partial class MainWindow : Window {
    private Control ContinueCard(WatchProgress entry) {
        var item = entry.Item;
        // Details may not be loaded yet. In that case details stays null and PreviewArtwork works
        // from the item alone.
        _details.TryGetValue(item.Key, out var details);
        // Episodes carry their own still; movies fall back to the catalogue's backdrop/poster.
        string preview = entry.Episode?.Image is {Length: > 0} still ? still : PreviewArtwork(item, details);
        var card = new Grid {Width = WideCardWidth, Height = WideCardHeight, ClipToBounds = true, Background = Ui.Surface};
        var fallback = Ui.Text(item.DisplayName, 16, Ui.TextSecondary, FontWeight.SemiBold);
        fallback.Margin = new(16);
        card.Children.Add(fallback);
        card.Children.Add(MediaPreview(item, preview, 600, Stretch.UniformToFill, false));
        // Scrim for the play glyph and progress rail only (the duration line is its own caption),
        // covering the whole text area so the play glyph lands at the rail's horizontal center.
        // Fades toward the top; non-interactive, so the raised glyph still receives its click.
        card.Children.Add(new Border {
            Height = 60, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
            Background = CardStyle.Scrim(Ui.Canvas, (0, 0), (166, 1))
        });
        // The play glyph marks what will play rather than advertising that anything can: shown on
        // hover alone, so resting cards carry no tinted ring.
        var glyph = new Border {
            Width = 48, Height = 48, CornerRadius = new(24),
            Background = new SolidColorBrush(CardStyle.ColorOf(Ui.Canvas), 0.6), Opacity = 0, IsHitTestVisible = false,
            Child = Ui.Icon("play", Ui.TextPrimary, 18),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        if (Motion.Enabled)
            glyph.Transitions = [new DoubleTransition {Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(160)}];
        card.Children.Add(glyph);
        var rail = CardStyle.ProgressRail(entry.Fraction);
        rail.Margin = new(12, 0, 12, 10);
        rail.VerticalAlignment = VerticalAlignment.Bottom;
        card.Children.Add(rail);
        // On a Continue Watching card the caption names what will actually resume: the series and
        // episode when there is one, and either way how long is left — the thin rail alone was too
        // subtle to read.
        var title = Ui.Text(item.DisplayName, 15, Ui.TextPrimary, FontWeight.SemiBold);
        title.MaxWidth = WideCardWidth;
        // The remaining minutes go into both language variants, so MinutesLeft runs twice.
        string left = L.T($"Noch {MinutesLeft(entry)} Min.", $"{MinutesLeft(entry)} min left");
        var caption = Ui.Text(entry.Episode is {} episode ? $"{SeasonEpisodeLabel(episode)} · {left}" : left,
            13, Ui.TextSecondary);
        var clip = Ui.Poster(card, CardStyle.WideRadius);
        var button = new Button {
            Content = Ui.Stack(10, clip, Ui.Stack(3, title, caption)),
            VerticalAlignment = VerticalAlignment.Top
        };
        button.Classes.Add("card");
        AutomationProperties.SetName(button, item.DisplayName + L.T(" – Weiterschauen", " – Continue watching"));
        button.PointerEntered += delegate { glyph.Opacity = 1; };
        button.PointerExited += delegate { glyph.Opacity = 0; };
        // Clicking plays the title and leaves resume handling to PlayItemAsync. The card passes
        // only the item, not the episode.
        button.Click += delegate { Run(() => PlayItemAsync(item)); };
        AttachMediaMenu(button, item, history: false);
        return button;
    }

    private HomeIdentity HomeState() => new(
        _profile,
        L.Culture.Name,
        _catalogGeneration,
        _metadataGeneration,
        _profile.AdultContentAccessible,
        _catalog.GetValueOrDefault(MediaKind.Movie),
        _catalog.GetValueOrDefault(MediaKind.Series),
        _catalog.GetValueOrDefault(MediaKind.Live),
        _trends,
        _categories.GetValueOrDefault(MediaKind.Movie),
        _categories.GetValueOrDefault(MediaKind.Series),
        _categories.GetValueOrDefault(MediaKind.Live));

    /// <summary>
    /// Dropping the cached control, its identity and the hero hook together forces the next
    /// ShowHomeAsync to build from the top.
    /// </summary>
    private void ClearHomeCache() {
        _cachedHome = null;
        _cachedHomeIdentity = null;
        _refreshCachedHome = null;
        _homeOffset = default;
    }

    private Task ShowHomeAsync(CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        var identity = HomeState();
        // Reuse the built Home only while every input captured by HomeState compares equal. A new
        // profile, culture, catalogue or metadata generation, adult access flag, catalogue list,
        // trend list or category list all force a full rebuild.
        if (_cachedHome is {} cached && _cachedHomeIdentity == identity) {
            // Controls can have only one parent, so the cached ScrollViewer is re-parented wholesale
            // (scroll position, header fade and every loaded poster come back as they were).
            _body.Content = cached;
            // A cache hit still reloads the spotlight through the hook saved at build time, then
            // refreshes the watch-dependent rows.
            _refreshCachedHome?.Invoke( );
            RefreshWatchState();
            return Task.CompletedTask;
        }
        var profile = _profile;
        // A different profile has its own watch history, so its Home starts at the top.
        if (!ReferenceEquals(_cachedHomeIdentity?.Profile, profile))
            _homeOffset = default;
        // The offset is read before building and written back at the end, because the build
        // replaces _homeOffset's owner state. ClearHomeCache is the only other place that zeroes
        // it.
        var offset = _homeOffset;
        var root = Ui.Stack(0);
        var scroll = Ui.Scroll(root);
        scroll.Name = "HomeScroll";
        scroll.Classes.Add("under-header");
        scroll.Background = Ui.Canvas;
        bool attached = false;
        CatalogItem[] recentFilms = [.. (_catalog.GetValueOrDefault(MediaKind.Movie) ?? [])
            .Where(IsVisibleContent)
            .OrderByDescending(x => x.Added)];
        CatalogItem[] recentSeries = [.. (_catalog.GetValueOrDefault(MediaKind.Series) ?? [])
            .Where(IsVisibleContent)
            .OrderByDescending(x => x.Added)];
        // Films come first, then series, each newest first. That is why the Take(24) filters below
        // give the 24 most recently added of each kind.
        CatalogItem[] all = [.. recentFilms.Concat(recentSeries)];
        // Map each trending title onto its playable catalogue item.
        CatalogItem[] trendItems = [.. _trends
            .Select(t => (Title: t, Item: TmdbClient.MatchAvailable(t, all)))
            .Where(x => x.Item is not null)
            .Select(x => x.Item!)
            .DistinctBy(x => x.Key)];
        BillboardSlide[] spotlight = BillboardSlides(trendItems, recentFilms, recentSeries);
        Action refitHero = () => {};
        Action reloadHero = () => {};
        var continued = new ContentControl();
        if (spotlight.Length > 0) {
            var ambience = new Ambience();
            // The spotlight leaves room below it for the Continue watching row (BillboardHeight),
            // and only rotates while attached.
            root.Children.Add(Billboard(spotlight, ambience, () => attached, () => continued.Bounds.Height, out reloadHero, out refitHero));
            root.Children.Add(AmbientSpill(ambience));
        } else {
            root.Children.Add(new Border {
                Margin = new(48, HeaderInset + HeaderSolidOffset, 48, ModalShadow),
                Child = Ui.Stack(18,
                    Ui.Text(L.T("Aktuell sind keine Filme oder Serien verfügbar.", "No movies or series are currently available."), 28, Ui.TextPrimary),
                    ActionButton("Live TV", "play", "primary", () => NavigateAsync("Live TV")))
            });
        }
        var rows = Ui.Stack(HeaderSolidOffset);
        rows.Margin = new(HeaderSolidOffset, 8, 0, 64);
        var favorites = new ContentControl();
        var (refreshContinue, refreshFavorites) = WireHome(scroll, profile, identity, continued, favorites, () => refitHero());
        // Tag holds a refresh closure that is invoked once now to fill the row and can be called
        // again later.
        continued.Tag = refreshContinue;
        refreshContinue();
        rows.Children.Add(continued);
        rows.Children.Add(NewEpisodesRow(profile, () => attached));
        rows.Children.Add(LiveNowRow(profile));
        rows.Children.Add(BecauseYouWatchedRows(profile, () => attached));
        if (trendItems.Length > 0)
            rows.Children.Add(MediaRow(L.T("Diese Woche im Trend", "Trending this week"),
                trendItems.Take(18), null));
        CatalogItem[] newMovies = [.. all.Where(x => x.Kind == MediaKind.Movie).Take(24)];
        CatalogItem[] newSeries = [.. all.Where(x => x.Kind == MediaKind.Series).Take(24)];
        if (newMovies.Length > 0)
            rows.Children.Add(MediaRow(L.T("Neu hinzugefügte Filme", "Recently added movies"), newMovies, () => NavigateAsync("Filme")));
        if (newSeries.Length > 0)
            rows.Children.Add(MediaRow(L.T("Neu hinzugefügte Serien", "Recently added series"), newSeries, () => NavigateAsync("Serien")));
        favorites.Tag = refreshFavorites;
        refreshFavorites();
        rows.Children.Add(favorites);
        root.Children.Add(rows);
        scroll.ScrollChanged += delegate {
            // Scroll events raised while the cached scroller is detached, for example during
            // re-parenting, must not refit the hero.
            if (!attached) return;
            refitHero();
        };
        // This flag is shared with the hero and the row builders through the lambdas above, so
        // they can tell whether the Home is on screen.
        scroll.AttachedToVisualTree += delegate { attached = true; };
        scroll.DetachedFromVisualTree += delegate { attached = false; };
        _cachedHome = scroll;
        _cachedHomeIdentity = identity;
        _refreshCachedHome = reloadHero;
        _homeOffset = offset;
        _body.Content = scroll;
        return Task.CompletedTask;
    }
    private bool IsVisibleContent(CatalogItem item) => true;

    // The profile's recently watched channels that the live catalogue still holds, on their own row.
    private Control LiveNowRow(ProfileStore profile) {
        var live = _catalog.GetValueOrDefault(MediaKind.Live) ?? [];
        CatalogItem[] channels = [.. profile.Data.RecentLiveChannelKeys
            .Select(key => live.FirstOrDefault(c => c.Key == key)).OfType<CatalogItem>().Where(IsVisibleContent)];
        return channels.Length > 0 ? MediaRow(L.T("Jetzt live", "Live now"), channels, () => NavigateAsync("Live TV")) : new ContentControl();
    }

    // "Meine Listen": a tile per list over a row per list (favourites, watch later, the own lists),
    // kept current by StartShelves while the page is shown.
    private void ShowLists() {
        var shelves = new StartShelves {
            owner = this, profile = _profile!, shelves = new(), generation = _catalogGeneration,
            rows = Ui.Stack(36), overview = new WrapPanel()
        };
        var header = Ui.Stack(10, Ui.Text(L.T("Meine Listen", "My lists"), 36, Ui.TextPrimary, FontWeight.Bold),
            Ui.Text(L.T("Favoriten, Später ansehen und deine eigenen Listen.", "Favourites, watch later and your own lists."), 15, Ui.TextSecondary));
        var page = Ui.Stack(24, header, shelves.overview, shelves.rows);
        page.Margin = new(48, 28, 48, 50);
        page.AttachedToVisualTree += shelves.OnAttached;
        page.DetachedFromVisualTree += shelves.OnDetached;
        page.Tag = new Action(shelves.Render);
        shelves.Render();
        _body.Content = Ui.Scroll(page);
    }

    private static IEnumerable<Category> VisibleCategories(IEnumerable<Category> categories) => categories;
    private static string ListName(MediaList list) => list.Name == "Später ansehen" ? L.T("Später ansehen", "Watch later") : list.Name;

    internal void OpenMediaMenu(Control target) {
        if (target.ContextMenu is not {} menu) return;
        if (_menuBuilders.TryGetValue(menu, out var build)) build();
        menu.Open(target);
    }

    private MenuItem MenuAction(string label, Func<Task> action, string icon = "plus", bool danger = false) {
        var item = new MenuItem {Header = label, Icon = Ui.Icon(icon, danger ? Quiet.Error : Ui.TextSecondary, 17)};
        if (danger) item.Classes.Add("danger");
        // Marking the click handled stops it from bubbling to the tile button underneath, which
        // would otherwise also play the title.
        item.Click += (_, e) => { e.Handled = true; Run(action); };
        return item;
    }

    /// <summary>Bold title with a small kind/year caption (the details head without image/description).</summary>
    private Control MenuHeader(CatalogItem item) {
        // Channels keep their square logo (a 2:3 crop of a wide logo would be nonsense); titles wear
        // their poster, the native proportion this surface everywhere else uses.
        Control art = item.Kind == MediaKind.Live
            ? ChannelLogo(item, 56, 40, 6)
            : MediaPreview(item, item.Poster, 120, Stretch.UniformToFill, true);
        // Channels get a 56-wide logo box, while titles get a 60-high poster box. Both boxes use
        // 40 for the other dimension.
        var thumb = new Border {
            Width = item.Kind == MediaKind.Live ? 56 : 40, Height = item.Kind == MediaKind.Live ? 40 : 60,
            CornerRadius = new(6), ClipToBounds = true, Background = Ui.SurfaceRaised, Child = art,
            VerticalAlignment = VerticalAlignment.Center
        };
        var title = Ui.Text(item.DisplayName, 14, Ui.TextPrimary, FontWeight.SemiBold);
        title.MaxWidth = 210;
        var meta = Ui.Row(8, Ui.Text(item.Kind == MediaKind.Live ? "Live TV" : item.KindLabel, 12, Ui.TextSecondary));
        // The year from loaded details wins when it is non-empty; otherwise the catalogue year is
        // used. If no details are loaded, metaDetails is null and the short-circuit skips it.
        string metaYear = _details.TryGetValue(item.Key, out var metaDetails) && metaDetails.Year.Length > 0 ? metaDetails.Year : item.Year;
        // Year and the quality rating share the metadata line, so favourite/watch-later entries
        // carry the same at-a-glance context the detail page shows.
        if (metaYear.Length > 0 && item.Kind != MediaKind.Live)
            meta.Children.Add(Ui.Text(metaYear, 12, Ui.TextSecondary));
        // The details rating is used only when it normalises to something non-empty. Otherwise the
        // catalogue rating is normalised instead, and an empty result hides the score.
        string metaRating = Ratings.Normalize(metaDetails is not null && Ratings.Normalize(metaDetails.Rating, "").Length > 0
            ? metaDetails.Rating : item.Rating, "");
        if (metaRating.Length > 0 && item.Kind != MediaKind.Live)
            meta.Children.Add(Ui.RatingScore(metaRating, compact: true));
        var info = Ui.Stack(5, title, meta);
        info.VerticalAlignment = VerticalAlignment.Center;
        var head = new Grid {ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12};
        head.Children.Add(thumb);
        Grid.SetColumn(info, 1);
        head.Children.Add(info);
        return head;
    }

    private async Task ToggleFavoriteWithUndoAsync(CatalogItem item) {
        var profile = _profile;
        // Adding a favourite needs no undo. Only removal goes through RemoveFavoriteAsync, which
        // returns the entry to restore.
        if (!profile.IsFavorite(item)) {
            await profile.ToggleFavoriteAsync(item);
            RefreshWatchState();
            return;
        }
        var removed = await profile.RemoveFavoriteAsync(item);
        // The profile may have changed while the removal was awaited. In that case this page no
        // longer shows that profile, so neither refresh nor undo applies.
        if (!ReferenceEquals(profile, _profile)) return;
        RefreshWatchState();
        // A null result means there was nothing to remove, so no undo is offered.
        if (removed is null) return;
        NotifyUndo(L.T($"„{item.DisplayName}“ aus den Favoriten entfernt.", $"“{item.DisplayName}” removed from favorites."), async () => {
            // Undo restores into the profile captured at removal and only while it is still
            // active. An undo from another profile's session does nothing.
            if (!ReferenceEquals(profile, _profile)) return;
            await profile.RestoreEntryAsync(removed);
            RefreshWatchState();
        });
    }

    private async Task RemoveHistoryAsync(CatalogItem item) {
        var profile = _profile;
        // Removal returns the data needed to restore both history and progress. That data is kept
        // in the undo closure, not in the store.
        var removed = await profile.RemoveHistoryWithUndoAsync(item);
        // Same guard as for favourites: a profile switch during the await drops the refresh and
        // the undo offer.
        if (!ReferenceEquals(profile, _profile)) return;
        RefreshWatchState();
        NotifyUndo(L.T($"Verlauf und Fortschritt von „{item.DisplayName}“ gelöscht.", $"History and progress for “{item.DisplayName}” deleted."), async () => {
            if (!ReferenceEquals(profile, _profile)) return;
            await profile.RestoreHistoryAsync(removed);
            RefreshWatchState();
        });
    }
}
}
