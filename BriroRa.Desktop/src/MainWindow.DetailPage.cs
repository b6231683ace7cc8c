using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.Interactivity;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using BriroRa.Core;
using AvaloniaPoint = Avalonia.Point;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task OpenDetailAsync(CatalogItem item, Control? origin)
    {
        var profile = _profile;
        if (profile is null) return;
        // Repeat the guards before any work: the page may have been replaced, the profile switched
        // or the item hidden since the call was scheduled.
        if (_pageCts.Token.IsCancellationRequested || !ReferenceEquals(_profile, profile) || !IsVisibleContent(item)) return;
        if (_route is "Suche" && _lastSearchTerm.Trim().Length >= 2) Run(() => profile.RecordSearchAsync(_lastSearchTerm));

        // Record the return route and scroll offset only when this is not a continuation of the
        // current detail navigation, so opening a detail from another detail keeps the first
        // origin as the back target.
        if (_detailNavigationToken != _pageCts.Token || _detailNavigationToken.IsCancellationRequested || _detailOriginRoute is null)
        {
            _detailOriginRoute = _route;
            _detailOriginOffset = _body.Content is ScrollViewer scroller ? scroller.Offset.Y : 0;
        }
        var ct = NextPage();
        _detailNavigationToken = ct;
        var full = DetailsAsync(item, ct);
        ObserveBackground(full);
        var tmdb = TmdbInfoAsync(item);
        // The disk cache is read only when no in-memory details exist for this key and a cache is
        // configured; otherwise this stays null.
        var cached = _details.ContainsKey(item.Key) || _detailsCache is null ? null : await _detailsCache.LoadAsync(item);
        if (ct.IsCancellationRequested) return;
        var opened = false;
        try
        {
            if (origin is not null && Motion.Enabled)
            {
                var press = TransformOperations.Parse("scale(0.965)");
                origin.RenderTransform = press;
                // The pressed tile stays scaled until the hero artwork is warm or the hold delay
                // ends, whichever comes first. Cancellation ends the wait early and is handled
                // just below.
                try { await Task.WhenAny(HeroWarmAsync(HeroReadyAsync(() => KnownDetails(item, cached), full, tmdb), ct), Task.Delay(DetailHoldMs, ct)); }
                catch (OperationCanceledException) { }
                // Clear the transform only if it is still the one set here, so a transform applied
                // meanwhile by something else is kept.
                if (ReferenceEquals(origin.RenderTransform, press)) origin.ClearValue(Visual.RenderTransformProperty);
                if (ct.IsCancellationRequested) return;
            }
            var stub = KnownDetails(item, cached);
            if (!ReferenceEquals(_profile, profile) || !IsVisibleContent(item) || !IsVisibleContent(stub.Item)) return;
            var ambience = new Ambience();
            var heroHost = new ContentControl { Content = Hero(stub.Item, stub, ambience) };
            var metadataHost = new ContentControl();
            var episodesHost = new ContentControl { Name = "EpisodesHost" };
            int? chosenSeason = null;
            var shownEpisodes = "";
            TitleDetails? deferredHero = null;
            var shownHero = "";
#if OTHER_VERSION
            void loadFullDetails(TitleDetails base_)
            {
                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        var typesChanged = await FinalizeStubTypesAsync(base_.Item, base_, _catalog, _language, _profile, RevalidateDetailsAsync, Search);
                        // Every await below can outlive the page. Stop if navigation moved on or
                        // either host was detached.
                        if (ct.IsCancellationRequested || metadataHost.Parent is null || heroHost.Parent is null || !IsVisibleContent(base_.Item)) return;
                        var seriesId = await ResolveSeriesIdAsync(base_.Item);
                        if (ct.IsCancellationRequested || metadataHost.Parent is null || heroHost.Parent is null) return;
                        // An existing SeriesId is kept. The resolved id is used only when the base
                        // details have none.
                        var resolved = seriesId.Length > 0 ? new TitleDetails(base_.Item, base_.Icon, base_.Poster, base_.Genre, base_.Rating, base_.Plot, base_.SeriesId.Length == 0 ? seriesId : base_.SeriesId, base_.Director, base_.Cast, base_.Country, base_.Runtime, base_.ReleaseDate, base_.Language, base_.Trailer, base_.ContainerExtension, base_.Episodes, base_.Seasons, base_.ThumbnailUrl) : base_;
                        if (base_.Item.Kind == MediaKind.Series && resolved.Episodes.Count == 0)
                        {
                            try
                            {
                                // The season list is rebuilt from every loaded episode. A service
                                // or network failure keeps the details without seasons instead of
                                // failing the whole refresh.
                                var loadedSeasons = (await SeriesEpisodesAsync(resolved, -1, ct)).SelectMany(i => EpisodesOf(i.Details).Select(e => new SeasonInfo(e.Season, e.Episode, e.EpisodeCount))).ToArray();
                                resolved = resolved with { Seasons = loadedSeasons };
                                if (ReferenceEquals(_profile, profile)) ApplyCombinedTitle(profile, base_.Item, resolved, null, _language);
                            }
                            catch (Exception ex) when (ex is ServiceException or HttpRequestException) { }
                        }
                        if (ct.IsCancellationRequested || metadataHost.Parent is null || heroHost.Parent is null) return;
                        _details[item.Key] = resolved;
                        heroHost.Content = Hero(resolved.Item, resolved, ambience);
                        metadataHost.Content = Metadata(resolved);
                        // Reset the shown-episode state so the skeleton is shown and the next
                        // episode render is not skipped as unchanged.
                        if (item.Kind == MediaKind.Series && resolved.Episodes.Count == 0) { chosenSeason = null; shownEpisodes = ""; episodesHost.Content = EpisodeSkeleton(); }
                        // Record the hero now on screen so a later deferred hero update can be
                        // compared against it.
                        deferredHero = null; shownHero = HeroSignature(resolved);
                        if (item.Kind == MediaKind.Series) _ = EnsureEpisodesAsync(resolved);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                    catch (ServiceException) { }
                });
            }
            loadFullDetails(stub);
#endif
            string HeroSignature(TitleDetails details) => PreviewSignature(details.Item, details) + "\n" + details.Rating + "\n" + details.TrailerUrl;
            void ShowHero(TitleDetails details)
            {
                heroHost.Content = Hero(details.Item, details, ambience, heroHost.Content as Control);
                deferredHero = null; shownHero = HeroSignature(details);
            }
            void ShowEpisodes(TitleDetails details)
            {
                // An unchanged episode list keeps the section and its chosen season.
                var signature = details.Episodes.Count + ":" + string.Join(",", details.Episodes.Select(e => e.Id));
                if (signature == shownEpisodes) return;
                shownEpisodes = signature;
                episodesHost.Content = EpisodeSection(details, chosenSeason, season => chosenSeason = season);
            }
            void ApplyDetails(TitleDetails details)
            {
                if (ct.IsCancellationRequested || heroHost.Parent is null || !IsVisibleContent(details.Item)) return;
                // A changed hero waits while it holds keyboard focus, so rebuilding it never drops
                // the focus from under the user.
                if (HeroSignature(details) != shownHero)
                {
                    if (heroHost.IsKeyboardFocusWithin) deferredHero = details;
                    else ShowHero(details);
                }
                metadataHost.Content = Metadata(details);
                if (item.Kind == MediaKind.Series) ShowEpisodes(details);
            }
            void OnHeroLostFocus(object? sender, RoutedEventArgs e)
            {
                if (deferredHero is { } waiting && !heroHost.IsKeyboardFocusWithin) ShowHero(waiting);
            }
            // Late TMDB enrichment reaches the page only while it is shown.
            void OnDetailsUpdated(TitleDetails updated) { if (updated.Item.Key == item.Key) ApplyDetails(updated); }
            void OnDetailAttached(object? sender, VisualTreeAttachmentEventArgs e) => DetailsUpdated += OnDetailsUpdated;
            void OnDetailDetached(object? sender, VisualTreeAttachmentEventArgs e) => DetailsUpdated -= OnDetailsUpdated;
            metadataHost.Content = Metadata(stub);
            var page = Ui.Stack(0, heroHost, AmbientSpill(ambience));
            var content = Ui.Stack(32, metadataHost);
            content.Margin = new Thickness(48, 8, 48, 56);
            if (item.Kind == MediaKind.Series)
            {
                // Episodes already present in the stub are shown at once; otherwise a skeleton
                // holds their place until they load.
                if (stub.Episodes.Count > 0) ShowEpisodes(stub);
                else episodesHost.Content = EpisodeSkeleton();
                content.Children.Add(episodesHost);
            }
            shownHero = HeroSignature(stub);
            deferredHero = null;
            heroHost.LostFocus += OnHeroLostFocus;
            page.AttachedToVisualTree += OnDetailAttached;
            page.DetachedFromVisualTree += OnDetailDetached;
            // Similar titles are the 18 most recently added entries of the same media kind,
            // excluding this title.
            CatalogItem[] similar = [.. (_catalog!.GetValueOrDefault(item.Kind) ?? []).Where(i => i.Key != item.Key).OrderByDescending(i => i.Added).Take(18)];
            var similarHost = new ContentControl();
            if (similar.Length > 0) { var row = MediaRow(L.T("Ähnliche Titel", "More like this"), similar, () => ShowCategoryAsync(item)); row.Name = "SimilarTitles"; row.Margin = new Thickness(-8, 0, -48, 0); similarHost.Content = row; }
            content.Children.Add(similarHost);
            LoadSimilarTitles(item, stub, similarHost, similar, ct);
            var scroll = Ui.Scroll(page);
            scroll.Name = "DetailScroll";
            scroll.Classes.Add("under-header");
            scroll.Background = Ui.Canvas;
            page.Children.Add(content);
            _body.Content = scroll;
            opened = true;
            DetailEnter(scroll);
            try
            {
                var details = await full;
                // Prefer the entry in _details, since the background refresh may already have
                // stored a more complete version than the awaited result.
                ApplyDetails(_details.GetValueOrDefault(item.Key) ?? details);
                if (DetailsStale(item.Key))
                {
                    // WaitAsync stops waiting when the page is cancelled, but it does not cancel
                    // the revalidation itself.
                    var fresh = await RevalidateDetailsAsync(item).WaitAsync(ct);
                    ApplyDetails(_details.GetValueOrDefault(item.Key) ?? fresh);
                }
            }
            catch (Exception ex) when (ex is ServiceException or HttpRequestException)
            {
                // A failure after navigating away is ignored, so nothing is drawn onto a page that
                // is no longer shown.
                if (ct.IsCancellationRequested) return;
                var message = ex is ServiceException service ? service.Message : L.T("Verbindung nicht möglich.", "Unable to connect.");
                // Retry clears the in-memory details so the reopen
                // fetches again. The message replaces the episodes only when none are shown yet.
                if (item.Kind == MediaKind.Series && shownEpisodes.Length == 0) episodesHost.Content = EpisodesUnavailable(message, () => { _details.Remove(item.Key); return OpenDetailAsync(item, origin); });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally { if (!opened) origin?.ClearValue(Visual.RenderTransformProperty); }
    }

    /// Director and cast under the detail hero, from the provider or TMDB.
    private static Control Metadata(TitleDetails details)
    {
        var facts = Ui.Stack(8);
        facts.Name = "DetailMetadata";
        foreach (var (label, value) in new[] { (L.T("Regie", "Director"), details.Director), (L.T("Besetzung", "Cast"), details.Cast) })
            if (value.Length > 0)
            {
                var text = Ui.Text(label + ": " + value, 14, Ui.TextSecondary);
                text.TextWrapping = TextWrapping.Wrap;
                facts.Children.Add(text);
            }
        return facts;
    }
}
