/*
 * Keeps the catalog, TV guide, trend list and per-title details loaded in the background, shows
 * how fresh they are, and drives the hover or focus previews on catalog tiles. Background work
 * captures _catalogGeneration, _metadataGeneration and the session token when it starts, and drops
 * its result if a counter changed or shutdown began, so a stale load never overwrites newer state.
 * Title details flow from LoadDetailsAsync into the _details cache. TMDB data is applied at once
 * when it is already there, or later by LateEnrichAsync, which raises DetailsUpdated. Card
 * previews keep a single pending candidate and delay token, so scheduling one tile cancels the
 * previous one.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using BriroRa.Core;
namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Guide and trends load concurrently. Cancellation is swallowed silently and any other failure
    /// is only recorded, so optional metadata never fails the caller.
    /// </summary>
    private async Task LoadOptionalContentAsync(CancellationToken ct)
    {
        try
        {
            await Task.WhenAll(RefreshGuideIfDueAsync(ct), EnsureTrendsAsync());
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Diagnostics.Record("background-metadata", error); }
    }
    private TextBlock CatalogFreshness()
    {
        // Ages are truncated to whole units: 90 minutes shows as 1 h ago, and anything under a
        // minute as just now.
        static string Ago(DateTimeOffset at)
        {
            var age = DateTimeOffset.UtcNow - at;
            if (age < TimeSpan.FromMinutes(1)) return L.T("gerade eben", "just now");
            if (age < TimeSpan.FromHours(1)) return L.T($"vor {(int)age.TotalMinutes} Min.", $"{(int)age.TotalMinutes} min ago");
            if (age < TimeSpan.FromDays(1)) return L.T($"vor {(int)age.TotalHours} Std.", $"{(int)age.TotalHours} h ago");
            return L.T($"vor {(int)age.TotalDays} Tg.", $"{(int)age.TotalDays} d ago");
        }
        // Reports the oldest of the per-kind load times, so the label reflects the least fresh
        // section. With no catalog loaded, the text starts empty.
        var text = _catalogLoadedAt.Count > 0
            ? L.T("Zuletzt aktualisiert: ", "Last updated: ") + Ago(_catalogLoadedAt.Values.Min())
            : "";
        // The separator is added only when catalog text precedes the guide part, and the block is
        // hidden when both parts are absent.
        if (_guideLoadedAt is { } guideAt)
            text += (text.Length > 0 ? " · " : "") + L.T("TV-Programm: ", "TV guide: ") + Ago(guideAt);
        var freshness = Ui.Text(text, 12, Ui.TextTertiary);
        freshness.Name = "CatalogFreshness";
        freshness.IsVisible = text.Length > 0;
        return freshness;
    }
    private void StartDueRefresh()
    {
        // At most one due-refresh runs at a time: a running one is kept, and nothing starts
        // without a profile or during shutdown.
        if (!_dueRefresh.IsCompleted || _shuttingDown || _profile is null) return;
        _dueRefresh = RefreshDueAsync(_catalogGeneration, _catalogSessionCts.Token);
        ObserveBackground(_dueRefresh);
    }
    private async Task RefreshDueAsync(int generation, CancellationToken ct)
    {
        try
        {
            // Waits for any pending guide load first. Its failure is ignored only while the
            // session token is not cancelled.
            try { await _guideLoad; } catch (Exception) when (!ct.IsCancellationRequested) { }
            foreach (var kind in new[] { MediaKind.Live, MediaKind.Movie, MediaKind.Series })
            {
                // Skips kinds loaded more recently than their CatalogRefresh interval; a kind
                // never loaded is always refreshed.
                if (_catalogLoadedAt.TryGetValue(kind, out var loadedAt) &&
                    DateTimeOffset.UtcNow - loadedAt < CatalogRefresh.RefreshAfter(kind)) continue;
                // Each reload waits out playback first, and the generation check after the wait
                // stops the loop if the catalog session was replaced meanwhile.
                await WaitWhilePlayingAsync(ct);
                if (generation != _catalogGeneration || _shuttingDown) return;
                // A failed kind is skipped so the remaining kinds still refresh; only cancellation
                // reaches the outer handler.
                try
                {
                    var loading = _catalogLoads.GetValueOrDefault(kind);
                    // Joins a load already in flight for this kind instead of starting a second
                    // one.
                    if (loading is null || loading.IsCompleted) loading = LoadCatalogKindAsync(kind, generation, ct);
                    await loading;
                }
                catch (Exception error) when (error is not OperationCanceledException) { }
            }
            await WaitWhilePlayingAsync(ct);
            if (generation == _catalogGeneration && !_shuttingDown) await RefreshGuideIfDueAsync(ct);
        }
        catch (OperationCanceledException) { }
    }
    private async Task WaitWhilePlayingAsync(CancellationToken ct)
    {
        var waited = TimeSpan.Zero;
        var step = TimeSpan.FromSeconds(20);
        // The player is checked before each 20-second delay, so the total wait is capped near
        // PlaybackDeferral. With a 50-second deferral, the loop ends after three steps, or 60
        // seconds.
        while (_player is not null && waited < PlaybackDeferral)
        {
            await Task.Delay(step, ct);
            waited += step;
        }
    }
    private void RenderCatalogStatus()
    {
        // Hidden during shutdown, without a profile, or while _refreshingCatalog is set.
        if (_shuttingDown || _profile is null || _refreshingCatalog) { _catalogStatus.IsVisible = false; return; }
        // A kind is pending until both its items and its categories are present.
        var pending = Enum.GetValues<MediaKind>()
            .Where(k => !_catalog.ContainsKey(k) || !_categories.ContainsKey(k)).ToArray();
        static string Name(MediaKind k) => k switch { MediaKind.Live => "Live TV", MediaKind.Movie => L.T("Filme", "Movies"), _ => L.T("Serien", "Series") };
        _catalogStatus.IsVisible = pending.Length > 0;
        if (pending.Length == 0) { _catalogStatus.Content = null; return; }
        // Failed kinds take precedence: if any pending kind has a recorded failure, only the
        // failed ones are listed and a retry button is added. Otherwise all pending kinds are
        // listed as loading.
        var failed = pending.Where(_catalogFailures.ContainsKey).ToArray();
        var message = failed.Length > 0
            ? L.T("Noch nicht verfügbar: " + string.Join(", ", failed.Select(Name)) + ". Andere Bereiche bleiben nutzbar.",
                  "Not available yet: " + string.Join(", ", failed.Select(Name)) + ". Other sections remain available.")
            : L.T("Wird im Hintergrund geladen: " + string.Join(", ", pending.Select(Name)) + " …",
                  "Loading in the background: " + string.Join(", ", pending.Select(Name)) + " …");
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        var text = Ui.Text(message, 13, Ui.Muted); text.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(text);
        if (failed.Length > 0)
        {
            var retry = Ui.Button(L.T("Erneut versuchen", "Try again"), action: StartBackgroundCatalogLoad);
            retry.Name = "RetryBackgroundCatalog"; Grid.SetColumn(retry, 1); content.Children.Add(retry);
        }
        _catalogStatus.Content = new Border { Padding = new(32, 8), Child = content };
    }
    private Task EnsureTrendsAsync()
    {
        // While _trendsLoad is set, every caller shares that one task instead of starting another
        // request.
        if (_trendsLoad is not null) return _trendsLoad;

        _trendsLoad = LoadTrendsAsync(_catalogGeneration, _metadataGeneration, _catalogSessionCts.Token);
        return _trendsLoad;
    }
    private async Task LoadTrendsAsync(int generation, int metadataGeneration, CancellationToken ct)
    {
        try
        {
            // The request runs off the UI thread. Its result is dropped on cancellation, on a
            // generation change or during shutdown, so CatalogChanged fires only when trends were
            // stored.
            var trends = await Task.Run(() => _tmdb.TrendsAsync(ct), ct);
            if (ct.IsCancellationRequested || generation != _catalogGeneration ||
                metadataGeneration != _metadataGeneration || _shuttingDown)
                return;
            _trends = trends;
            CatalogChanged?.Invoke();
        }
        catch (ServiceException)
        {
            // Metadata must never block watching content that has already loaded.
        }
    }
    private async Task<TitleDetails> LoadDetailsAsync(CatalogItem item)
    {
        var ct = _catalogSessionCts.Token;
        var generation = _catalogGeneration;
        var metadata = _metadataGeneration;
        // The TMDB lookup starts before the provider details request, so both run in parallel.
        var tmdbLoad = TmdbInfoAsync(item);
        var details = await Task.Run(() => _xc.DetailsAsync(item, ct), ct);
        ct.ThrowIfCancellationRequested();
        // A session change during the request is reported as cancellation, so callers discard the
        // result.
        if (generation != _catalogGeneration || metadata != _metadataGeneration)
            throw new OperationCanceledException();
        // Use TMDB only when it is already here; otherwise it is applied
        // later once it becomes available. Its state is read once, so a lookup that finishes
        // meanwhile is still enriched below.
        var info = tmdbLoad.IsCompletedSuccessfully ? tmdbLoad.Result : null;
        if (info is not null)
            details = TmdbClient.Apply(details, info);

        // Caps the cache at 256 entries by evicting the first key the dictionary enumerates.
        // Updating an existing key never evicts.
        if (_details.Count >= 256 && !_details.ContainsKey(item.Key))
        {
            var eldest = _details.Keys.First();
            _details.Remove(eldest);
            _detailsLoadedAt.Remove(eldest);
        }
        _details[item.Key] = details;
        _detailsLoadedAt[item.Key] = DateTimeOffset.UtcNow;
        // Persisting to the details cache runs in the background without being awaited.
        if (_detailsCache is { } detailCache) ObserveBackground(detailCache.SaveAsync(details));
        if (info is null)
        {
            // Without TMDB data yet, LateEnrichAsync applies it once the lookup finishes. It is
            // registered only if still pending, because a synchronous finish has already run its
            // finally block, and registering it then would leave an entry behind.
            var enrichment = LateEnrichAsync(details, tmdbLoad, generation, metadata, ct);
            ObserveBackground(enrichment);
            if (!enrichment.IsCompleted) _enrichments[item.Key] = enrichment;
        }
        return details;
    }
    /// <summary>
    /// Details count as stale when never loaded or older than DetailsFreshFor.
    /// </summary>
    private bool DetailsStale(string key) =>
        !_detailsLoadedAt.TryGetValue(key, out var at) ||
        DateTimeOffset.UtcNow - at > DetailsFreshFor;
    private Task<TitleDetails> RevalidateDetailsAsync(CatalogItem item)
    {
        // Deduplicates concurrent loads per key. ForgetDetailsLoadAsync removes the entry once the
        // load settles, so the next call loads afresh.
        if (_detailLoads.TryGetValue(item.Key, out var active)) return active;
        var load = _detailLoads[item.Key] = LoadDetailsAsync(item);
        ObserveBackground(load);
        ForgetDetailsLoadAsync(item.Key, load);
        return load;
    }
    private Task<TmdbInfo?> TmdbInfoAsync(CatalogItem item)
    {
        // A disabled client or a live item gets no lookup. A cached task is reused unless it
        // faulted or was cancelled; since service errors become null inside, a lookup that found
        // nothing is not retried here.
        if (!_tmdb.Enabled || item.Kind == MediaKind.Live) return Task.FromResult<TmdbInfo?>(null);
        if (_tmdbLoads.TryGetValue(item.Key, out var active) &&
            !active.IsFaulted && !active.IsCanceled) return active;
        var ct = _catalogSessionCts.Token;
        var load = Task.Run(async () => { try { return await _tmdb.InfoAsync(item, item.Year, ct); } catch (ServiceException) { return null; } }, ct);
        // Caps at 512 entries by dropping the first enumerated key, which may be a lookup still
        // running.
        if (_tmdbLoads.Count >= 512)
            _tmdbLoads.Remove(_tmdbLoads.Keys.First());
        _tmdbLoads[item.Key] = load;
        ObserveBackground(load);
        return load;
    }
    private TitleDetails KnownDetails(CatalogItem item, TitleDetails? cached = null)
    {
        // Prefers cached details, then the caller's copy, then a placeholder built from the
        // catalog item with empty fields and no episodes.
        var details = _details.GetValueOrDefault(item.Key)
            ?? cached
            ?? new(item, item.Plot, item.Backdrop, item.Poster, item.Year, item.Rating, "", "", "", 0, "",
                Array.Empty<Episode>(), "");
        // TMDB may have finished already; show that artwork immediately.
        if (_tmdbLoads.GetValueOrDefault(item.Key) is { IsCompletedSuccessfully: true } load &&
            load.Result is { } info)
            details = TmdbClient.Apply(details, info);
        return details;
    }
    private async Task LateEnrichAsync(
        TitleDetails details, Task<TmdbInfo?> tmdb, int generation, int metadata, CancellationToken ct)
    {
        var key = details.Item.Key;
        // The finally block always clears the _enrichments entry, so SettledDetailsAsync stops
        // finding it once enrichment ends.
        try
        {
            var info = await tmdb;
            // Items with a direct TMDB reference get one more lookup when the
            // first one found nothing.
            if (info is null && details.Item.TmdbId.Length > 0)
            {
                try { info = await Task.Run(() => _tmdb.InfoAsync(details.Item, details.Year, ct), ct); }
                catch (ServiceException) { }
            }
            // Results are discarded on cancellation, on a generation change or during shutdown.
            // They are applied only to details still in the cache, so an evicted title is not
            // re-added.
            if (info is null || ct.IsCancellationRequested ||
                generation != _catalogGeneration || metadata != _metadataGeneration || _shuttingDown)
                return;
            if (!_details.TryGetValue(key, out var current)) return;
            var enriched = TmdbClient.Apply(current, info);
            _details[key] = enriched;
            DetailsUpdated?.Invoke(enriched);
        }
        catch (OperationCanceledException) { }
        finally { _enrichments.Remove(key); }
    }
    private Task<TitleDetails> SettledDetailsAsync(CatalogItem item, CancellationToken ct) =>
        SettledDetailsAsync(item, Timeout.InfiniteTimeSpan, ct);

    private async Task<TitleDetails> SettledDetailsAsync(CatalogItem item, TimeSpan wait, CancellationToken ct)
    {
        // Waits for the details, then for any pending enrichment until it finishes or the wait
        // expires. Timeouts and enrichment errors are swallowed while ct is live, and the freshest
        // cached copy is returned.
        var details = await DetailsAsync(item, ct);
        if (_enrichments.GetValueOrDefault(item.Key) is { IsCompleted: false } enrichment)
        {
            try { await enrichment.WaitAsync(wait, ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        return _details.GetValueOrDefault(item.Key) ?? details;
    }
    private async Task ForgetDetailsLoadAsync(string key, Task<TitleDetails> load)
    {
        try { await load; }
        catch { /* errors are handled by the awaiting caller */ }
        finally
        {
            // Removes the entry only if it still refers to this load, so a newer load under the
            // same key is kept.
            if (_detailLoads.GetValueOrDefault(key) == load) _detailLoads.Remove(key);
        }
    }
    private void AttachCardPreview(Control tile, Control artwork, CatalogItem item)
    {
        if (item.Kind == MediaKind.Live) return;
        tile.GotFocus += (_, e) =>
        {
            // Non-pointer focus only prepares details and art, after 300 ms and only if focus is
            // still inside the tile; it never opens a preview.
            if (e.NavigationMethod == NavigationMethod.Pointer) return;
            DispatcherTimer.RunOnce(() =>
            {
                if (tile.IsKeyboardFocusWithin) _ = PrepareCardPreviewAsync(item, CancellationToken.None);
            }, TimeSpan.FromMilliseconds(300));
        };
        tile.PointerEntered += (_, e) =>
        {
            // Only mouse pointers schedule a preview. The entry position is kept for the hit check
            // in OpenCardPreview.
            if (e.Pointer.Type != PointerType.Mouse || _shell is null) return;
            _cardPreviewPointer = e.GetPosition(_shell);
            ScheduleCardPreview(tile, artwork, item);
        };
        tile.PointerExited += (_, _) => CancelCardPreview(tile);
        // Dismiss a pending preview as soon as the tile is pressed.
        tile.AddHandler(PointerPressedEvent, (_, _) => CancelCardPreview(tile), RoutingStrategies.Tunnel, true);
        if (tile.ContextMenu is { } menu)
            menu.Opening += (_, _) => CancelCardPreview(tile);
        // Leaving the visual tree cancels a pending preview and closes an open one anchored to
        // this tile's artwork.
        tile.DetachedFromVisualTree += (_, _) =>
        {
            CancelCardPreview(tile);
            if (ReferenceEquals(_cardPreview?.Source, artwork)) _cardPreview.Close();
        };
    }

    private void ScheduleCardPreview(Control tile, Control artwork, CatalogItem item)
    {
        HookCardPreview();
        // Re-entering the tile whose preview is already open does nothing. Otherwise the previous
        // candidate's delay is cancelled before this tile takes over.
        if (ReferenceEquals(_cardPreview?.Source, artwork)) return;
        CancelCardPreview(_cardPreviewCandidate);
        _cardPreviewCandidate = tile;
        var delay = _cardPreviewDelay = new CancellationTokenSource();
        _ = DelayCardPreviewAsync(tile, artwork, item, delay.Token);
    }

    private async Task DelayCardPreviewAsync(
        Control tile, Control artwork, CatalogItem item, CancellationToken ct)
    {
        Task ready;
        try
        {
            // After CardPreviewIntentMs, waits at least 200 ms more, and beyond that until
            // preparation finishes or 1050 ms pass. If ready finishes at 100 ms, the preview opens
            // at 200 ms; if it hangs, it opens at 1050 ms.
            await Task.Delay(CardPreviewIntentMs, ct);
            ready = PrepareCardPreviewAsync(item, ct);
            await Task.WhenAll(Task.Delay(200, ct),
                Task.WhenAny(ready, Task.Delay(1050, ct)));
        }
        catch (OperationCanceledException) { return; }
        // Opens only if this tile is still the candidate and the attached tile is still under the
        // pointer. ready is passed on even if it timed out.
        if (ct.IsCancellationRequested || !ReferenceEquals(_cardPreviewCandidate, tile)) return;
        _cardPreviewCandidate = null; _cardPreviewDelay = null;
        if (tile.IsPointerOver && tile.GetVisualRoot() is not null)
            OpenCardPreview(artwork, item, ready);
    }

    private async Task PrepareCardPreviewAsync(CatalogItem item, CancellationToken ct)
    {
        // A details failure outside cancellation is tolerated, so artwork is still prefetched from
        // whatever details are cached.
        try { await SettledDetailsAsync(item, ct); }
        catch (Exception) { if (ct.IsCancellationRequested) return; }
        await PrefetchPreviewArtAsync(item, _details.GetValueOrDefault(item.Key), ct);
    }

    private Task PrefetchPreviewArtAsync(CatalogItem item, TitleDetails? details, CancellationToken ct)
    {
        // Adult artwork is skipped unless it is allowed, empty URLs are dropped, and the remaining
        // images prefetch in parallel.
        var art = AdultArtworkVisible || !IsAdultContent(item)
            ? PreviewArtwork(item, details) : "";
        return Task.WhenAll(new[] { art, TitleLogo(item, details) }
            .Where(url => url.Length > 0)
            .Select(url => Task.Run(() => RemoteImage.PrefetchAsync(url, ct))));
    }
    private void CancelCardPreview(Control? tile)
    {
        // Acts only for the current candidate, so events from other tiles leave a pending preview
        // alone.
        if (tile is null || !ReferenceEquals(_cardPreviewCandidate, tile)) return;
        _cardPreviewCandidate = null; _cardPreviewDelay?.Cancel(); _cardPreviewDelay = null;
    }

    private void HookCardPreview()
    {
        // These window-level handlers are installed once, on the first scheduled preview.
        if (_cardPreviewHooked) return;
        _cardPreviewHooked = true;

        // A real scroll offset change, any key press, a pointer move outside the preview, the
        // pointer leaving the window, or window deactivation closes the open preview. The key and
        // move handlers also receive already-handled events.
        _body.AddHandler(ScrollViewer.ScrollChangedEvent,
            (_, e) => { if (e.OffsetDelta != default) _cardPreview?.Close(false); },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(KeyDownEvent,
            (_, _) => _cardPreview?.Close(false), RoutingStrategies.Tunnel, true);
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (_shell is not null) _cardPreviewPointer = e.GetPosition(_shell);
            var preview = _cardPreview;
            if (preview is not null && !preview.Contains(e)) preview.Close(false);
        }, RoutingStrategies.Tunnel, true);
        PointerExited += (_, _) => _cardPreview?.Close(false);
        Deactivated += (_, _) => _cardPreview?.Close(false);
    }

    private void OpenCardPreview(
        Control artwork, CatalogItem item, Task ready)
    {
        _cardPreview?.Close();
        // No preview while playing, without a profile, or when the shell is not a Panel. The
        // placement area excludes a visible top chrome.
        if (_shell is not Panel shellPanel || _player is not null || _profile is null) return;
        var menuHeight = _chrome is { IsVisible: true } ? _chrome.Bounds.Height : 0;
        var area = new Rect(0, menuHeight, shellPanel.Bounds.Width,
            Math.Max(0, shellPanel.Bounds.Height - menuHeight));
        var scope = new CardPreviewScope { owner = this, item = item, ready = ready, lifetime = new CancellationTokenSource() };
        var preview = scope.preview = CardPreview.Open(
            shellPanel, artwork, area, scope.Content(_details.GetValueOrDefault(item.Key)));
        if (preview is null) return;
        // Only replace the current preview while the pointer is still over
        // the new one.
        if (!preview.Contains(_cardPreviewPointer))
        {
            preview.Close();
            return;
        }
        // The open preview follows DetailsUpdated, so late enrichment reaches it, and its Closed
        // event is wired to the scope's Close.
        _cardPreview = preview;
        DetailsUpdated += scope.OnDetailsUpdated;
        preview.Closed += scope.Close;
        // Missing details are loaded while the preview is open.
        if (!_details.ContainsKey(item.Key)) _ = scope.LoadDetailsAsync();
    }
}
