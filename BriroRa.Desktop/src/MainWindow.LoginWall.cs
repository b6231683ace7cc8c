/*
 * Builds the whole login screen on the given root grid. Behind it sits a slowly drifting wall of
 * artwork tiles. In front is either a profile chooser (up to four recent lines plus a "new login"
 * tile) or a sign-in card; the chooser shows when any line exists, the card when none does. The
 * input controls come from the caller already made, and this code only arranges and styles them.
 * Shared state lives in window fields and is copied into the Wall and LoginStage helper objects,
 * whose handlers drive the drifting, the cover loading and the switching between views. Tab is
 * caught in the tunnel phase, and TabOrder and InteractionVisuals make focus wrap within the
 * visible view.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Controls.Documents;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>Shows either the first-start form or the "who's watching?" profile wall on the artwork stage.</summary>
    void ShowLoginStage(Grid root, TextBox user, Control passwordField, TextBlock error, Button signIn, Control connection, string? failure, CancellationToken ct)
    {
        root.Classes.Add("wall-login");
        Accent.Attach(root);
        var now = DateTimeOffset.UtcNow;
        // Picks the four most recently used lines; a line never used keeps the default LastUsed
        // and sorts after any used one. An empty result switches the screen to first-start mode
        // further down.
        var quickLines = _lines.All.OrderByDescending(l => l.LastUsed).Take(4).ToArray();
        // Handlers read their controls from this shared scope object rather than from locals; the
        // host fields are filled in once they exist.
        var scope = new LoginStage { owner = this, root = root, user = user, signIn = signIn };

        // Caption above each form field.
        static TextBlock Label(string text) => Ui.Text(text, 13, Brush.Parse("#A9ADBA"), FontWeight.SemiBold);

        // Artwork wall: a canvas of image tiles on a tilted 3D plane.
        _arts = [];
        // The plane is one large canvas; the 3D tilt and drift transforms below turn around its
        // centre because of this origin.
        _plane = new Canvas { Width = 2626, Height = 2628, RenderTransformOrigin = RelativePoint.Center };
        for (int r = 0; r < 9; r++)
        {
            // Each tile's flat index runs row by row, so row 2, column 3 gives 2 * WallColumns +
            // 3. The same index orders _arts, so image n is tile n.
            for (int col = 0; col < WallColumns; col++)
            {
                var index = r * WallColumns + col;
                var image = new Image { Stretch = Stretch.UniformToFill };
                _arts.Add(image);
                var slot = new Border
                {
                    Width = 180, Height = WallTileHeight, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
                    BorderBrush = Brush.Parse("#14FFFFFF"), Background = Ui.Gradient(false,
                        (Accent.With(Accent.Main, 0.10 + (index * 37 % 7) * 0.012), 0), (Color.Parse("#FF101118"), 1)),
                    ClipToBounds = true,
                    Child = new Panel { Children = { image, new Border { Background = Brush.Parse("#07080C"), Opacity = 0.5 } } }
                };
                // Tiles sit on a fixed grid with columns 202 apart (180 wide plus 22 spacing) and
                // rows 292 apart.
                Canvas.SetLeft(slot, col * 202);
                Canvas.SetTop(slot, r * 292);
                _plane.Children.Add(slot);
            }
        }
        // Offset the plane with the drift transform and tilt it in 3D.
        _drift = new TranslateTransform(0, 160);
        // The drift comes first in the group, so the translation is applied before the 3D
        // rotation. Changing _drift's offsets later moves the tiles across the tilted plane.
        _plane.RenderTransform = new TransformGroup
        {
            Children =
            {
                _drift,
                new Rotate3DTransform(WallTilt, 0, -9, 0, 0, 0, 1400)
            }
        };
        // Hit testing is off for the wall and both overlays, so clicks pass through to the
        // controls added after them.
        _wallHost = new Canvas { IsHitTestVisible = false, Children = { _plane } };
        root.Background = Brush.Parse("#07080C");
        root.Children.Add(_wallHost);
        root.Children.Add(new Border { IsHitTestVisible = false, Background = Accent.Radial(Accent.Main, .20, .5, .4, .42, .42) });
        // A dark radial vignette: nearly opaque at the centre, thinner at 0.8 and darker again at
        // the edge. This keeps the wall faint behind the foreground.
        root.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = new RadialGradientBrush
            {
                Center = new RelativePoint(.5, .5, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(.5, .5, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(.5, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(.56, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#F007080C"), 0),
                    new GradientStop(Color.Parse("#D007080C"), .45),
                    new GradientStop(Color.Parse("#8C07080C"), .8),
                    new GradientStop(Color.Parse("#D907080C"), 1)
                }
            }
        });

        // Fresh collections for this stage; the Wall object keeps references to the same list
        // instances and the same start tick.
        _bitmaps = [];
        _started = Environment.TickCount64;
        var wall = new Wall { plane = _plane, drift = _drift, started = _started, arts = _arts, bitmaps = _bitmaps, owner = this, root = root };
        // Re-centres the plane whenever the host canvas changes size.
        _wallHost.SizeChanged += wall.CenterPlane;
        // Ticks about 30 times a second at background priority to advance the drift. With motion
        // off no timer is created, and the wall receives null as its clock.
        _clock = Motion.Enabled ? new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, wall.Drift) : null;
        wall.clock = _clock!;
        // Attaching starts the clock and loads the covers; on detach the clock stops and the
        // covers are released two seconds later unless the page came back.
        root.AttachedToVisualTree += wall.Attached;
        // These two handlers pair up: attaching starts the clock and loads covers, and detaching
        // schedules their release.
        root.DetachedFromVisualTree += wall.Detached;

        // Row of profile tiles shown on the artwork wall.
        var stage = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 40, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 34, 0, 0) };

        // Each recent line becomes a photo-less profile card: initials on the line's own color.
        var profileTile = 0;
        foreach (var line in quickLines)
        {
            (string, IBrush) profile;
            // A line with the default LastUsed was never connected and gets a fixed label in the
            // tertiary colour. Every other line gets its status text and dot brush from
            // LineStatus, based on its expiry relative to the same 'now' used for every tile.
            if (line.LastUsed == default)
            {
                var notConnected = L.T("Noch nicht verbunden", "Not connected yet");
                profile = (notConnected, Ui.TextTertiary);
            }
            else
                profile = LineStatus(line.Expires, now);
            var (status, accent) = profile;
            var mark = new Border
            {
                Width = 116,
                Height = 116,
                CornerRadius = new CornerRadius(58),
                Background = ProviderProfiles.Mark(line.Hue),
                BoxShadow = BoxShadows.Parse("inset 0 2 0 0 #40FFFFFF"),
                Child = new TextBlock { Text = ProviderProfiles.Initials(line.Name), FontSize = 34, FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, LetterSpacing = 0.5 }
            };
            // The status dot sits at the bottom right of the initials circle. Its dark stroke
            // separates it from the circle behind.
            var dot = new Ellipse { Width = 22, Height = 22, Fill = accent, Stroke = Brush.Parse("#FF0B0C11"), StrokeThickness = 4, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 6, 6) };
            // The counter gives automation names LoginProfile-0 through LoginProfile-3, in recency
            // order.
            var tile = WhoTile($"LoginProfile-{profileTile++}", mark, dot, line.Name, status);
            AutomationProperties.SetName(tile, L.T($"Als {line.Name} anmelden", $"Sign in as {line.Name}"));
            // Each click handler carries its own line together with the shared scope, so one
            // handler type serves every tile.
            tile.Click += new LineTile { tile = tile, choice = new LineChoice { line = line, scope = scope } }.OnClick;
            stage.Children.Add(tile);
        }
        var plus = new Path { Data = Geometry.Parse("M12 5 L12 19 M5 12 L19 12"), Stroke = Brush.Parse("#C9CCD6"), StrokeThickness = 1.6, StrokeLineCap = PenLineCap.Round, Width = 40, Height = 40, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The add tile is built as a dashed tile with a plus icon and no status dot. It is stored
        // in a field so the scope can reach it.
        _addTile = WhoTile("LoginNewAccount", plus, null, L.T("Neuer Zugang", "New login"),
            L.T("Mit Benutzername\nund Passwort", "With username\nand password"), dashed: true);
        stage.Children.Add(_addTile);

        var heading = Ui.Text(L.T("Wer schaut heute?", "Who's watching?"), 44, Ui.TextPrimary, FontWeight.Bold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.LetterSpacing = -0.5;
        heading.Margin = new Thickness(0, 22, 0, 0);
        var intro = Ui.Text(L.T("Wähle dein Profil – ohne Passwort, mit einem Klick.", "Choose your profile – no password, just one click."),
            16, Brush.Parse("#A3A8B6"));
        intro.HorizontalAlignment = HorizontalAlignment.Center;
        // FailurePill returns null when there is nothing to show, and then no pill is added below.
        var failureHost = FailurePill(failure);
        // Logo above the heading.
        var logo = Ui.Brand(24);
        logo.HorizontalAlignment = HorizontalAlignment.Center;
        var who = new StackPanel { Name = "LoginWho", Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 40) };
        who.Children.Add(logo); who.Children.Add(heading); who.Children.Add(intro);
        if (failureHost is not null) who.Children.Add(failureHost);
        who.Children.Add(stage);

        // Sets both the field and the local. From here on, firstStart decides the heading text,
        // whether a back button exists, and which view starts visible.
        var firstStart = _firstStart = quickLines.Length == 0;
        var accessHeading = Ui.Text(
            firstStart ? L.T("Anmelden", "Sign in")
                : L.T("Neuen Zugang anmelden", "Sign in with a new login"),
            24, Ui.TextPrimary, FontWeight.Bold);
        var headingRow = new StackPanel { Spacing = 10 };
        Button? backButton = null;
        // The back button is built only when profiles exist, because on first start there is no
        // chooser to return to.
        if (!firstStart)
        {
            backButton = new Button
            {
                Name = "LoginBackToProfiles",
                Content = Ui.Row(6, Ui.Icon("back", Ui.TextSecondary, 13), Ui.Text(L.T("Profile", "Profiles"), 13, Ui.TextSecondary, FontWeight.SemiBold)),
                Padding = new Thickness(6, 4), MinHeight = 0, HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent
            };
            AutomationProperties.SetName(backButton, L.T("Zurück zu den Profilen", "Back to profiles"));
            headingRow.Children.Add(backButton);
        }
        headingRow.Children.Add(accessHeading);
        var lostPassword = new TextBlock { FontSize = 12.5, Foreground = Brush.Parse("#8D92A1"), TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection { new Run(L.T("Deine Zugangsdaten findest du im Kundenportal. ", "You can find your credentials in the customer portal. ")) } };
        var website = new Button { Name = "LoginWebsite", Content = Ui.Text("customer-portal.example →", 12.5, Accent.LightBrush, FontWeight.SemiBold), Padding = new Thickness(0), MinHeight = 0, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left };
        // The portal button's click goes through the Wall object's OpenSite handler.
        website.Click += wall.OpenSite;
        var hint = Ui.Row(8, Ui.Icon("sparkle", Accent.LightBrush, 13), Ui.Text(L.T("Nach der Anmeldung wird dein Zugang als Profil gespeichert – beim nächsten Mal genügt ein Klick.", "After signing in, your login is kept as a profile – next time one click is enough."), 12, Brush.Parse("#8D92A1")));
        ((TextBlock)hint.Children[1]).TextWrapping = TextWrapping.Wrap;
        ((TextBlock)hint.Children[1]).MaxWidth = 360;
        // The icon is pinned to the top with a 2-unit nudge so it stays beside the first line of
        // the wrapped hint text.
        hint.Children[0].VerticalAlignment = VerticalAlignment.Top;
        hint.Children[0].Margin = new Thickness(0, 2, 0, 0);

        // Gives the caller's sign-in button a pill shape: a radius of 27 is half of its minimum
        // height of 54.
        signIn.MinHeight = 54; signIn.CornerRadius = new CornerRadius(27);
        error.Margin = new Thickness(2, 0, 0, 0);
        var cardContent = new StackPanel { Spacing = 16 };
        cardContent.Children.Add(headingRow);
        cardContent.Children.Add(Ui.Stack(8, Label(L.T("Benutzername", "Username")), user));
        cardContent.Children.Add(Ui.Stack(8, Label(L.T("Passwort", "Password")), passwordField));
        cardContent.Children.Add(Ui.Stack(4, lostPassword, website));
        cardContent.Children.Add(error); cardContent.Children.Add(signIn); cardContent.Children.Add(connection); cardContent.Children.Add(hint);
        var card = new Border
        {
            Name = "LoginCard", Width = 460, Padding = new Thickness(36, 32), CornerRadius = new CornerRadius(30),
            BorderThickness = new Thickness(1), BorderBrush = Accent.Rim(1.3),
            Background = Ui.Gradient(false, ("#E61C1E28", 0), ("#EE0E0F15", 1)),
            BoxShadow = BoxShadows.Parse("0 40 100 0 #CC000000, inset 0 1 0 0 #26FFFFFF"),
            Child = cardContent
        };
        // These styles are attached to the card, so they reach only the text boxes and buttons
        // inside it and leave the profile chooser alone.
        Quiet.Inputs(card, Brush.Parse("#0DFFFFFF"));
        card.Styles.Add(new Style(x => x.OfType<TextBox>()) { Setters = { new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#1FFFFFFF")), new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)), new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)) } });
        // While a text box has focus, its template border takes the accent colour and a glow.
        card.Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, new SolidColorBrush(Accent.Main)), new Setter(Border.BoxShadowProperty, Accent.Glow(0.3, 0, 0)) }
        });
        Quiet.Look(card, x => x.OfType<Button>().Name("LoginBackToProfiles"), Brushes.Transparent, Quiet.Rest);
        Quiet.Look(card, x => x.OfType<Button>().Name("LoginWebsite"), Brushes.Transparent, Brushes.Transparent);
        // In first-start mode the card is wrapped with a logo, a welcome line and a subtitle;
        // otherwise the card stands alone.
        Control accessArea = card;
        if (firstStart)
        {
            // First-start frame: a welcome line and subtitle above the card.
            var welcome = Ui.Text(L.T("Willkommen bei RALDEZA Play", "Welcome to RALDEZA Play"), 40, Ui.TextPrimary, FontWeight.Bold);
            welcome.LetterSpacing = -0.5;
            welcome.HorizontalAlignment = HorizontalAlignment.Center;
            welcome.TextAlignment = TextAlignment.Center;
            var subtitle = Ui.Text(L.T("Live-TV, Filme und Serien – melde dich mit deinem Zugang an.", "Live TV, movies and series – sign in with your login."), 16, Brush.Parse("#A3A8B6"));
            subtitle.HorizontalAlignment = HorizontalAlignment.Center;
            var logoMark = Ui.Brand(24); logoMark.HorizontalAlignment = HorizontalAlignment.Center;
            card.HorizontalAlignment = HorizontalAlignment.Center; card.Margin = new Thickness(0, 26, 0, 0);
            welcome.Margin = new Thickness(0, 18, 0, 0);
            welcome.Name = "LoginWelcome";
            accessArea = new StackPanel { Spacing = 10 }; ((StackPanel)accessArea).Children.Add(logoMark); ((StackPanel)accessArea).Children.Add(welcome); ((StackPanel)accessArea).Children.Add(subtitle); ((StackPanel)accessArea).Children.Add(card);
        }
        // The chooser gets a larger bottom margin (70) than the form (30), which leaves room for
        // the footer.
        accessArea.Margin = new Thickness(24, 30); who.Margin = new Thickness(24, 30, 24, 70);
        // DownOnly lets each Viewbox shrink its content to fit a small window but never enlarge
        // it. Exactly one of the two views starts visible, and the footer follows the chooser.
        _formHost = new Viewbox { Name = "LoginFormView", Child = accessArea, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, IsVisible = firstStart };
        _whoHost = new Viewbox { Name = "LoginWhoView", Child = who, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, IsVisible = !firstStart };
        _footer = new TextBlock { FontSize = 12.5, Foreground = Brush.Parse("#8D92A1"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 30), IsVisible = !firstStart, Text = L.T("Deine Zugangsdaten findest du im Kundenportal · customer-portal.example", "You can find your credentials in the customer portal · customer-portal.example") };
        root.Children.Add(_whoHost); root.Children.Add(_formHost); root.Children.Add(_footer);

        (scope.wallHost, scope.formHost, scope.whoHost, scope.footer, scope.firstStart, scope.addTile) = (_wallHost, _formHost, _whoHost, _footer, firstStart, _addTile);
        _addTile.Click += scope.OnAddProfile;
        // The back button exists only when saved profiles exist; Back does the same from the form.
        if (backButton is not null) backButton.Click += scope.OnShowProfiles;
        root.KeyDown += scope.OnKeyDown;

        // Tab/Shift+Tab wrap inside the visible login stage so keyboard focus never lands behind it.
        root.AddHandler(KeyDownEvent, (_, ev) =>
        {
            // Registered with the tunnel strategy, so it sees Tab before the focused control does
            // and can replace the default focus move.
            if (ev.Key != Key.Tab) return;
            Control active = _formHost.IsVisible ? _formHost : _whoHost;              // form when onboarding, wall otherwise
            // Tab candidates are the active view's visible, focusable, hit-testable descendants,
            // in visual-tree order.
            var order = active.GetVisualDescendants().OfType<Control>().Where(c => c is { IsVisible: true, Focusable: true, IsHitTestVisible: true }).ToArray();
            if (order.Length == 0) return;
            // When focus is outside the view, the fallback picks the first candidate that overlaps
            // the view's on-screen bounds. If there is none, the index stays -1 and TabOrder
            // starts from an end.
            var at = Array.FindIndex(order, c => c.IsKeyboardFocusWithin);
            var visibleBounds = new Rect(0, 0, root.Bounds.Width, root.Bounds.Height);
            if (at < 0 && InteractionVisuals.TryGetVisibleBounds(active, out var activeBounds))
                at = Array.FindIndex(order, c =>
                    InteractionVisuals.TryGetVisibleBounds(c, out var controlBounds)
                    && activeBounds.Intersects(controlBounds));
            var forward = !ev.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var next = TabOrder.NextTabStop(order, at, forward, visibleBounds);
            // When no candidate is on screen, the event is left unhandled and default Tab handling
            // applies.
            if (next is null) return;
            next.Focus();
            ev.Handled = true;
        }, RoutingStrategies.Tunnel);

        // On first start the failure shows in the form's error line.
        if (failure is not null && firstStart) error.IsVisible = true;
        // Profile tiles rest flat; hover and keyboard focus tint the ring and show the glow.
        Quiet.Look(root, x => x.OfType<Button>().Class("who-tile"), Brushes.Transparent, Brushes.Transparent);
        // Hover turns the profile ring to the accent colour, while keyboard focus turns it white;
        // a further style shows the glow on hover.
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("who-tile").Class(":pointerover").Descendant().OfType<Ellipse>().Class("who-ring")) { Setters = { new Setter(Shape.StrokeProperty, new SolidColorBrush(Accent.Main)) } });
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("who-tile").Class(":focus-visible").Descendant().OfType<Ellipse>().Class("who-ring")) { Setters = { new Setter(Shape.StrokeProperty, Brushes.White) } });
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("who-tile").Class(":pointerover").Descendant().OfType<Border>().Class("who-glow")) { Setters = { new Setter(OpacityProperty, 1d) } });
        // A focused tile draws no second border around its content.
        root.Styles.Add(new Style(x => x.OfType<Button>().Class("who-tile").Class(":focus-visible").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, new Thickness(0)) } });
        Content = root;
        // With motion off, the views appear at once with no fade or slide.
        if (!Motion.Enabled) return;
        // Fade the wall in, then fade and slide the active view into place.
        _wallHost.Opacity = 0;
        // The transitions are set while the opacity is still 0, so the later change to 1 animates
        // instead of jumping.
        _wallHost.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(1200), Easing = new CubicEaseOut() } };
        _view = firstStart ? _formHost : _whoHost;
        _view.Opacity = 0;
        _view.RenderTransform = TransformOperations.Parse("translateY(18px)");
        // The active view fades over 700 ms and slides up 18 px over 900 ms, both after a 200 ms
        // delay, so it follows the slower 1200 ms wall fade.
        _view.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(700), Delay = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseOut() }, new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(900), Delay = TimeSpan.FromMilliseconds(200), Easing = StartupOut } };
        // If the root is already in the tree, the fade starts now; otherwise it waits for
        // attachment so the transitions run on a shown control.
        if (root.IsAttachedToVisualTree())
        {
            open();
        }
        else
        {
            root.AttachedToVisualTree += open;
        }
        void open(object? sender = null, VisualTreeAttachmentEventArgs? e = null)
        {
            _wallHost.Opacity = 1;
            _view.Opacity = 1; _view.RenderTransform = TransformOperations.Identity;
        }
    }
}

/// <summary>
/// Gives a visual's on-screen rectangle in window coordinates, used both to find the current tab
/// position and to skip controls that are off screen.
/// </summary>
internal static class InteractionVisuals
{
    /// <summary>The visual's bounds in its window's coordinates; false while it is not shown.</summary>
    public static bool TryGetVisibleBounds(Visual visual, out Rect bounds)
    {
        bounds = default;
        // Fails when the visual is not effectively visible, has no top level, or cannot be
        // transformed into the top level's space.
        if (!visual.IsEffectivelyVisible || TopLevel.GetTopLevel(visual) is not { } top || visual.TransformToVisual(top) is not { } transform)
            return false;
        // Transforms the visual's own rectangle and takes the axis-aligned box around it, so
        // scaled, translated or rotated visuals still give one plain rectangle.
        bounds = new Rect(visual.Bounds.Size).TransformToAABB(transform);
        // A zero-width or zero-height result counts as not shown.
        return bounds.Width > 0 && bounds.Height > 0;
    }
}

/// <summary>
/// Picks the next focus target in a fixed list, walking circularly in either direction and
/// accepting only controls whose bounds intersect the given rectangle.
/// </summary>
internal static class TabOrder
{
    /// <summary>The next stop from index at (-1: none yet) in the given direction, wrapping around
    /// and skipping controls outside the visible area; null when none qualifies.</summary>
    public static Control? NextTabStop(IReadOnlyList<Control> order, int at, bool forward, Rect visible)
    {
        // With no current stop, the walk starts just outside the list: at -1 going forward, so the
        // first step reaches index 0, and at Count going backward, so the first step reaches the
        // last index.
        var start = at >= 0 ? at : forward ? -1 : order.Count;
        // At most Count steps are taken, so each control is tried once and the loop ends even when
        // none qualifies.
        for (var step = 1; step <= order.Count; step++)
        {
            // The double modulo keeps negative indices in range. With Count 4, going back from 0
            // gives (-1 % 4 + 4) % 4 = 3, and going forward from 3 gives (4 % 4 + 4) % 4 = 0.
            var candidate = order[((start + (forward ? step : -step)) % order.Count + order.Count) % order.Count];
            if (InteractionVisuals.TryGetVisibleBounds(candidate, out var bounds) && bounds.Intersects(visible))
                return candidate;
        }
        // Null is returned when every candidate is off screen or hidden.
        return null;
    }
}
