/*
 * Runs the startup poster wall, its exit animation, the filling of wall artwork, card hover
 * previews, card buttons and route navigation for the main window. Each nested class holds fields
 * set by the code that creates it, and its methods are handed out as event handlers, dispatcher
 * posts or timer callbacks. The wall ticks every frame while it is still the window's current
 * wall. The finale fades and scales the wall away, then removes it after a fixed delay and leaves
 * the shell, chrome and sidebar settled. ShowRouteAsync takes a fresh token from NextPage, shows a
 * loading skeleton and dispatches on the route name.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;
using System.Net.Http;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class CatalogPreloadScope
    {
        /// <summary>
        /// Waits for the live load, then refreshes the guide only if a live catalog is stored by
        /// then; if liveLoad throws, the refresh is skipped and the exception propagates.
        /// </summary>
        internal async Task RefreshGuideAfterLiveAsync()
        {
            await liveLoad;
            if (owner._catalog.ContainsKey(MediaKind.Live))
                await owner.RefreshGuideAsync(ct);
        }

        /// <summary>
        /// Loads items and categories for one kind concurrently and returns the item count. While
        /// signing in, any failure other than cancellation is collected in failures, recorded, and
        /// counted as 0 items. Outside sign-in, or on cancellation, the exception propagates.
        /// </summary>
        internal async Task<int> LoadCatalogAsync(MediaKind kind)
        {
            try
            {
                await Task.WhenAll(owner.CatalogAsync(kind, ct), owner.CategoriesAsync(kind, ct));
                // The indexer throws if nothing was stored for this kind; during sign-in that is
                // caught like any other failure.
                return owner._catalog[kind].Count;
            }
            catch (Exception ex) when (signingIn && ex is not OperationCanceledException)
            {
                failures.Add(ex);
                Diagnostics.Record("login-catalog", ex);
                return 0;
            }
        }
    }

    private sealed class StartupWallScope
    {
        public Random random;
        public Canvas plane;
        public Canvas wallHost;
        public Control logo;
        public Border card;
        public Grid stage;
        public MainWindow owner;

        /// <summary>
        /// The index is ignored, so each call gives an independent random non-negative int; used as
        /// a sort key, this yields a random order.
        /// </summary>
        internal int RandomOrder(int index)
        {
            return random.Next();
        }

        /// <summary>
        /// Centers the plane in the new size, splitting any overflow evenly: a 1000-wide host and a
        /// 1200-wide plane give left = (1000 - 1200) / 2 = -100.
        /// </summary>
        internal void CenterPlane(object? sender, SizeChangedEventArgs e)
        {
            Canvas.SetLeft(plane, (e.NewSize.Width - plane.Width) / 2.0);
            Canvas.SetTop(plane, (e.NewSize.Height - plane.Height) / 2.0);
        }

        /// <summary>
        /// Sets the end state of the entrance: full opacity and no transform on the host, logo and
        /// card.
        /// </summary>
        internal void Reveal()
        {
            wallHost.Opacity = 1.0;
            logo.Opacity = 1.0;
            logo.RenderTransform = TransformOperations.Parse("none");
            card.Opacity = 1.0;
            card.RenderTransform = TransformOperations.Parse("none");
        }

        /// <summary>
        /// Unsubscribes first so the reveal happens once, and posts Reveal at Render priority
        /// rather than running it inside the attach event.
        /// </summary>
        internal void OnStageAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            stage.AttachedToVisualTree -= OnStageAttached;
            Dispatcher.UIThread.Post(Reveal, DispatcherPriority.Render);
        }

        internal void OnStartupTick(object? sender, EventArgs e)
        {
            // Once the window's _wall is no longer this stage, the clock stops itself; until then
            // each tick runs StartupFrame before WallTick.
            if (!ReferenceEquals(owner._wall, stage)) owner._startupClock?.Stop();
            else { owner.StartupFrame(); owner.WallTick(); }
        }
    }

    private sealed class ElapsedScope
    {
        public double value;

        internal bool HasStarted(double start)
        {
            // The comparison is inclusive: value 400 with start 400 counts as started.
            return value >= start;
        }
    }

    private sealed class WallFinale
    {
        public MainWindow owner;

        public Grid wall;

        public Control shell;

        public Control chrome;

        public Control sidebar;

        /// <summary>
        /// Removes the wall and passes it to ReleaseWall, then clears transitions and transforms
        /// and forces full opacity on every non-null control, so each ends settled whatever the
        /// animations left.
        /// </summary>
        internal void Finish()
        {
            owner._stage.Children.Remove(wall);
            owner.ReleaseWall(wall);
            Control[] controls = [shell, chrome, sidebar];
            foreach (Control control in controls)
            {
                if (control != null)
                {
                    control.Transitions = null;
                    control.RenderTransform = null;
                    control.Opacity = 1.0;
                }
            }
        }

        internal void Schedule()
        {
            Dispatcher.UIThread.Post(Play, DispatcherPriority.Render);
        }

        /// <summary>
        /// Records when the finale began and dims every tile to 0.2. The wall then grows to 1.16
        /// while fading out, the card and logo fade and shrink or grow away, and the shell settles
        /// from 1.035 to 1.0 after its transitions and transform are cleared.
        /// </summary>
        internal void Play()
        {
            owner._wallFinaleAt = Environment.TickCount64;
            foreach (var (_, border, _) in owner._wallTiles) border.Opacity = 0.2;
            SplineEasing easing = new SplineEasing(0.45, 0.0, 0.2, 1.0);
            MainWindow.CompositeScale(wall, 1.0, 1.16, 0, 1100, new SplineEasing(0.5, 0.0, 0.15, 1.0));
            MainWindow.CompositeFade(wall, 1.0, 0.0, 240, 960, easing);
            if (owner._wallCard is Border wallCard)
            {
                MainWindow.CompositeFade(wallCard, 1.0, 0.0, 0, 400, new CubicEaseIn());
                MainWindow.CompositeScale(wallCard, 1.0, 0.96, 0, 400, new CubicEaseIn());
            }
            if (owner._wallLogo is Control logo)
            {
                MainWindow.CompositeScale(logo, 1.0, 1.12, 0, 900, easing);
                MainWindow.CompositeFade(logo, 1.0, 0.0, 120, 640, easing);
            }
            if (shell != null)
            {
                shell.Transitions = null;
                shell.RenderTransform = null;
                MainWindow.CompositeScale(shell, 1.035, 1.0, 0, 1300, MainWindow.StartupOut);
            }
            if (chrome != null)
            {
                chrome.Transitions = null; chrome.RenderTransform = null; chrome.Opacity = 1;
            }
            if (sidebar != null)
            {
                // Order matters: transitions are cleared before the sidebar is hidden and shifted
                // 18px left, so the hidden state applies at once. Only then are the delayed
                // transitions attached and RevealSidebar posted, so the return to full opacity and
                // no transform is animated.
                sidebar.Transitions = null;
                sidebar.Opacity = 0.0;
                sidebar.RenderTransform = TransformOperations.Parse("translateX(-18px)");
                sidebar.Transitions = [new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(600.0),
                    Delay = TimeSpan.FromMilliseconds(420.0),
                    Easing = new CubicEaseOut()
                }, new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(700.0),
                    Delay = TimeSpan.FromMilliseconds(420.0),
                    Easing = MainWindow.StartupOut
                }];
                Dispatcher.UIThread.Post(RevealSidebar, DispatcherPriority.Render);
            }
            // Finish runs 1400 ms after Play starts.
            DispatcherTimer.RunOnce(Finish, TimeSpan.FromMilliseconds(1400.0));
        }

        internal void RevealSidebar()
        {
            sidebar.Opacity = 1.0;
            sidebar.RenderTransform = TransformOperations.Parse("none");
        }
    }

    private sealed class WallArtworkFill
    {
        public Func<bool> current;
        public List<Bitmap> images;
        public List<Bitmap> owned;
        public IReadOnlyList<Image> arts;

        internal bool IsCurrent()
        {
            return current.Invoke();
        }

        /// <summary>
        /// Appends the bitmap to images and owned, then places it in a spread of art slots.
        /// Starting at i = images.Count before the add, i steps by WallPosterSlots, and each i is
        /// scattered through i * 7 % arts.Count; with 30 arts, i = 2 lands on image 14.
        /// </summary>
        internal void Assign(Bitmap bitmap)
        {
            int first = images.Count;
            images.Add(bitmap);
            owned.Add(bitmap);
            for (int i = first; i < arts.Count; i += WallPosterSlots)
            {
                arts[i * 7 % arts.Count].Source = bitmap;
            }
        }

        /// <summary>
        /// Returns whether filling should go on. A failed or null load still returns IsCurrent(). A
        /// bitmap that arrives after the fill stops being current, or once all WallPosterSlots are
        /// taken, is disposed instead of assigned. OutOfMemoryException is not caught.
        /// </summary>
        internal async Task<bool> AcceptAsync(Task<Bitmap?> load)
        {
            Bitmap? bitmap;
            try
            {
                bitmap = await load;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return IsCurrent();
            }
            if (bitmap is null)
            {
                return IsCurrent();
            }
            if (!IsCurrent() || images.Count >= WallPosterSlots)
            {
                bitmap.Dispose();
                return IsCurrent();
            }
            Assign(bitmap);
            return true;
        }
    }

    private sealed class CardPreviewScope
    {
        public string shown;

        public MainWindow owner;

        public CatalogItem item;

        public CardPreview preview;

        public Task ready;

        public int version;

        public CancellationTokenSource lifetime;

        internal Control Content(TitleDetails details)
        {
            // Records the signature of the displayed content so RefreshAsync can skip details that
            // would look the same.
            shown = owner.PreviewSignature(item, details);
            return owner.CardPreviewContent(item, details, () => preview, ready);
        }

        internal CardPreview Preview()
        {
            return preview;
        }

        /// <summary>
        /// Ignores closed previews, details for another item, and details whose signature matches
        /// what is shown. The version counter lets only the newest refresh apply: an older call
        /// that resumes after a newer one began sees current != version and drops its result.
        /// </summary>
        internal async Task RefreshAsync(TitleDetails details)
        {
            if (!preview.IsOpen || details.Item.Key != item.Key || owner.PreviewSignature(item, details) == shown)
                return;
            int current = ++version;
            await owner.PrefetchPreviewArtAsync(item, details, lifetime.Token);
            if (preview.IsOpen && current == version && owner.PreviewSignature(item, details) != shown)
            {
                preview.Update(Content(details));
            }
        }

        internal void OnDetailsUpdated(TitleDetails details)
        {
            // The refresh task is not awaited.
            RefreshAsync(details);
        }

        /// <summary>
        /// Cancellation, service and HTTP failures are swallowed, so the preview keeps its first
        /// content.
        /// </summary>
        internal async Task LoadDetailsAsync()
        {
            try
            {
                TitleDetails details = await owner.DetailsAsync(item, lifetime.Token);
                OnDetailsUpdated(details);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is ServiceException || ex is HttpRequestException)
            {
            }
        }

        /// <summary>
        /// Unsubscribes, cancels in-flight work and disposes the token source. It clears the
        /// owner's _cardPreview only if that still refers to this preview, so a newer preview stays
        /// registered.
        /// </summary>
        internal void Close()
        {
            owner.DetailsUpdated -= OnDetailsUpdated;
            lifetime.Cancel();
            lifetime.Dispose();
            if (owner._cardPreview == preview)
            {
                owner._cardPreview = null;
            }
        }
    }

    private sealed class CardActions
    {
        public MainWindow owner;

        public CatalogItem item;

        public Grid art;

        public Func<CardPreview?> preview;

        public Button save;

        /// <summary>
        /// Starts the details view before closing the preview; Play closes the preview first.
        /// </summary>
        internal void OpenDetails()
        {
            owner.Run(ShowDetailsAsync);
            preview.Invoke()?.Close(false);
        }

        internal Task ShowDetailsAsync()
        {
            // The art grid is passed only when Motion is enabled; otherwise null is passed.
            return owner.ShowDetailsAsync(item, (Motion.Enabled ? art : null));
        }

        internal void Play()
        {
            preview.Invoke()?.Close(false);
            owner.Run(PlayAsync);
        }

        internal Task PlayAsync()
        {
            return owner.PlayItemAsync(item);
        }

        internal void ToggleFavorite()
        {
            owner.Run(ToggleFavoriteAsync);
        }

        internal Task ToggleFavoriteAsync()
        {
            return owner.ToggleFavoriteWithUndoAsync(item);
        }

        internal void UpdateSaveButton()
        {
            // With no profile, the item counts as not saved.
            bool saved = owner._profile?.IsFavorite(item) ?? false;
            CardStyle.SetRoundIcon(save, saved ? "check" : "plus", saved ? L.T("Aus Favoriten entfernen", "Remove from favorites") : L.T("Zu Favoriten hinzufügen", "Add to favorites"));
        }

        internal void OnTapped(object? sender, TappedEventArgs e)
        {
            // Taps on any Button, or inside one, are left to that button; all other taps open
            // details.
            if (e.Source is Visual source && source.FindAncestorOfType<Button>(includeSelf: true) == null)
            {
                OpenDetails();
            }
        }
    }

    internal Task NavigateAsync(string route) => ShowRouteAsync(route);

    /// <summary>
    /// With the new design, Einstellungen opens settings directly, skipping the overlay close, the
    /// new page token and the navigation update. Every other route gets a skeleton except Start and
    /// Einstellungen; Live TV uses the TV guide layout. A route without a case still updates state
    /// and shows the skeleton.
    /// </summary>
    private async Task ShowRouteAsync(string route)
    {
        if (route == "Einstellungen" && NavigationPreferences.NewDesign)
        {
            ShowSettings();
            return;
        }
        CloseSettingsOverlay();
        CancellationToken ct = NextPage();
        _route = route;
        _noticeBox.IsVisible = false;
        UpdateNavigation();
        if (route is not "Start" and not "Einstellungen")
            Loading(L.T("Dein Programm wird geladen …", "Loading your entertainment …"), route == "Live TV" ? SkeletonLayout.TvEpg : SkeletonLayout.Cards);
        try
        {
            switch (route)
            {
                case "Start":
                    await ShowHomeAsync(ct);
                    break;
                case "Filme":
                    await ShowCatalogAsync(MediaKind.Movie, ct);
                    break;
                case "Serien":
                    await ShowCatalogAsync(MediaKind.Series, ct);
                    break;
                case "Live TV":
                    await ShowLiveAsync(ct, null);
                    break;
                case "Suche":
                    await SearchAsync(_lastSearchTerm, true);
                    break;
                case "Meine Liste":
                    ShowSaved(false);
                    break;
                case "Meine Listen":
                    ShowSaved(false);
                    break;
                case "Verlauf":
                    ShowSaved(true);
                    break;
                case "Einstellungen":
                    ShowSettings();
                    break;
                case "Downloads":
                    ShowDownloads();
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception) when (exception is ServiceException or HttpRequestException)
        {
            // The error page appears only if this page's token was not cancelled. A
            // ServiceException shows its own message, while HTTP failures show generic text. Retry
            // reruns the same route, and a cancellation that is not this page's propagates.
            if (!ct.IsCancellationRequested) ErrorPage(exception is ServiceException ? exception.Message : L.T("Verbindung nicht möglich.", "Unable to connect."), async () => await ShowRouteAsync(route));
        }
    }
}
