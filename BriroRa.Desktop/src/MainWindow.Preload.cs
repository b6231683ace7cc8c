/*
 * Drives sign-in startup. PreloadAsync starts player warm-up, trends, the three catalogue kinds
 * and the TV guide together, then awaits them in a fixed order while moving the startup progress
 * from 5 to 100. Background tags each catalogue failure with its kind and collects it, so one
 * failing kind does not stop the others; PreloadAsync rethrows only when three failures remain.
 * RefreshGuideAsync uses a generation counter to allow one guide pass per catalogue generation,
 * and it keeps a result only if that generation is still current. ShowStartupWall builds the
 * animated poster mosaic shown while all this runs.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using BriroRa.Core;
using LibVLCSharp.Shared;
using System.Net.Http;
using System.IO.Pipes;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    private async Task PreloadAsync(CancellationToken ct, bool signingIn = false)
    {
        _guideTimer.Stop();
        ShowStartup(L.T("Sender werden geladen …", "Loading channels …"), 5);
        // Warm-up starts first but is awaited last, near 95 percent, so it overlaps every
        // catalogue and guide load.
        var warm = PlaybackRuntime.WarmAsync(100);
        var trendsLoad = Task.Run(
            async () => _xc.Account is null ? Array.Empty<TmdbTitle>() : await _tmdb.TrendsAsync(ct),
            ct);
        ObserveBackground(trendsLoad);
        var failures = new List<Exception>();
        Task<int> Load(MediaKind kind) => Background(() => _xc.LoadAsync(kind, values =>
        {
            _catalog[kind] = values;
            failures.RemoveAll(e => Equals(e.Data[FailedKindKey], kind));
        }, ct), failures, kind);
        // All three loads start before any await and run concurrently. They are awaited as live,
        // movies, series, so the progress text follows that order even if another kind finishes
        // first.
        var liveLoad = Load(MediaKind.Live);
        var movieLoad = Load(MediaKind.Movie);
        var seriesLoad = Load(MediaKind.Series);
        // A failure on any of these is collected into failures rather than bubbling.
        ObserveBackground(movieLoad);
        ObserveBackground(seriesLoad);
        var guideLoad = RefreshGuideAsync(ct);
        ObserveBackground(guideLoad);
        // The count is 0 when the live load failed, because Background returns 0 instead of
        // throwing.
        var ready = await liveLoad;
        StartupProgress(L.T(ready.ToString("N0", L.Culture) + " Sender bereit · Filme werden geladen …",
                            ready.ToString("N0", L.Culture) + " channels ready · Loading movies …"), 22);
        var movies = await movieLoad;
        StartupProgress(L.T(movies.ToString("N0", L.Culture) + " Filme bereit · Serien werden geladen …",
                            movies.ToString("N0", L.Culture) + " movies ready · Loading series …"), 45);
        var series = await seriesLoad;
        // Each kind adds at most one failure, so three entries mean every kind failed. The first
        // is rethrown with its original stack, and PreloadAsync ends there instead of going on
        // with no catalogue.
        if (failures.Count == 3) ExceptionDispatchInfo.Throw(failures[0]);
        StartupProgress(L.T(series.ToString("N0", L.Culture) + " Serien bereit · TV-Programm wird geladen …",
                            series.ToString("N0", L.Culture) + " series ready · Loading TV guide …"), 65);
        // The first guide pass may have started before live channels existed. If a live catalogue
        // is now present, a second pass runs with it; the first pass has finished and cleared its
        // generation mark, so the guard does not block it.
        try { await guideLoad; if (_catalog.ContainsKey(MediaKind.Live)) await RefreshGuideAsync(ct); }
        catch (Exception exception) when (exception is not OperationCanceledException) { Diagnostics.Record("login-guide", exception); }
        StartupProgress(L.T("Filminformationen und Trends werden geladen …",
                            "Loading movie information and trends …"), 85);

        // A trends failure leaves an empty list. ServiceException is not recorded, while other
        // errors go to Diagnostics.
        try { _trends = await trendsLoad; }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _trends = [];
            if (exception is not ServiceException) Diagnostics.Record("login-trends", exception);
        }

        StartupProgress(L.T("Player wird vorbereitet …", "Preparing the player …"), 95);
        // WaitAsync lets cancellation end this wait even if the warm-up task itself does not watch
        // the token.
        try { await warm.WaitAsync(ct); }
        catch (Exception exception) when (exception is not OperationCanceledException) { Diagnostics.Record("login-player", exception); }

        // The catches above skip only cancellations that surface as exceptions. This check makes
        // sure a cancelled start never reaches 100 percent or finishes startup.
        ct.ThrowIfCancellationRequested();
        StartupProgress(L.T("Alles bereit", "Ready"), 100);
        EnsureGuideTimer();
        // Kinds that failed during sign-in are retried, and the categories (which the start does
        // not load) come, in the background after the window is already usable.
        StartBackgroundCatalogLoad();
        await FinishStartupAsync(ct);
    }

    /// <summary>
    /// This key ties a collected exception to its MediaKind through Exception.Data, so the load
    /// callback can find and remove it.
    /// </summary>
    private const string FailedKindKey = "catalog-kind";

    /// <summary>Runs one catalogue load off the UI thread; a failure is tagged with its kind and
    /// collected instead of thrown, so the other loads go on.</summary>
    private static async Task<int> Background(Func<Task<int>> load, List<Exception> failures, MediaKind kind)
    {
        // Task.Run keeps the load off the UI thread. Cancellation passes through the filter and
        // still propagates to the caller.
        try { return await Task.Run(load); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ex.Data[FailedKindKey] = kind;
            failures.Add(ex);
            Diagnostics.Record("login-catalog", ex);
            return 0;
        }
    }

    private void EnsureGuideTimer()
    {
        // The flag keeps the Tick handler from being added again on a later sign-in, which would
        // run StartDueRefresh several times per tick.
        if (_guideTimerWired) return;
        _guideTimerWired = true;
        _guideTimer.Tick += (_, _) => StartDueRefresh();
    }

    private async Task RefreshGuideIfDueAsync(CancellationToken ct)
    {
        // GuideDue decides from the current guide, its coverage baseline, and the last load and
        // attempt times. When a refresh is due, the caller awaits the shared _guideLoad, which may
        // be a load that was already running.
        if (!CatalogRefresh.GuideDue(_guide, _guideBaseline, _guideLoadedAt, _guideAttemptedAt, DateTimeOffset.UtcNow))
            return;
        StartGuideLoad(ct);
        await _guideLoad;
    }
    private void StartGuideLoad(CancellationToken ct)
    {
        // Only one guide download may talk to the provider at a time.
        if (!_guideLoad.IsCompleted) return;
        // The task is kept in _guideLoad so the IsCompleted check above can see it and later
        // callers can await it.
        _guideLoad = RefreshGuideAsync(ct);
        ObserveBackground(_guideLoad);
    }

    /// <summary>
    /// A missing live entry does not count as empty. Only a live catalogue that loaded with zero
    /// channels blocks guide refreshes.
    /// </summary>
    private bool LiveCatalogEmpty => _catalog.TryGetValue(MediaKind.Live, out var values) && values.Count == 0;

    private async Task RefreshGuideAsync(CancellationToken ct)
    {
        // The generation is captured now and compared after the download. If _catalogGeneration
        // has changed by then, the result is thrown away.
        var generation = _catalogGeneration;
        // A pass for the same generation already in flight, no account, or an empty live list
        // makes this call return without downloading.
        if (_guideLoadingGeneration == generation || _xc.Account is null || LiveCatalogEmpty) return;
        _guideLoadingGeneration = generation;
        // The attempt time is set before the download, so it is recorded even if the download
        // fails.
        _guideAttemptedAt = DateTimeOffset.UtcNow;
        // The channel list is read on the UI thread before Task.Run, so pruning works on the
        // channels as they were when the pass began.
        var channels = _catalog.GetValueOrDefault(MediaKind.Live);
        try
        {
            var (replacement, loadedAt, coverage) = await Task.Run(async () =>
            {
                var guide = await _xc.GuideAsync(ct);
                var prunedAt = DateTimeOffset.UtcNow;
                // Prune here, off the UI thread.
                var pruned = CatalogRefresh.Prune(guide, channels, prunedAt);
                return (pruned, prunedAt, CatalogRefresh.GuideCoverage(pruned, prunedAt));
            }, ct);
            ct.ThrowIfCancellationRequested();
            // A result from an older catalogue, or one arriving during shutdown, is dropped
            // without touching _guide.
            if (generation != _catalogGeneration || _shuttingDown) return;
            // An empty result never replaces a guide that is already loaded; the next good pass converges.
            if (replacement.Count == 0 && _guide.Count > 0) return;
            // The dictionary is cleared and refilled. Channels missing from the new result lose
            // their entries instead of keeping stale ones.
            _guide.Clear();
            foreach (var (id, entries) in replacement) _guide[id] = entries;
            _guideLoadedAt = loadedAt;
            _guideBaseline = coverage;
            GuideChanged?.Invoke();
        }
        catch (ServiceException exception)
        {
            // Keep the current guide until a later refresh succeeds. Only the first connection
            // failure is recorded; declared provider errors and repeated pulses stay quiet.
            if (!_guideFailureLogged && exception.InnerException is not null)
            {
                _guideFailureLogged = true;
                Diagnostics.Record("guide", exception);
            }
        }
        finally
        {
            // The mark is reset only while it still names this generation, so it does not clear a
            // newer pass. The value -1 means no pass is loading.
            if (_guideLoadingGeneration == generation) _guideLoadingGeneration = -1;
        }
    }

    private EpgEntry? CurrentProgram(CatalogItem channel)
    {
        // EpgId is the lookup key when it is set; an empty EpgId falls back to the channel Id.
        if (!_guide.TryGetValue(channel.EpgId.Length > 0 ? channel.EpgId : channel.Id, out var entries)) return null;
        // The first entry on air right now wins. The result is null when nothing in the list is
        // currently airing.
        return entries.FirstOrDefault(entry => entry.IsOnAir(DateTimeOffset.UtcNow));
    }

    private string StartupWallFile => System.IO.Path.Combine(_profileDirectory, "startup-wall.json");

    /// Warm posters behind a thin animated line while the catalogue and player are prepared.
    private void ShowStartupWall(string step, double progress)
    {
        // While the wall is already on the stage and its finale has not begun, only the progress moves.
        if (Content is Grid { Name: "StartupPage" } && _wall is not null && _wallFinaleAt == 0)
        {
            StartupProgress(step, progress);
            return;
        }
        // These startup-display references belong to the page being replaced. They are dropped so
        // progress updates do not paint into detached controls.
        _startupLine = null;
        _startupFill = null;
        _startupHud = null;
        _startupPercent = null;
        _startupWords = null;
        _startupCheck = null;
        _startupChapterIndex = -1;
        _startupFinished = null;
        var fromLogin = Content is Grid { Name: "LoginPage" } current
            && current.Classes.Contains("wall-login");
        var stage = new Grid { Name = "StartupPage", ClipToBounds = true, Background = Brush.Parse("#07080C") };
        _wall = stage;
        _wallTiles.Clear();
        _wallStepShown = -1;
        _wallFinaleAt = 0;
        _wallLit = 0;
        _wallHot.Clear();
        // The plane holds nine rows of tiles and turns around its centre for the tilt and zoom.
        var plane = new Canvas { Width = WallColumns * 202, Height = 9 * 292, RenderTransformOrigin = RelativePoint.Center };
        // A fixed thirteen columns; logos cover the silhouette before any poster has arrived.
        const int columns = WallColumns;
        const double tileHeight = WallTileHeight, gap = WallGap, tilt = WallTilt;
        for (var row = 0; row < 9; row++)
        {
        for (var column = 0; column < columns; column++)
        {
            // Index is row-major. With hue = index * 37 % 360, index 10 gives hue 10; 10 % 7 = 3,
            // so the tint alpha is 0.1 + 3 * 0.012 = 0.136.
            var index = row * columns + column;
            var image = new Image { Stretch = Stretch.UniformToFill };
            var cover = new Border { Background = Brush.Parse("#07080C"), Opacity = 0.84 };
            var hue = index * 37 % 360;
            var tile = new Border
            {
                Width = 180, Height = tileHeight, CornerRadius = new CornerRadius(14), ClipToBounds = true,
                BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#14FFFFFF"),
                Background = Ui.Gradient(false, (Accent.With(Accent.Main, 0.1 + hue % 7 * 0.012), 0), (Color.Parse("#FF101118"), 1)),
                Child = new Panel { Children = { image, cover } },
                RenderTransformOrigin = RelativePoint.Center
            };
            // Without motion, no transitions are attached, so later cover, transform and border
            // changes jump straight to their new values.
            if (Motion.Enabled)
            {
                cover.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(1200), Easing = new CubicEaseOut() }];
                tile.Transitions =
                [
                    new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(900), Easing = StartupOut },
                    new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(600) }
                ];
            }
            Canvas.SetLeft(tile, column * (180 + gap)); Canvas.SetTop(tile, row * (tileHeight + gap));
            plane.Children.Add(tile);
            _wallTiles.Add((tile, cover, image));
        }
        }
        var random = new Random();
        // A random permutation of tile indices, one per tile. The same Random instance goes to the
        // scope below.
        _wallOrder = Enumerable.Range(0, _wallTiles.Count).OrderBy(_ => random.Next()).ToArray();
        _wallRotate = new Rotate3DTransform(tilt, 0, -9, 0, 0, 0, 1400);
        _wallZoom = new ScaleTransform(1, 1);
        _wallDrift = new TranslateTransform(0, 160);
        // TransformGroup applies its children in order: the 160-pixel downward drift first, then
        // the tilt, then the zoom.
        plane.RenderTransform = new TransformGroup { Children = { _wallDrift, _wallRotate, _wallZoom } };
        _wallPlane = plane;
        // The rotation and drift belong to the mosaic, not to the title page, so they ride on a holder.
        var wallHost = new Canvas { IsHitTestVisible = false, Children = { plane } };
        _wallLayer = wallHost;
        _wallResting = false;
        var scope = new StartupWallScope { random = random, plane = plane, wallHost = wallHost, stage = stage, owner = this };
        // The plane is recentred whenever the host's size changes, for example when the window is
        // resized.
        wallHost.SizeChanged += scope.CenterPlane;
        stage.Children.Add(wallHost);
        // The veils never take input away from the controls on the page.
        stage.Children.Add(_wallHaze = new Border
        {
            IsHitTestVisible = false,
            Background = Accent.Radial(Accent.Main, 0.26, 0.5, 0.46, 0.42, 0.42)
        });
        stage.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative), GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.56, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#F207080C"), 0), new GradientStop(Color.Parse("#D907080C"), 0.4), new GradientStop(Color.Parse("#8007080C"), 0.72), new GradientStop(Color.Parse("#D907080C"), 1) }
            }
        });
        // This last veil fades the lower part of the stage to solid background.
        stage.Children.Add(new Border { IsHitTestVisible = false, Background = Ui.Gradient(false, ("#0007080C", 0.6), ("#FF07080C", 1)) });
        var logo = Ui.Brand(100);
        logo.Effect = new DropShadowEffect { Color = Accent.Main, BlurRadius = 34, OffsetX = 0, OffsetY = 0, Opacity = 0.55 };
        logo.RenderTransformOrigin = RelativePoint.Center;
        _wallLogo = logo;
        // The logo and the card sit where they will stay on the title page.
        var card = WallCard();
        _wallCard = card;
        scope.logo = logo; scope.card = card;
        var fact = new StackPanel { Spacing = 44, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 70), Children = { logo, card } };
        stage.Children.Add(fact);
        Content = _wall;
        // Target and shown value start equal, so the bar does not animate from a value left over
        // from an earlier page.
        _startupValue = _startupShown = progress;
        _startupUpdatedAt = _startupFrameAt = _wallStartedAt = Environment.TickCount64;
        StartupStatus(step);
        PaintStartupProgress();
        // Posters load without being awaited, and the page is usable at once; the logos fill the
        // tiles until posters arrive.
        LoadWallPostersAsync(stage);
        // Without motion there is no fade-in, no staggered entrance and no frame clock.
        if (!Motion.Enabled) return;
        // Coming from the login, the mosaic is already visible and is not faded in again.
        if (!fromLogin)
        {
        wallHost.Opacity = 0;
        wallHost.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(1400), Easing = new CubicEaseOut() }];
        }
        // The logo rises after 100 ms and the card after 300 ms, so they enter one after the
        // other.
        foreach (var (item, delay) in new[] { ((Control)logo, 100), (card, 300) })
        {
            item.Opacity = 0; item.RenderTransform = TransformOperations.Parse("translateY(16px) scale(0.97)");
            item.Transitions =
            [
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(1000), Delay = TimeSpan.FromMilliseconds(delay), Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(1300), Delay = TimeSpan.FromMilliseconds(delay), Easing = StartupOut }
            ];
        }
        // If the stage is already attached, Reveal is posted at render priority; otherwise it
        // waits for the attach event.
        if (stage.IsAttachedToVisualTree()) Dispatcher.UIThread.Post(scope.Reveal, DispatcherPriority.Render);
        else stage.AttachedToVisualTree += scope.OnStageAttached;
        // Any earlier clock is stopped so two frame timers never drive the startup display
        // together. Its 16 ms interval gives roughly 60 ticks a second.
        _startupClock?.Stop();
        _startupClock = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, scope.OnStartupTick);
        _startupClock.Start();
    }
}
