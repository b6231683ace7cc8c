using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using BriroRa.Core;
using Avalonia.Interactivity;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    // Preview state key: resolved art plus the facts and plot the panel shows.
    private string PreviewSignature(CatalogItem item, TitleDetails? details) =>
        string.Join('\n', PreviewArtwork(item, details), TitleLogo(item, details),
            string.Join('|', TitleFacts(item, details)), details?.Plot ?? item.Plot);

    /// Hover preview card: art with the title mark, an action row, then facts
    /// and plot.
    private Control CardPreviewContent(CatalogItem item, TitleDetails? details, Func<CardPreview?> preview,
        Task settled)
    {
        var art = new Grid { Height = CardPreview.ArtHeight, Background = Ui.Surface, ClipToBounds = true };
        art.Children.Add(MediaPreview(item, PreviewArtwork(item, details), 640, Stretch.UniformToFill));

        // Scrim keeps the title card's text legible whatever the poster art.
        art.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = CardStyle.Scrim(Ui.SurfaceRaised,
                (0, 0.35), (230, 0.9), (255, 1))
        });

        art.Children.Add(new TitleMark(item.DisplayName, TitleLogo(item, details), 20, 200, 64, settled)
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 16, 8)
        });

        // The card's actions: play, save as a favourite, and the details.
        var card = new CardActions { owner = this, item = item, art = art, preview = preview };
        var play = CardStyle.RoundAction("play",
            item.Kind == MediaKind.Series ? L.T("Ansehen", "Watch") : L.T("Abspielen", "Play"),
            true, 38, card.Play);

        Button save = card.save = CardStyle.RoundAction("plus", "", false, 32, card.ToggleFavorite);
        void refreshSave() => card.UpdateSaveButton();
        refreshSave();
        // The refresh delegate rides on Tag so code elsewhere can re-run it after the watchlist
        // changes, without rebuilding the card.
        save.Tag = (Action)refreshSave;

        var info = CardStyle.RoundAction("info", L.T("Mehr Infos", "More info"), false, 32, card.OpenDetails);

        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 8
        };
        actions.Children.Add(play);
        Grid.SetColumn(save, 1);
        actions.Children.Add(save);
        Grid.SetColumn(info, 3);
        actions.Children.Add(info);

        var body = Ui.Stack(10, actions);
        body.Margin = new Thickness(16, 6, 16, 16);
        var facts = TitleFacts(item, details);
        if (item.Is4K) facts.Add("4K");
        body.Children.Add(Ui.Text(string.Join(" · ", facts), 13, Ui.TextSecondary, FontWeight.Medium));
        var plot = details?.Plot is { Length: > 0 } cardPlot ? cardPlot : item.Plot;
        if (plot is { Length: > 0 })
        {
            var overview = Ui.Text(plot, 13, Ui.TextSecondary);
            overview.MaxLines = 2;
            overview.LineHeight = 19;
            overview.TextTrimming = TextTrimming.WordEllipsis;
            body.Children.Add(overview);
        }

        var panel = Ui.Stack(0, art, body);
        AutomationProperties.SetName(panel, item.DisplayName);
        // Art and title are the play affordance; the button row owns its own
        // taps, so only those surfaces play from a hit.
        panel.Tapped += (_, e) =>
        {
            // Walks up from the hit visual to the art grid. Taps on the action row or the facts
            // never reach it, so only the art and its title mark start playback.
            for (var v = e.Source as Visual; v is not null; v = v.GetVisualParent())
                if (ReferenceEquals(v, art))
                {
                    card.Play();
                    return;
                }
        };
        return panel;
    }

    private void EnsureBrowseProfile()
    {
        // Browse state belongs to one profile. Switching profiles drops every kind's category
        // state, search state and detail origin, so nothing leaks across profiles.
        if (ReferenceEquals(_browseProfile, _profile)) return;
        _browseProfile = _profile;
        _catalogBrowseStates.Clear();
        _searchBrowseState = new CatalogBrowseState();
        ResetSearchState();
        _detailOriginRoute = null;
    }

    private void ResetCatalogNavigation()
    {
        // Nulling the browse profile makes the next EnsureBrowseProfile treat any profile, even
        // the same one, as new.
        _browseProfile = null;
        _catalogBrowseStates.Clear();
        _searchBrowseState = new CatalogBrowseState();
        ResetSearchState();
        _detailOriginRoute = null;
    }

    private Task ShowCategoryAsync(CatalogItem item)
    {
        EnsureBrowseProfile();
        // Replace the kind so back from this category returns to its top.
        _catalogBrowseStates[item.Kind] = new CatalogBrowseState { CategoryId = item.CategoryId };
        return NavigateAsync(item.Kind == MediaKind.Series ? "Serien" : "Filme");
    }

    private async Task NavigateBackAsync()
    {
        // A detail origin counts only while the token captured at detail navigation is still the
        // live page token; any later navigation cancels or replaces it, so back falls through to
        // "Start".
        var returnsToDetailOrigin = !_detailNavigationToken.IsCancellationRequested
            && _detailNavigationToken == _pageCts!.Token;
        var origin = returnsToDetailOrigin ? _detailOriginRoute : null;
        var offset = _detailOriginOffset;
        // Cleared before navigating, so a second back press never returns to the same origin
        // twice.
        _detailOriginRoute = null;
        await NavigateAsync(origin ?? "Start");
        // Only detail origins other than the catalog, series and search pages get their scroll
        // offset back; those pages keep their own browse state. The restore is posted at Loaded
        // priority so the new page's ScrollViewer exists before the offset is applied.
        if (origin is not ("Filme" or "Serien" or "Suche" or null))
        {
            var navigationToken = _pageCts!.Token;
            Dispatcher.UIThread.Post(() =>
            {
                // The token is re-read after NavigateAsync, so a navigation made before the posted
                // restore runs cancels it and leaves the newer page's scroll untouched.
                if (!navigationToken.IsCancellationRequested &&
                    _body.Content is ScrollViewer { } restored)
                    restored.Offset = new Vector(0, offset);
            }, DispatcherPriority.Loaded);
        }
    }

    /// Hero height, capped by the window's own height so none of its actions
    /// get pushed below the window.
    private double HeroHeight() =>
        Math.Clamp(Math.Min(Bounds.Width * 9 / 16 * 0.82, Bounds.Height * 0.72), 420, 760);

    /// <summary>
    /// The billboard never shrinks below header plus copy height, even when the window leaves less
    /// room than that after `below`.
    /// </summary>
    private double BillboardHeight(double below, double copy) =>
        Math.Max(HeaderInset + copy, Math.Min(HeroHeight() + HeaderInset, Bounds.Height - below));

    /// Scale against a 1440x900 reference, clamped to `(0.9, 1.5)` and rounded
    /// to two decimals.
    internal static double ContentScaleFor(Size client) =>
        client is { Width: > 0, Height: > 0 }
            ? Math.Round(Math.Clamp(Math.Min(client.Width / 1440, client.Height / 900), 0.9, 1.5), 2)
            : 1;

    internal double ContentScale => ContentScaleFor(Bounds.Size);

    /// Scale layout only - never `RenderTransform`.
    private LayoutTransformControl Scaled(Control content, bool keepInset = false)
    {
        var host = new LayoutTransformControl { Child = content };

        void apply()
        {
            var scale = ContentScale;
            // Scales within half a percent of 1 get no transform at all, so the default layout is
            // never resampled. For example, 1.004 renders unscaled.
            host.LayoutTransform = Math.Abs(scale - 1) < 0.005 ? null : new ScaleTransform(scale, scale);
            // The header inset is laid out scaled too. The top margin cancels that shift so the
            // content still starts below the header; at scale 1.2 the margin is HeaderInset ×
            // -0.2.
            host.Margin = keepInset ? new Thickness(0, HeaderInset * (1 - scale), 0, 0) : default;
        }

        void onResize(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == ClientSizeProperty) apply();
        }

        apply();
        // The window handler is hooked only while attached, so a detached host holds no window
        // subscription. Apply runs again on attach because the window may have resized while it
        // was detached.
        host.AttachedToVisualTree += (_, _) => { PropertyChanged += onResize; apply(); };
        host.DetachedFromVisualTree += (_, _) => PropertyChanged -= onResize;
        return host;
    }

    private static string? HeroArtwork(CatalogItem item, TitleDetails? details) =>
        details?.Backdrop is { Length: > 0 } backdrop ? backdrop : item.Backdrop;

    private static string? PreviewArtwork(CatalogItem item, TitleDetails? details) =>
        HeroArtwork(item, details) is { Length: > 0 } art ? art
            : details?.Poster is { Length: > 0 } poster ? poster
            : item.Poster;

    /// <summary>
    /// An empty logo from the details falls back to the cached logo, looked up by the details' TMDB
    /// id or else the item's.
    /// </summary>
    private string? TitleLogo(CatalogItem item, TitleDetails? details) =>
        details?.Logo is { Length: > 0 } file ? file
            : _tmdb.CachedLogo(item.Kind, details?.Item.TmdbId is { Length: > 0 } id ? id : item.TmdbId);

    /// Hero frame: the art under the title's own ambient color wash.
    private Grid HeroFrame(Control art, Ambience ambience, out Action refit, Func<double>? height = null)
    {
        var hero = new Grid { ClipToBounds = true };
        // The title's own color sits strongest at the left edge and fades out
        // by about four-fifths across.
        ambience.Bind(hero, Panel.BackgroundProperty,
            color => new SolidColorBrush(color, 1));
        var side = ambience.Layer(color => Ambience.Gradient(color, true,
            (245, 0), (230, 0.35), (179, 0.6), (89, 0.82), (0, 1)));
        side.HorizontalAlignment = HorizontalAlignment.Left;

        void fit()
        {
            side.Width = hero.Bounds.Width * 0.8;
            // The optional height callback is re-read on every bounds change, so the hero follows
            // window resizes.
            if (height is not null) hero.Height = height();
        }

        void onBounds(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == BoundsProperty) fit();
        }

        refit = fit;
        fit();
        // Bounds are tracked only while attached. Fit runs once up front so the first layout
        // already has the wash width.
        hero.AttachedToVisualTree += (_, _) => hero.PropertyChanged += onBounds;
        hero.DetachedFromVisualTree += (_, _) => hero.PropertyChanged -= onBounds;
        hero.Children.Add(art);
        hero.Children.Add(side);
        hero.Children.Add(ambience.Layer(color => Ambience.Gradient(color, false,
            [.. Ambience.Eased(140, 0, 0, 0.3),
             .. Ambience.Eased(0, 255, 0.46, 1)])));
        return hero;
    }

    /// Fades the title's own color out beneath its poster, so the next row of a
    /// detail page reads as the same room rather than a black rendering error.
    private static Border AmbientSpill(Ambience ambience)
    {
        var spill = ambience.Layer(color => Ambience.Gradient(color, false,
            (255, 0), (140, 0.35), (0, 1)));
        // The negative bottom margin equal to the height lets the spill overlap the next row
        // without taking up layout space.
        spill.Height = 440;
        spill.Margin = new Thickness(0, 0, 0, -440);
        return spill;
    }

    /// Year · first one or two genres (TMDB's or, until detail loads, the
    /// provider's own - often empty) · runtime once known, else the season
    /// count: a series has no "Film" as fallback, but it does have seasons.
    private static List<string> TitleFacts(CatalogItem item, TitleDetails? details)
    {
        var parts = new List<string>();
        // A non-empty detail year wins. An empty one falls back to the catalog year, and no year
        // part is added when both are empty.
        if ((details?.Year is { Length: > 0 } y ? y : item.Year) is { Length: > 0 } year) parts.Add(year);
        // Genres are deduplicated ignoring case, and at most two are kept. With none left, the
        // kind's word ("Series" or "Movie") fills the slot, so the genre slot is never empty.
        var genres = (details?.Genres ?? "")
            .Split(GenreSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Take(2).ToArray();
        parts.Add(genres.Length > 0 ? string.Join(", ", genres)
            : item.Kind == MediaKind.Series ? L.T("Serie", "Series") : L.T("Film", "Movie"));
        var seasonCount = details?.Episodes.Select(e => e.Season).Distinct().Count() ?? 0;
        // Runtime wins over season count. A season count is shown only when no runtime is known.
        if (details?.RuntimeMinutes > 0) parts.Add(RuntimeLabel(details.RuntimeMinutes));
        else if (seasonCount > 0) parts.Add(seasonCount == 1
            ? L.T("1 Staffel", "1 season") : L.T($"{seasonCount} Staffeln", $"{seasonCount} seasons"));
        return parts;
    }

    /// <summary>
    /// For example, 135 gives "2 h 15 min", 120 gives "2 h", and 45 gives "45 min".
    /// </summary>
    private static string RuntimeLabel(int minutes) => minutes >= 60
        ? L.T($"{minutes / 60} Std.", $"{minutes / 60} h") + (minutes % 60 > 0 ? L.T($" {minutes % 60} Min.", $" {minutes % 60} min") : "")
        : L.T($"{minutes} Min.", $"{minutes} min");

    private static string SeasonEpisodeLabel(Episode episode) =>
        L.T($"S{episode.Season} · F{episode.Number}", $"S{episode.Season} · E{episode.Number}");

    /// <summary>
    /// Rounds up and never shows less than 1. For example, 61 s left shows 2 min, and 10 s left
    /// shows 1 min.
    /// </summary>
    private static int MinutesLeft(WatchProgress progress) =>
        Math.Max(1, (int)Math.Ceiling((progress.DurationMs - progress.PositionMs) / 60_000.0));

    /// The title's most recent unfinished resume point, if any.
    private WatchProgress? ResumeProgress(CatalogItem item) =>
        _profile?.Data.Progress.Values
            .Where(p => p.Item.Key == item.Key && !p.Finished)
            .OrderByDescending(p => p.Updated)
            .FirstOrDefault();

    /// Shared meta row: year · genre · 4K, then the canonical score badge.
    private Control HeroFacts(CatalogItem item, TitleDetails? details)
    {
        var facts = Ui.Row(10, []);
        facts.Name = "HeroFacts";
        foreach (var part in TitleFacts(item, details))
        {
            if (facts.Children.Count > 0)
                facts.Children.Add(Ui.Text("·", 14, Ui.TextSecondary));
            facts.Children.Add(Ui.Text(part, 14, Ui.TextSecondary, FontWeight.Medium));
        }
        if (item.Is4K) facts.Children.Add(CardStyle.Tag("4K"));
        var ratingText = details?.Rating is { Length: > 0 } r ? r : item.Rating;
        var rating = Ratings.Normalize(ratingText);
        if (rating.Length > 0) facts.Children.Add(Ui.RatingScore(rating));
        return facts;
    }

    /// Catalog/search hero and detail hero (fixed action row).
    private Control HeroCopy(CatalogItem item, TitleDetails? details, bool detail, string? eyebrow = null)
    {
        var copy = Ui.Stack(14);
        if (eyebrow is { Length: > 0 })
        {
            var eyebrowText = Ui.Text(eyebrow.ToUpper(L.Culture), 12, Ui.TextSecondary, FontWeight.SemiBold);
            eyebrowText.LetterSpacing = 1.6;
            copy.Children.Add(eyebrowText);
        }
        // Long names shrink the type: more than 70 characters gives 30, more than 40 gives 38.
        // Otherwise the detail hero uses 48 and the catalog hero 46.
        var titleSize = item.DisplayName.Length is > 70 ? 30d
            : item.DisplayName.Length > 40 ? 38d
            : detail ? 48d : 46d;
        copy.Children.Add(new TitleMark(item.DisplayName, TitleLogo(item, details), titleSize, 420, 140)
        {
            Name = "HeroTitle",
            Margin = new Thickness(0, 0, 0, 4)
        });
        copy.Children.Add(HeroFacts(item, details));
        var plot = details?.Plot is { Length: > 0 } p ? p : item.Plot;
        if (plot.Length > 0)
        {
            var overview = Ui.Text(plot, 16, Ui.TextPrimary);
            overview.MaxLines = detail ? 4 : 3;
            overview.LineHeight = 25;
            overview.TextTrimming = TextTrimming.WordEllipsis;
            copy.Children.Add(overview);
        }
        var resume = new ContentControl { Name = "HeroResume" };
        void Refit()
        {
            var saved = ResumeProgress(item);
            resume.Content = saved is null ? null : new Border
            {
                Background = new SolidColorBrush(CardStyle.ColorOf(Ui.Canvas), 220 / 255d),
                BorderBrush = Ui.Hairline,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12),
                Child = Ui.Row(16,
                    Ui.Text(saved.Item.DisplayName, 13, Ui.TextSecondary, FontWeight.SemiBold),
                    Ui.Text(L.T($"Noch {MinutesLeft(saved)} Min.", $"{MinutesLeft(saved)} min left"),
                        13, Ui.TextSecondary))
            };
        }
        Refit();
        copy.Children.Add(resume);
        var play = ActionButton(ResumeLabel(item), "play", "primary",
            () => PlayItemAsync(item));
        // Prefetch is given a hover check, so it can tell whether the play button is under the
        // pointer.
        PrefetchResume(item, () => play.IsPointerOver);
        play.Tag = (Action)(() => Refit());
        var actions = Ui.Row(10, play, FavoriteButton(item, !detail));
        actions.Margin = new Thickness(0, 6, 0, 0);
        if (!detail)
            actions.Children.Add(ActionButton(L.T("Mehr Infos", "More info"), "info", "glass",
                () => ShowDetailsAsync(item, null)));
        if (detail && DownloadAction(item, details) is { } download)
            actions.Children.Add(download);
        // The trailer only shows on the detail hero, and never for adult titles.
        if (detail && !IsAdultContent(item))
        {
            var trailer = details?.TrailerUrl;
            if (trailer is { Length: > 0 })
                actions.Children.Add(Ui.Button("Trailer", "play", "glass",
                    () => { _ = PlayTrailerAsync(trailer); }));
        }
        // Every hero CTA shares one row height and one radius, so resume button,
        // description and actions keep their calibrated distances.
        foreach (var actionButton in actions.Children.OfType<Button>())
        {
            actionButton.Classes.Add("hero");
            actionButton.MinHeight = 48;
            actionButton.Padding = new Thickness(24, 0);
            actionButton.VerticalContentAlignment = VerticalAlignment.Center;
            // The radius follows the design flag, 24 for the new design and 8 for the old, so
            // every hero button matches its design's shape.
            actionButton.CornerRadius = new CornerRadius(NavigationPreferences.NewDesign ? 24 : 8);
        }
        copy.Children.Add(actions);
        copy.Width = HeroCopyWidth;
        copy.HorizontalAlignment = HorizontalAlignment.Left;
        copy.VerticalAlignment = VerticalAlignment.Bottom;
        return copy;
    }

    /// Detail hero with a back button.
    private Control Hero(CatalogItem item, TitleDetails? details, Ambience ambience, Control? previous = null)
    {
        var artwork = HeroArtwork(item, details);
        // Falls back to the poster when neither the details nor the item has a backdrop.
        if (string.IsNullOrEmpty(artwork)) artwork = item.Poster;
        // Reuse the shown backdrop so the new hero's crossfade stays calm.
        var shown = previous is not null
            ? previous.GetVisualDescendants().OfType<HeroBackdrop>().FirstOrDefault() : null;
        var art = MediaPreview(item, artwork, decodeWidth: 1600,
            reveal: () =>
            {
                var backdrop = new HeroBackdrop(artwork!, ambience);
                // The new backdrop adopts the previous hero's backdrop, found among that hero's
                // visual descendants, so the image changes with a crossfade rather than a blank
                // frame.
                if (shown is not null) backdrop.Adopt(shown);
                return backdrop;
            });
        var frame = HeroFrame(art, ambience, out _);
        var copy = HeroCopy(item, details, detail: true);
        copy.Margin = new Thickness(48, HeaderInset + 56, 48, 44);
        frame.Children.Add(copy);
        var back = Ui.Button(L.T("Zurück", "Back"), "back", "nav", () => Run(NavigateBackAsync));
        back.HorizontalAlignment = HorizontalAlignment.Left;
        back.VerticalAlignment = VerticalAlignment.Top;
        back.Margin = new Thickness(ModalShadow, HeaderInset + 8, 0, 0);
        frame.Children.Add(back);
        return frame;
    }

    // The plot's own padded stack already sizes exactly to its text, so asking its
    // measured height is a direct, window-size-independent answer instead of trying
    // to reason from a character count against a character-per-line guess (which is
    // both fragile and wrong: proportional font, not monospace).
    private bool HeroTrimsPlot(string plot)
    {
        var probe = new TextBlock { Text = plot, FontSize = 16, LineHeight = 25, FontFamily = FontFamily, TextWrapping = TextWrapping.Wrap };
        // Measured at the fixed copy width with unlimited height, so the result does not depend on
        // window size.
        probe.Measure(new Size(HeroCopyWidth, double.PositiveInfinity));
        // The threshold is four lines at a LineHeight of 25, plus 1 for rounding. That matches the
        // MaxLines of 4 on the detail hero's overview.
        return probe.DesiredSize.Height > 25 * 4 + 1;
    }

    private double ResumeFor(CatalogItem item) => ResumeProgress(item)?.PositionMs ?? 0;

    private string ResumeLabel(CatalogItem item) =>
        ResumeFor(item) > 0 ? L.T("Weiterschauen", "Continue watching")
            : item.Kind == MediaKind.Series ? L.T("Ansehen", "Watch") : L.T("Abspielen", "Play");

    /// Warms the details Play loads first, so a resume starts at once; a pointer already on Play
    /// skips the hold.
    private void PrefetchResume(CatalogItem item, Func<bool> hovered)
    {
        if (ResumeFor(item) <= 0) return;
        var ct = _pageCts!.Token;
        RunQuietly("prefetch", async () =>
        {
            if (!hovered()) await Task.Delay(DetailHoldMs, ct);
            await DetailsAsync(item, ct);
        });
    }

    /// The trailer (a YouTube address) opens in the browser.
    private Task PlayTrailerAsync(string url)
    {
        OpenUrl(url);
        return Task.CompletedTask;
    }

    /// A titled row of media cards.
    private Control MediaRow(string title, IEnumerable<CatalogItem> items, Func<Task>? seeAll = null) =>
        ContentRow(title, items.Select(item => (Control)MediaCard(item)), seeAll);
}
