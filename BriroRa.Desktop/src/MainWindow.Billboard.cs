/*
 * Builds parts of the main window's browse screens: a blurred backdrop for the settings sheet, a
 * rotating billboard hero and its slide list, and titled horizontal rows of cards. BillboardSlides
 * picks the slides, then Billboard turns them into a hero with one progress pill per slide. A
 * BillboardScope instance holds the hero's shared state (timer, fill bars, cancellation source)
 * and receives its events. Billboard hands the caller a refresh action and a refit action.
 * ContentRow assembles heading, arrow buttons and scroller and leaves their motion to
 * WireScrollRow; ContinueWatchingRow reuses it with a history link.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;

using BriroRa.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    // Blurred backdrop behind the settings sheet: the frozen window frame when there is one,
    // otherwise a poster wall of the newest films and series, under an accent tint.
    private Control SettingsBackdrop()
    {
        // Set by exactly one branch below, then dimmed and veiled the same way in both cases.
        Control backdrop;
        if (_settingsBackdropFrame is { } frame)
        {
            // Sized to the frame's own size and pinned to the top-left, so the snapshot keeps its
            // size and is not stretched to the panel.
            backdrop = new Image
            {
                Source = frame,
                Stretch = Stretch.Fill,
                Width = frame.Size.Width,
                Height = frame.Size.Height,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Effect = new BlurEffect { Radius = 30 },
            };
        }
        else
        {
            // A kind missing from the catalog counts as empty. Posterless and adult items are
            // dropped, and the newest 18 fill the 6 × 3 grid; fewer than 18 leave trailing cells
            // blank.
            var items = new[] { MediaKind.Movie, MediaKind.Series }
                .SelectMany(kind => _catalog.GetValueOrDefault(kind) ?? Array.Empty<CatalogItem>())
                .Where(item => item.Poster.Length > 0 && !IsAdultContent(item))
                .OrderByDescending(item => item.Added)
                .Take(18).ToArray();
            // The negative margin pushes the wall 40 units past each edge, and the clipping parent
            // cuts it off, so the blur's soft edges fall outside the view.
            var wall = new UniformGrid { Columns = 6, Rows = 3, Margin = new Thickness(-40) };
            foreach (var item in items)
            {
                var cell = new Border
                {
                    Margin = new Thickness(10),
                    CornerRadius = new CornerRadius(14),
                    ClipToBounds = true,
                    Child = new RemoteImage(item.Poster, 220),
                };
                wall.Children.Add(cell);
            }

            // The blur sits on a panel wrapping the wall, so the whole grid is blurred as one
            // layer.
            var layered = new Panel { Children = { wall } };
            layered.Effect = new BlurEffect { Radius = 28 };
            backdrop = layered;
        }

        // Applies to either branch, letting the Ui.Canvas background show faintly through.
        backdrop.Opacity = 0.9;
        var veil = new Border
        {
            Background = Accent.Radial(Accent.Main, 0.18, 1, 1, 0.8, 0.7),
        };
        // Not hit-testable, so the backdrop never takes pointer input meant for the sheet above
        // it.
        var panel = new Panel { Name = "SettingsBackdrop", IsHitTestVisible = false, Background = Ui.Canvas, ClipToBounds = true };
        // Order matters: the veil is added last, so it draws over the backdrop.
        panel.Children.Add(backdrop);
        panel.Children.Add(veil);
        return panel;
    }

    // Slides: trending titles with a backdrop (a film leads), topped up with the first
    // films and series when there are fewer than three, at most six in all.
    private BillboardSlide[] BillboardSlides(
        CatalogItem[] trending, CatalogItem[] movies, CatalogItem[] series)
    {
        var trend = L.T("Diese Woche im Trend", "Trending this week");
        var added = L.T("Neu hinzugefügt", "Recently added");
        // Trending titles qualify only with a backdrop image and when not adult.
        var pool = trending.Where(i => !IsAdultContent(i) && i.Backdrop.Length > 0).ToList();
        // The first film is moved to the front. With no film in the pool, trending order stands.
        var lead = pool.FirstOrDefault(i => i.Kind == MediaKind.Movie);
        if (lead is not null)
        {
            pool.Remove(lead);
            pool.Insert(0, lead);
        }

        var slides = pool.Select(i => new BillboardSlide(i, trend)).Take(6).ToList();
        // Top-up example: with 1 trending slide, up to 5 more come in the order m1, s1, m2, s2,
        // m3, s3, then movies 4–6 and series 4–6. Titles already shown (same Key) are skipped, and
        // these slides need no backdrop.
        if (slides.Count < 3)
        {
            var backup = movies.Take(3).Zip(series.Take(3), (m, s) => new[] { m, s })
                .SelectMany(p => p).Concat(movies.Skip(3).Take(3))
                .Concat(series.Skip(3).Take(3))
                .Where(i => !IsAdultContent(i) && slides.All(s => s.Item.Key != i.Key));
            slides.AddRange(backup.Take(6 - slides.Count)
                .Select(i => new BillboardSlide(i, added)));
        }

        // Last resort: the first film, else the first series, with an empty label. With both lists
        // empty the result is an empty array.
        if (slides.Count == 0)
        {
            var firstTitle = (movies.FirstOrDefault() ?? series.FirstOrDefault());
            if (firstTitle is not null)
            {
                slides.Add(new BillboardSlide(firstTitle, ""));
            }
        }

        return slides.ToArray();
    }

    // Rotating hero shared by the browse pages: one slide at a time over the hero backdrop,
    // with a progress pill per slide at the bottom right. BillboardScope holds its state.
    private Control Billboard(
        BillboardSlide[] slides, Ambience ambience,
        Func<bool> isCurrent, Func<double> below,
        out Action refresh, out Action refit)
    {
        // copyHost receives each slide's text. Its scaled wrapper is anchored to the bottom with
        // side margins.
        var copyHost = new ContentControl();
        var scaledCopy = Scaled(copyHost, false);
        scaledCopy.Margin = new Thickness(48, 8, 48, 52);
        scaledCopy.VerticalAlignment = VerticalAlignment.Bottom;

        var dots = Ui.Row(0, []);
        dots.Name = "BillboardDots";
        dots.HorizontalAlignment = HorizontalAlignment.Right;
        dots.VerticalAlignment = VerticalAlignment.Bottom;
        // The scope carries everything its handlers and methods share after this method returns.
        var billboard = new BillboardScope
        {
            window = this, copyHost = copyHost, scaledCopy = scaledCopy, below = below, dots = dots,
            slides = slides, isCurrent = isCurrent, art = new HeroBackdrop("", ambience), fills = [],
            lifetime = new CancellationTokenSource(), timer = new DispatcherTimer { Interval = BillboardTick },
        };
        // HeroHeight is passed as a method, so the frame can ask the scope for its height. fit
        // comes back through the out parameter.
        var hero = HeroFrame(billboard.art, ambience, out var fit, billboard.HeroHeight);
        hero.Name = "HomeBillboard";
        (billboard.hero, billboard.fit) = (hero, fit);
        hero.Children.Add(scaledCopy);
        // Pills are still built for a single slide, just hidden.
        dots.IsVisible = slides.Length > 1;
        hero.Children.Add(dots);

        // One progress pill per slide: a clipped track whose inner bar fills while that slide is shown.
        for (var position = 0; position < slides.Length; position++)
        {
            // Each bar starts at width 0. When motion is enabled, its width transition lasts one
            // BillboardTick, so growth set per tick glides instead of stepping. fills holds one
            // bar per slide in slide order.
            var bar = new Border
            {
                Height = 3, Width = 0, CornerRadius = new CornerRadius(1.5),
                Background = Ui.Action,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            if (Motion.Enabled)
                bar.Transitions = [new DoubleTransition { Property = Layoutable.WidthProperty, Duration = BillboardTick }];
            billboard.fills.Add(bar);
            // The 22-wide track clips the bar, so a bar wider than the track cannot spill out.
            var track = new Border { Height = 3, Width = 22, CornerRadius = new CornerRadius(1.5), ClipToBounds = true, Child = bar };
            if (Motion.Enabled)
                track.Transitions = [new DoubleTransition { Property = Layoutable.WidthProperty, Duration = TimeSpan.FromMilliseconds(260), Easing = new SplineEasing(0.23, 1, 0.32, 1) }];
            var button = new Button { Content = track, Classes = { "billboard-dot" } };
            // Screen readers hear a 1-based position, e.g. "Highlight 2 of 5: " followed by the
            // title.
            AutomationProperties.SetName(button, L.T($"Vorschlag {position + 1} von {slides.Length}: ", $"Highlight {position + 1} of {slides.Length}: ")
                + slides[position].Item.DisplayName);
            // Activating a pill jumps to that slide. The returned task is discarded, so the
            // handler does not wait for it.
            WirePagerBar(button, track, position, billboard.DotBrush, slide => _ = billboard.AdvanceToAsync(slide));
            dots.Children.Add(button);
        }

        // Handlers live on the scope, so they act on the same timer, fills and slides.
        hero.SizeChanged += billboard.OnSizeChanged;
        billboard.timer.Tick += billboard.OnTick;
        hero.GotFocus += billboard.OnFocusChanged;
        hero.LostFocus += billboard.OnFocusChanged;
        hero.AttachedToVisualTree += billboard.OnAttached;
        hero.DetachedFromVisualTree += billboard.OnDetached;
        // Initial state is set up before the hero is shown: pills placed, first copy rendered,
        // pills updated.
        billboard.PlaceDots();
        billboard.RenderCopy(false);
        billboard.UpdateDots();
        // refresh re-renders the copy, and refit is the frame's own fit action.
        refresh = billboard.RefreshCopy;
        refit = fit;
        return hero;
    }

    // A titled horizontal row: a heading with an optional "see all" link, arrow buttons
    // that fade in on hover, and a scroller the mouse wheel moves sideways.
    private Control ContentRow(
        string title,
        IEnumerable<Control> items,
        Func<Task>? seeAll = null)
    {
        // The items are enumerated once here.
        var strip = Ui.Row(0, items.ToArray());
        // The scrollbar is hidden rather than disabled, so the row still scrolls through the wheel
        // and the arrows.
        var scroll = new ScrollViewer
        {
            Content = strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, HeaderSolidOffset, 0),
        };
        var heading = Ui.Row(
            14,
            [Ui.Text(title, 20, Ui.TextPrimary, FontWeight.SemiBold)]);
        if (seeAll is not null)
        {
            heading.Children.Add(SeeAllLink(title, seeAll));
        }

        // The heading takes the star column, and the arrows sit in the Auto column at the right
        // edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Margin = new Thickness(8, 0, 48, 0);
        header.MinHeight = 38;
        header.Children.Add(heading);
        // Arrow buttons that slide the row; they fade in while the row is hovered. WireScrollRow
        // gives them, and the wheel, their glide.
        var previous = Ui.IconButton("back", L.T("Vorherige Titel", "Previous titles"), () => { });
        var next = Ui.IconButton("chevron-right", L.T("Weitere Titel", "More titles"), () => { });
        var arrows = Ui.Row(2, [previous, next]);
        // The arrows start hidden and are revealed while the row is hovered or they hold focus.
        arrows.Opacity = 0;
        Grid.SetColumn(arrows, 1);
        header.Children.Add(arrows);
        if (Motion.Enabled)
        {
            arrows.Transitions = [
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) },
            ];
        }

        // The header sits 6 units above the scroller, and the whole stack is scaled.
        var row = Ui.Stack(6, header, scroll);
        WireScrollRow(row, scroll, arrows, previous, next);
        return Scaled(row, true);
    }

    private Button SeeAllLink(string title, Func<Task> open)
    {
        var label = Ui.Text(L.T("Alle anzeigen", "See all"), 13, Ui.TextSecondary, FontWeight.Medium);
        // Cast to Path so its Fill can be swapped on hover alongside the label's foreground.
        var chevron = (Path)Ui.Icon("chevron-right", Ui.TextSecondary, size: 10);
        var link = new Button
        {
            Content = Ui.Row(5, label, chevron),
            Padding = new Thickness(6, 4),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        link.Classes.Add("nav");
        // Hover colors are set by hand and reset on exit, brightening label and chevron together.
        link.PointerEntered += (_, _) => { label.Foreground = Ui.TextPrimary; chevron.Fill = Ui.TextPrimary; };
        link.PointerExited += (_, _) => { label.Foreground = Ui.TextSecondary; chevron.Fill = Ui.TextSecondary; };
        // The row title is appended so each link has a distinct accessible name.
        AutomationProperties.SetName(link, L.T("Alle anzeigen: ", "See all: ") + title);
        link.Click += async (_, _) => await open();
        return link;
    }

    /// <summary>
    /// Each progress entry becomes a continue card, and "see all" navigates to the "Verlauf" page.
    /// </summary>
    private Control ContinueWatchingRow(IEnumerable<WatchProgress> entries) =>
        ContentRow(L.T("Weiterschauen", "Continue watching"),
            entries.Select(ContinueCard),
            () => NavigateAsync("Verlauf"));
}
