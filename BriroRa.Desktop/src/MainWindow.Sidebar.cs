/*
 * Builds the window's navigation sidebar as a single Border, together with helpers for the narrow
 * check, the account avatar and key-frame animations. Sidebar() creates the parts in order: brand
 * header, tool buttons, route list with a downloads entry, and a footer with settings, profile and
 * collapse toggle. It lays them out in a three-row grid over two decorative layers and adds the
 * styles. Each part that later changes is stored in one SidebarState object, whose handlers are
 * published through _dockSearch and _applySidebar. The sidebar's Apply runs once before the
 * finished bar is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using BriroRa.Core;
using TextBox = Avalonia.Controls.TextBox;
using Color = Avalonia.Media.Color;
using Point = Avalonia.Point;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    // ---------------------------------------------------------------- Sidebar

    /// <summary>Builds the glass sidebar: the brand button, the tools, the route list with downloads,
    /// and the footer with settings, the account card and the collapse toggle.</summary>
    private Border Sidebar()
    {
        // German route keys get a pair of texts for L.T; any other key, such as "Live TV", is
        // returned unchanged as its own label.
        string Label(string route) => route switch
        {
            "Start" => L.T("Start", "Home"),
            "Filme" => L.T("Filme", "Movies"),
            "Serien" => L.T("Serien", "Series"),
            "Meine Listen" => L.T("Meine Listen", "My lists"),
            "Verlauf" => L.T("Verlauf", "History"),
            _ => route,
        };

        // The bar starts at SidebarWide. ClipToBounds keeps children wider than the current width
        // from drawing past the edge. The right border is a vertical gradient that fades from the
        // accent at 45% opacity to faint white.
        var bar = new Border
        {
            Name = "Sidebar",
            Background = SidebarFill,
            BorderThickness = new Thickness(0, 0, 1, 0),
            ClipToBounds = true,
            Width = SidebarWide,
            BorderBrush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Accent.With(Accent.Main, 0.45), 0),
                    new GradientStop(Color.Parse("#14FFFFFF"), 0.4),
                    new GradientStop(Color.Parse("#0FFFFFFF"), 1),
                },
            },
        };
        // The sidebar's own state and handlers; the narrow layout reads the parts set below.
        var side = new SidebarState { owner = this, bar = bar, labels = [], tips = [] };

        // Two brand images: the 22 px one shows by default, the 26 px one is wrapped in the hidden
        // mark below.
        var logo = Ui.Brand(22);
        var markImage = Ui.Brand(26);
        markImage.HorizontalAlignment = HorizontalAlignment.Left;
        // The mark has a fixed width and clips its left-aligned image, so only the image's left
        // part is visible when the mark is shown.
        var mark = new Border
        {
            Width = 36.77440000000001,
            Height = 39,
            ClipToBounds = true,
            Child = markImage,
            IsVisible = false,
        };
        // Logo and mark share one Panel cell and overlap; the references stored in side let the
        // state object switch which one is visible.
        var brand = new Button
        {
            Content = new Avalonia.Controls.Panel { Children = { logo, mark } },
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        brand.Classes.Add("brand");
        AutomationProperties.SetName(brand, L.T("RALDEZA Play – Zur Startseite", "RALDEZA Play – Go to home"));
        ToolTip.SetTip(brand, L.T("Zur Startseite", "Go to home"));
        brand.Click += side.OnBrandClick;
        (side.logo, side.mark, side.brand) = ((Image)logo, mark, brand);
        // The header has a fixed 76 px height with a hairline underneath and a 12 px gap before
        // the tools.
        var head = new Border
        {
            Height = 76,
            Child = brand,
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Ui.Hairline,
            Margin = new Thickness(0, 0, 0, 12),
        };

        // The navigation dock reaches the sidebar's search handler through this delegate, not
        // through the sidebar object.
        _dockSearch = side.OnDockSearch;
        var tools = Ui.Stack(2,
            side.EntryButton("SidebarSearch", "search", L.T("Suchen", "Search"), side.OpenSearch, "Suche", null),
            side.EntryButton("RefreshChannels", "refresh", L.T("Aktualisieren", "Refresh"), side.RefreshCatalog, null, null));
        side.tools = tools;
        var caption = new TextBlock
        {
            Text = L.T("MENÜ", "MENU"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 1.6,
            Foreground = Ui.TextTertiary,
            Margin = new Thickness(18, 14, 0, 6),
        };
        // The rule starts hidden and is kept in side next to the caption, so the state object can
        // choose between the text caption and the plain line.
        var captionRule = new Border
        {
            Height = 1,
            Background = Ui.Hairline,
            Margin = new Thickness(14, 16, 14, 10),
            IsVisible = false,
        };
        (side.caption, side.captionRule) = (caption, captionRule);

        // Button names replace spaces with hyphens, e.g. "Meine Listen" becomes
        // "Side-Meine-Listen".
        var nav = new StackPanel { Name = "MainNavigation", Spacing = 2 };
        (string route, string icon)[] routes =
        {
            ("Start", "home"), ("Live TV", "tv"), ("Filme", "film"),
            ("Serien", "series"), ("Meine Listen", "list"), ("Verlauf", "clock"),
        };
        // Each route gets its own RouteAction, so every Open delegate is bound to its own route
        // and sidebar.
        foreach (var (route, icon) in routes)
            nav.Children.Add(side.EntryButton("Side-" + route.Replace(' ', '-'), icon, Label(route), new RouteAction { route = route, sidebar = side }.Open, route, null));

        // The transfer badge starts hidden; it is passed as the downloads entry's last argument
        // and filled in by UpdateDownloadBadge.
        var transfer = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        transfer.Classes.Add("side-badge");
        var downloads = side.EntryButton("SidebarDownloads", "download", L.T("Downloads", "Downloads"), side.OpenDownloads, "Downloads", transfer);
        // The dot is added to the first child Panel of the entry's content Grid, so this depends
        // on EntryButton building that layout; the casts throw if it changes. The negative margins
        // push the dot 2 px up and 3 px right, past the panel's corner.
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -3, 0),
            IsVisible = false,
        };
        ((Avalonia.Controls.Panel)((Grid)downloads.Content!).Children[0]).Children.Add(dot);
        (side.transfer, side.dot) = (transfer, dot);
        // TrackDownloads is given the downloads button and the badge update callback.
        TrackDownloads(downloads, side.UpdateDownloadBadge);
        nav.Children.Add(downloads);

        // Horizontal scrolling is disabled so the content's width follows the bar; the vertical
        // bar is hidden, but the list can still scroll.
        var scroll = new ScrollViewer
        {
            Content = Ui.Stack(0, tools, caption, captionRule, nav),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        };

        var settings = side.EntryButton("SidebarSettings", "settings", L.T("Einstellungen", "Settings"), side.ToggleSettings, "Einstellungen", null);
        // LinePill(false) builds the profile control. The checks below read fields such as
        // _linePill and _lineMenu, so they must follow this call.
        var profile = LinePill(false);
        // The card is restyled only when the pill sits inside a Border. It becomes borderless,
        // stretches to full width and is 48 px tall with 12 px corners.
        if (_linePill is { } pill && pill.Parent is Border pillCard)
        {
            pillCard.Margin = new Thickness(0);
            pillCard.CornerRadius = new CornerRadius(12);
            pillCard.BorderThickness = new Thickness(0);
            pillCard.HorizontalAlignment = HorizontalAlignment.Stretch;
            pill.HorizontalAlignment = HorizontalAlignment.Stretch;
            pill.HorizontalContentAlignment = HorizontalAlignment.Left;
            pill.CornerRadius = new CornerRadius(12);
            pill.Height = pill.MinHeight = 48;
            StyleSidebarProfile(pill);
        }
        if (_linePillChevron is not null)
            _linePillChevron.IsVisible = false;
        if (_lineMenu is not null)
        {
            // The account menu opens along the sidebar's right edge, 6 px to the left and 58 px
            // down.
            _lineMenu.Placement = PlacementMode.RightEdgeAlignedBottom;
            _lineMenu.HorizontalOffset = -6;
            _lineMenu.VerticalOffset = 58;
        }
        // The toggle's label is the second child of its content Grid and relies on the same
        // EntryButton layout as the downloads dot.
        var toggle = side.EntryButton("SidebarToggle", "sidebar", L.T("Seitenleiste einklappen", "Collapse sidebar"), side.ToggleCollapsed, null, null);
        (side.toggle, side.toggleLabel) = (toggle, (TextBlock)((Grid)toggle.Content!).Children[1]);

        var footerStack = Ui.Stack(2, settings, profile, toggle);
        footerStack.Margin = new Thickness(0, 10, 0, 12);
        var footer = new Border
        {
            Child = footerStack,
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = Ui.Hairline,
        };

        // Header and footer take their natural height and the scrolling list fills the rest. The
        // header needs no SetRow because row 0 is the default.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        layout.Children.Add(head);
        layout.Children.Add(scroll);
        layout.Children.Add(footer);
        Grid.SetRow(scroll, 1);
        Grid.SetRow(footer, 2);
        layout.Margin = new Thickness(12, 0);

        // Glow and sheen are drawn under the layout and skip hit testing, so pointer input passes
        // through them.
        var glow = new Border
        {
            IsHitTestVisible = false,
            Background = Accent.Radial(Accent.Main, 0.42, 0, 0, 1.3, 0.42),
        };
        var sheen = new Border
        {
            IsHitTestVisible = false,
            Background = Ui.Gradient(true, ("#0AFFFFFF", 0d), ("#00FFFFFF", 1d)),
        };
        bar.Child = new Avalonia.Controls.Panel { Children = { glow, sheen, layout } };

        // Plain items stay transparent. Active items get the accent fill with a 0.5/18 glow, which
        // grows to 0.7/22 on hover and eases to a 0.85 fill with a 0.35/12 glow when pressed.
        Quiet.Look(bar, s => s.OfType<Button>().Class("side-item"), Brushes.Transparent, Quiet.Rest);
        Func<Selector?, Selector> active = s => s.OfType<Button>().Class("side-item").Class("active");
        Accent.Skin(bar, active, null, Accent.Fill(), null, Accent.LitGlow(0.5, 18));
        Accent.Skin(bar, active, ":pointerover", Accent.Fill(), null, Accent.LitGlow(0.7, 22));
        Accent.Skin(bar, active, ":pressed", Accent.Fill(0.85), null, Accent.LitGlow(0.35, 12));
        Quiet.Look(bar, s => s.OfType<Button>().Class("profile-pill"), Brushes.Transparent, Quiet.Rest);
        // Text follows the same states: secondary at rest, primary on hover, and white semibold
        // when active.
        side.StyleItemText(s => s.OfType<Button>().Class("side-item"), Ui.TextSecondary, FontWeight.Medium);
        side.StyleItemText(s => s.OfType<Button>().Class("side-item").Class(":pointerover"), Ui.TextPrimary, FontWeight.Medium);
        side.StyleItemText(s => s.OfType<Button>().Class("side-item").Class("active"), Brushes.White, FontWeight.SemiBold);
        // Keyboard focus draws a 2 px white border on the template's presenter, separate from the
        // active fill.
        bar.Styles.Add(new Style(s => s.OfType<Button>().Class("side-item").Class(":focus-visible").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.White),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(2)),
            },
        });

        // side.Apply is published for callers elsewhere in the window and also runs once here, so
        // the first layout already matches the current state.
        _applySidebar = side.Apply;
        bar.AttachedToVisualTree += side.OnAttached;
        bar.DetachedFromVisualTree += side.OnDetached;
        side.Apply();
        return bar;
    }

    // =================================================================== Shell

    /// Whether the sidebar currently shows at its narrow width — the navigation dock's search
    /// field decides its preferred placement (sidebar vs. head) from this answer.
    private bool IsSidebarNarrow()
    {
        // When not collapsed, the bar counts as narrow only if its width is known and below the
        // threshold. A width of 0 before the first layout counts as wide. A collapsed bar is
        // always narrow.
        if (!NavigationPreferences.SidebarCollapsed) return Bounds.Width > 0 && Bounds.Width < SidebarAutoNarrowBelow;
        return true;
    }

    /// <summary>Re-skins the account-line pill as an avatar card: a 38 px ring around a 30 px accent-filled disc
    /// that shows the initials, inserted before the name with a 12 px gap.</summary>
    private void StyleSidebarProfile(Button profile)
    {
        // Returns unchanged unless the pill's content is a StackPanel and the mark, name and
        // expiry dot all exist.
        if (profile.Content is not StackPanel inner || _linePillMark is null || _linePillName is null || _accountExpiryDot is null)
            return;
        // The persistent mark gives way to the avatar below.
        _linePillMark.IsVisible = false;
        // The 38 px ring leaves a 4 px gap around the 30 px disc centred inside it.
        var ring = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 38, Height = 38,
            StrokeThickness = 2,
        };
        var initials = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            LetterSpacing = 0.4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var avatar = new Border
        {
            Width = 30, Height = 30,
            CornerRadius = new CornerRadius(15),
            Background = Accent.Fill(),
            BoxShadow = Accent.Glow(strength: .45, blur: 12, spread: 2),
            Child = initials,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // LinePillAvatar owns the initials text and the ring; RefreshInitials recomputes them and
        // runs once now to fill them in before the first display.
        var avatarInitials = new LinePillAvatar { initials = initials, owner = this, ring = ring };
        void RefreshInitials() => avatarInitials.Refresh();
        RefreshInitials();
        // When the name text or the expiry dot's visibility changes, the avatar is refreshed so it
        // matches the account line.
        _linePillName.PropertyChanged += OnLinePillNamePropertyChanged;
        _accountExpiryDot.PropertyChanged += OnDotPropertyChanged;
        // Inserting at index 0 puts the avatar before the name; the spacing then becomes the 12 px
        // gap between them.
        inner.Children.Insert(0, new Avalonia.Controls.Panel
        {
            Name = "SidebarAvatar",
            Width = 38, Height = 38,
            Children = { ring, avatar },
        });
        inner.Spacing = 12;

        void OnLinePillNamePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TextBlock.TextProperty)
                RefreshInitials();
        }

        void OnDotPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Visual.IsVisibleProperty)
                RefreshInitials();
        }
    }
    /// <summary>
    /// The geometry is parsed on first use and cached in _sparkleShape. The path is a four-pointed
    /// star with curved sides in a 24 × 24 box.
    /// </summary>
    private static Geometry SparkleShape => _sparkleShape ??= Geometry.Parse(
        "M12 0 C12.7 7.6 16.4 11.3 24 12 C16.4 12.7 12.7 16.4 12 24 C11.3 16.4 7.6 12.7 0 12 C7.6 11.3 11.3 7.6 12 0 Z");

    /// <summary>Builds a key-frame animation from a list of cues and their property setters.</summary>
    private static Avalonia.Animation.Animation Frames(
        TimeSpan duration, IterationCount iterations, PlaybackDirection direction, Easing easing,
        params (double cue, (AvaloniaProperty property, object? value)[] setters)[] frames)
    {
        // Duration, iteration count, direction and easing apply to the whole animation, not to
        // each frame.
        var animation = new Avalonia.Animation.Animation { Duration = duration, IterationCount = iterations, PlaybackDirection = direction, Easing = easing };
        foreach (var frame in frames)
        {
            // Each cue is a fraction of the duration, so 0.5 with a 2 s duration fires at 1 s;
            // frames and setters keep the order they were passed in.
            var keyFrame = new KeyFrame { Cue = new Cue(frame.cue) };
            foreach (var (property, value) in frame.setters)
                keyFrame.Setters.Add(new Setter(property, value));
            animation.Children.Add(keyFrame);
        }
        return animation;
    }
}
