/*
 * Wires one built home page to the window's shared state. WireHome returns two refresh closures
 * that remember the last arrays they showed, and hooks the page's ScrollViewer: attaching
 * subscribes to CatalogChanged and restores _homeOffset, detaching unsubscribes, and scrolling
 * records _homeOffset. Each handler first checks that this page is still the window's _cachedHome
 * for the active _profile, so a page that has been replaced leaves shared state alone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Keeps the cached home page current: the Continue watching and
    /// favourites rows refill only when their contents change, the page
    /// rebuilds when the catalogue changes underneath it, and its scroll
    /// position survives leaving and returning.
    /// </summary>
    private (Action RefreshContinueWatching, Action RefreshFavorites) WireHome(ScrollViewer scroll, ProfileStore profile, HomeIdentity identity, ContentControl continued, ContentControl favorites, Action refitHero)
    {
        // Null until the first refresh, so the first call always fills or hides its row, even when
        // the result is empty.
        WatchProgress[]? previousProgress = null;
        CatalogItem[]? previousFavorites = null;
        bool attached = false;

        void RefreshContinueWatching()
        {
            // A refresh for a profile other than the active one is ignored.
            if (profile != _profile) return;
            // Newest first, so DistinctBy keeps the most recently updated entry for each item key,
            // and at most 18 entries reach the row.
            WatchProgress[] progress = profile.Data.Progress.Values
                .Where(p => !p.Finished && _categories.ContainsKey(p.Item.Kind) && !profile.IsContinueWatchingHidden(p.Item) && IsVisibleContent(p.Item))
                .OrderByDescending(p => p.Updated)
                .DistinctBy(p => p.Item.Key)
                .Take(18)
                .ToArray();
            // SequenceEqual compares with the elements' default equality; an unchanged list leaves
            // the row and the hero fit untouched.
            if (previousProgress != null && previousProgress.SequenceEqual(progress)) return;
            previousProgress = progress;
            continued.IsVisible = progress.Length != 0;
            continued.Content = progress.Length != 0 ? ContinueWatchingRow(progress) : null;
            // The row's visibility or content has just changed, so the hero is refit after it.
            refitHero();
        }

        void RefreshFavorites()
        {
            if (profile != _profile) return;
            CatalogItem[] items = profile.Data.Favorites
                .Where(i => i.Kind != MediaKind.Live && _categories.ContainsKey(i.Kind) && IsVisibleContent(i))
                .Take(18)
                .ToArray();
            if (previousFavorites != null && previousFavorites.SequenceEqual(items)) return;
            previousFavorites = items;
            favorites.IsVisible = items.Length != 0;
            favorites.Content = items.Length != 0
                ? MediaRow(L.T("Deine Favoriten", "Your favorites"), items, () => NavigateAsync("Meine Listen"))
                : null;
        }

        bool IsCurrent() => _cachedHome == scroll && profile == _profile && !_shuttingDown;

        void OnCatalogChanged()
        {
            // Rebuilds only while on screen, still current, and when the catalogue state no longer
            // matches the identity this page was built for.
            if (attached && IsCurrent() && HomeState() != identity)
                Run(() => ShowHomeAsync(_pageCts.Token));
        }

        scroll.ScrollChanged += (_, _) =>
        {
            if (attached && IsCurrent()) _homeOffset = scroll.Offset;
        };
        scroll.AttachedToVisualTree += (_, _) =>
        {
            attached = true;
            CatalogChanged += OnCatalogChanged;
            // Read before the post, so a ScrollChanged during layout, which also writes
            // _homeOffset, cannot change the offset that gets restored.
            Vector offset = _homeOffset;
            Dispatcher.UIThread.Post(() =>
            {
                if (attached && IsCurrent()) scroll.Offset = offset;
            }, DispatcherPriority.Loaded);
        };
        scroll.DetachedFromVisualTree += (_, _) =>
        {
            // Unsubscribing here stops a page that is off screen from triggering rebuilds.
            attached = false;
            CatalogChanged -= OnCatalogChanged;
        };

        return (RefreshContinueWatching, RefreshFavorites);
    }
}
