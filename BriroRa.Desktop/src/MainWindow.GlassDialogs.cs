using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private static Grid GlassFrame(Window dialog, Control body, double radius = ModalRadius)
    {
        // The blurred snapshot is clipped by its own canvas so the 42-pixel blur cannot spill
        // beyond the card; AttachModalBackdrop finds this image by its name.
        var backdrop = new Image { Name = "ModalBackdrop", Stretch = Stretch.Fill, IsHitTestVisible = false, Effect = new BlurEffect { Radius = 42 } };
        var backdropClip = new Canvas { ClipToBounds = true, IsHitTestVisible = false, Children = { backdrop } };
        var panel = new Border
        {
            IsHitTestVisible = false,
            Background = Ui.Gradient(false, (Color.Parse("#99202028"), 0), (Color.Parse("#B8121216"), 1)),
        };
        var shine = new Border
        {
            IsHitTestVisible = false,
            Background = new RadialGradientBrush
            {
                Center = new RelativePoint(0.30, 0, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.30, 0, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.9, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.7, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#21FFFFFF"), 0), new GradientStop(Color.Parse("#00FFFFFF"), 1) },
            },
        };
        // Child order is draw order: backdrop, dark tint, shine, then the body on top. The accent
        // wash is inserted at index 3 so it lands above the shine and below the body.
        var clipped = new Panel
        {
            Children =
            {
                backdropClip,
                panel,
                shine,
                body,
            },
        };
        var card = new Border
        {
            Name = "ModalCard",
            CornerRadius = new CornerRadius(radius),
            ClipToBounds = true,
            Child = clipped,
        };
        var highlight = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1.2),
            IsHitTestVisible = false,
            BorderBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.35, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#8CFFFFFF"), 0),
                    new GradientStop(Color.Parse("#1FFFFFFF"), 0.30),
                    new GradientStop(Color.Parse("#0AFFFFFF"), 0.60),
                    new GradientStop(Color.Parse("#40FFFFFF"), 1),
                },
            },
            BoxShadow = BoxShadows.Parse("inset 0 1 1 0 #33FFFFFF, inset 0 -1 1 0 #14FFFFFF"),
        };
        var shadow = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = Brush.Parse("#01000000"),
            IsHitTestVisible = false,
            BoxShadow = BoxShadows.Parse("0 28 70 0 #A6000000, 0 4 14 0 #59000000"),
        };
        // Reserve the shadow's room around the card so centring and movement address the true card.
        Grid frame = new Grid
        {
            Name = "ModalFrame",
            Margin = new Thickness(ModalShadow),
            Children = { shadow, card, highlight },
        };
        // The new design tints the card with the accent colour: a wash, a coloured rim and a glow.
        if (NavigationPreferences.NewDesign)
        {
            // Over the frosted panel but under the body: a card-wide colour wash.
            clipped.Children.Insert(3, new Border
            {
                IsHitTestVisible = false,
                Background = Accent.Radial(Accent.Main, 0.30, 0.50, 0, 0.9, 0.55),
            });
            highlight.BorderBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.35, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#99FFFFFF"), 0),
                    new GradientStop(Color.Parse("#1FFFFFFF"), 0.30),
                    new GradientStop(Color.Parse("#0AFFFFFF"), 0.60),
                    new GradientStop(Accent.With(Accent.Main, 0.55), 1),
                },
            };
            shadow.BoxShadow = BoxShadows.Parse(
                "0 28 70 0 #A6000000, 0 4 14 0 #59000000, " +
                FormattableString.Invariant($"0 0 60 -10 #{Accent.With(Accent.Main, 0.30).ToUInt32():X8}"));
            Accent.Attach(frame);
        }
        if (Motion.Enabled)
        {
            frame.Opacity = 0;
            frame.RenderTransform = TransformOperations.Parse("scale(0.94)");
            frame.Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new Avalonia.Animation.Easings.CubicEaseOut() },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(320), Easing = new Avalonia.Animation.Easings.SplineEasing(0.2, 1.3, 0.35, 1) },
            };
            // Targets are set after open at render priority so the transitions animate from the
            // hidden, shrunken start instead of snapping.
            dialog.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                frame.Opacity = 1;
                frame.RenderTransform = TransformOperations.Parse("scale(1)");
            }, DispatcherPriority.Render);
        }
        // Modal panels drag from any spot that is not a control — the timeline, a header, a poster
        // — because a dialog movable only by its edge is not really movable at all.
        frame.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(frame).Properties.IsLeftButtonPressed)
                return;
            // Walking up from the hit element to the frame skips drags that start on a button,
            // text box or scroll bar, at any depth.
            for (Visual? hit = e.Source as Visual; hit is not null && hit != frame; hit = hit.GetVisualParent())
                if (hit is Button or TextBox or ScrollBar)
                    return;
            // BeginMoveDrag throws when the button was released before the call; the press is then
            // dropped.
            try { dialog.BeginMoveDrag(e); } catch (InvalidOperationException) { /* button already up */ }
        };
        return frame;
    }

    // Every movable panel — settings, bookmarks, progress, category editor, detail panel, media
    // info, add provider — is its own top-level window. Avalonia draws an in-window panel above
    // every native player, and a borderless transparent player has no reliable z-order of its own.
    // The panel therefore lives in ITS OWN window: native windows stack relative to each other, so
    // the panel rides above a movie or the preview while the poster wall stays below. The card
    // geometry is kept in an inner GlassFrame so every dialog keeps its exact size.
    private static Window GlassWindow(string name, string title, double width, double height, Control content,
        Action? dismiss = null, bool closable = true)
    {
        // The window is larger than the card by ModalShadow on each side so the drop shadow has
        // room to render on the transparent background.
        Window dialog = new()
        {
            Name = name,
            Title = title,
            Width = width + ModalShadow * 2,
            Height = height + ModalShadow * 2,
            CanResize = false,
            ShowInTaskbar = false,
            Icon = Ui.WindowIcon(),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.None,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Background = Brushes.Transparent,
        };
        // A dismiss callback replaces plain Close both here and on Escape, so both paths run the
        // same teardown.
        Button close = Ui.IconButton("close", L.T("Dialog schließen", "Close dialog"), dismiss ?? dialog.Close);
        close.Width = close.Height = 34;
        close.MinWidth = close.MinHeight = 34;
        close.Padding = new Thickness(10);
        close.Margin = new Thickness(14);
        close.Background = new SolidColorBrush(Colors.Black, 0.35);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.VerticalAlignment = VerticalAlignment.Top;
        // A non-closable dialog keeps the button in the tree, hidden, so the layout stays the
        // same.
        close.IsVisible = closable;
        dialog.Content = GlassFrame(dialog, new Panel { Children = { content, close } }, ModalRadius);
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                // Escape is marked handled before dismissing so it does not reach other handlers.
                e.Handled = true;
                (dismiss ?? dialog.Close)();
            }
        };
        return dialog;
    }

    // The card lives in its own window (modal panels are native child windows), so the app's
    // content is frozen into a bitmap — snapshotted so the backdrop cannot move or poison the
    // region the card is cut out of.
    private void AttachModalBackdrop(Window dialog)
    {
        // Nothing happens unless the main content has been laid out and the dialog was built by
        // GlassWindow, whose frame and backdrop image are found by the names GlassFrame gives
        // them.
        if (base.Content is not Control root || root.Bounds.Width < 1 ||
            dialog.Content is not Grid { Name: "ModalFrame" } frame ||
            frame.GetLogicalDescendants().OfType<Image>().FirstOrDefault(i => i.Name == "ModalBackdrop") is not { } backdrop)
            return;
        try
        {
            double scale = RenderScaling;
            // Pixel size is the root's logical size times RenderScaling, at 96 DPI per scale step:
            // 1280 by 720 at scale 1.5 gives a 1920 by 1080 bitmap. Math.Max keeps each side at
            // least one pixel when the product truncates to zero.
            RenderTargetBitmap snapshot = new(new PixelSize(Math.Max(1, (int)(root.Bounds.Width * scale)),
                Math.Max(1, (int)(root.Bounds.Height * scale))), new Vector(96 * scale, 96 * scale));
            snapshot.Render(root);
            backdrop.Source = snapshot;
            backdrop.Width = root.Bounds.Width;
            backdrop.Height = root.Bounds.Height;
            // The card window sits ModalShadow inside its own edges, so the backdrop is shifted by
            // the window's offset from the root's screen origin: a window at root origin minus
            // ModalShadow gets margin zero plus ModalShadow, which lines the frozen pixels up with
            // what lies beneath.
            PixelPoint origin() => root.PointToScreen(new Point(0, 0));
            EventHandler reposition = (_, _) => dialog.Position = new PixelPoint(
                (int)(origin().X + (root.Bounds.Width - dialog.Width) / 2 * scale),
                (int)(origin().Y + (root.Bounds.Height - dialog.Height) / 2 * scale));
            dialog.Opened += reposition;
            dialog.PositionChanged += (_, _) =>
            {
                // Keep the frozen backdrop lined up with the window beneath as the card moves.
                backdrop.Margin = new Thickness(ModalShadow + (origin().X - dialog.Position.X) / scale,
                    ModalShadow + (origin().Y - dialog.Position.Y) / scale);
            };
            // A frame resize re-centres the window over the root with the same arithmetic as on
            // open, so a card that grows stays centred.
            frame.SizeChanged += (_, _) => dialog.Position = new PixelPoint(
                (int)(origin().X + (root.Bounds.Width - dialog.Width) / 2 * scale),
                (int)(origin().Y + (root.Bounds.Height - dialog.Height) / 2 * scale));
            dialog.Closed += (_, _) =>
            {
                // The snapshot lives exactly as long as the dialog; disposing it while the window
                // tears down may throw, which is ignored.
                try { snapshot.Dispose(); } catch { /* window closing */ }
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Diagnostics.Record("modal-backdrop", ex);
        }
    }

    // A modal's action button: the same size and shape in every dialog.
    private static Button ModalButton(string text, string icon, string style, Action action)
    {
        Button button = Ui.Button(text, icon, style, action);
        button.MinWidth = 120;
        button.MinHeight = 46;
        button.CornerRadius = new CornerRadius(23);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Classes.Add("modal-action");
        return button;
    }

    private void RunQuietly(string area, Func<Task> action)
    {
        run();

        // async void keeps the caller synchronous; every exception is caught here, since an
        // escaping one would go to the dispatcher. Cancellation is silent, anything else is
        // recorded under the given area.
        async void run()
        {
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Diagnostics.Record(area, ex); }
        }
    }

    // The full-library TMDB reference index, built at most once per catalog and kept only as
    // long as that catalog lives.
    private static Task<TmdbCatalogIndex> TmdbIndex(IReadOnlyList<CatalogItem> catalog) =>
        TmdbIndexes.GetValue(catalog, items => Task.Run(() => new TmdbCatalogIndex(items)));

    private async Task<IReadOnlyList<CatalogItem>> RecommendedAsync(CatalogItem item, TitleDetails? details, CancellationToken ct)
    {
        try
        {
            // TMDB's recommendations that the catalog holds, mapped through the catalog index; a
            // transport failure surfaces instead — the row asks to retry.
            return await BuildRecommendationsAsync(item, details, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and ServiceException pass through unchanged; any other error is wrapped
            // in a ServiceException so callers catch one type.
            throw;
        }
        catch (ServiceException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ServiceException(L.T("TMDB-Empfehlungen konnten nicht geladen werden.", "TMDB recommendations could not be loaded."), ServiceFailure.Other, ex);
        }
    }

    // "Because you watched …" rows for up to two of the four most recent viewings, backed by
    // TMDB's recommendations that the catalog holds.
    private ContentControl BecauseYouWatchedRows(ProfileStore profile, Func<bool> current)
    {
        ContentControl host = new() { Name = "BecauseYouWatched", IsVisible = false };
        if (!_tmdb.Enabled)
            return host;
        // Progress is newest first and deduplicated by key, so a title watched in several entries
        // counts once among the four sources.
        var sources = profile.Data.Progress.Values
            .Where(p => p.Item.Kind != MediaKind.Live && _categories.ContainsKey(p.Item.Kind)
                        && IsVisibleContent(p.Item) && !IsAdultContent(p.Item))
            .OrderByDescending(p => p.Updated).Select(p => p.Item).DistinctBy(i => i.Key).Take(4).ToArray();
        if (sources.Length == 0)
            return host;
        CancellationToken ct = _catalogSessionCts.Token;
        RunQuietly("discovery", async () =>
        {
            // Yield first so the caller finishes building the page.
            await Task.Yield();
            var rows = Ui.Stack(40);
            foreach (CatalogItem source in sources)
            {
                // At most two rows are built; further sources are only tried while a source yields
                // fewer than four picks or fails.
                if (rows.Children.Count == 2)
                    break;
                IReadOnlyList<CatalogItem> picks;
                try
                {
                    picks = await RecommendedAsync(source, _details.GetValueOrDefault(source.Key), ct);
                }
                catch (Exception ex) when (ex is ServiceException or HttpRequestException)
                {
                    continue; // one source's outage leaves the other row, if any
                }
                // A page that was replaced or a profile switch during the await abandons the whole
                // run without publishing.
                if (!current() || !ReferenceEquals(profile, _profile)) return;
                // Fewer than four picks is too thin for a row, so the next source is tried.
                if (picks.Count < 4) continue;
                string? picksTitle = source.CleanName;
                // An empty cleaned title falls back to the raw display name.
                string name = picksTitle is { Length: > 0 } ? picksTitle : source.DisplayName;
                rows.Children.Add(MediaRow(
                    L.T($"Weil du „{name}“ geschaut hast", $"Because you watched “{name}”"),
                    picks, null));
            }
            if (!current() || rows.Children.Count == 0) return;
            host.Content = rows;
            host.IsVisible = true;
        });
        return host;
    }

    // TMDB's similar titles that the catalog holds, as a row on the detail panel. Appears on its
    // own once TMDB answers; silent without TMDB.
    private void LoadSimilarTitles(CatalogItem item, TitleDetails details, ContentControl shelf,
        CatalogItem[] sameCategory, CancellationToken ct)
    {
        if (!_tmdb.Enabled || item.Kind == MediaKind.Live)
            return;
        // Unawaited: the per-item token keeps a superseded title's work from publishing into the
        // current panel.
        RunQuietly("discovery", () => LoadSimilarTitlesAsync(item, details, shelf, sameCategory, ct));
    }

    // New upstream episodes of the series this profile has watched, on its own row.
    private ContentControl NewEpisodesRow(ProfileStore profile, Func<bool> current)
    {
        ContentControl host = new() { Name = "NewEpisodes", IsVisible = false };
        IReadOnlyList<CatalogItem> series = _catalog.GetValueOrDefault(MediaKind.Series) ?? Array.Empty<CatalogItem>();
        var candidates = EpisodeNews.Candidates(profile.Data.Progress.Values, series, IsVisibleContent, 12);
        if (candidates.Count == 0)
            return host;
        // The feed loads each candidate's episodes and shows those added since the last watch;
        // Tag holds its refresh, so watch state changes update the row.
        var feed = new NewEpisodesFeed(this, profile, current, host, candidates, _catalogSessionCts.Token);
        host.Tag = new Action(feed.Apply);
        RunQuietly("discovery", feed.LoadAsync);
        return host;
    }
}
