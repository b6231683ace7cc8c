/*
 * Builds two pieces of the main window: a wide card that advertises a title's new episodes, and
 * the header with its brand button, centered navigation dock and right-hand tools. In the dock, a
 * capsule slides behind whichever navigation button carries the active class. A search layer
 * cross-fades in over the navigation when search opens. DockHeader fills the _navigation,
 * _headerSearch, _dockIndicator and _dockSearch fields so other code can reach the dock, while its
 * local functions share the searching and placed flags. Route changes go through Go, which hands
 * NavigateAsync to Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using BriroRa.Core;
using LibVLCSharp.Shared;
using SkiaSharp;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    // card for new episodes: preview with a NEW tag, a play glyph on hover, a click plays the first new episode
    private Control NewEpisodesCard(TitleDetails details, IReadOnlyList<Episode> episodes)
    {
        // The title that is both shown and played comes from details, not from the episodes.
        var item = details.Item;
        // episodes must hold at least one entry, otherwise indexing throws; its first element
        // supplies the image, the label and the click target.
        var first = episodes[0];
        // ClipToBounds keeps the UniformToFill preview from spilling past the card's size.
        var card = new Grid { Width = WideCardWidth, Height = WideCardHeight, ClipToBounds = true, Background = Ui.Surface };
        // The title is added first, so it sits beneath the preview as a fallback label; later Grid
        // children draw over earlier ones.
        var title = Ui.Text(item.DisplayName, 16, Ui.TextSecondary, FontWeight.SemiBold);
        title.Margin = new Thickness(16);
        card.Children.Add(title);
        // The episode's own image is used only when it is non-null and non-empty; otherwise the
        // title's preview artwork stands in.
        card.Children.Add(MediaPreview(item, first.Image is { Length: > 0 } ? first.Image : PreviewArtwork(item, details), 600, Stretch.UniformToFill));
        var tag = CardStyle.Tag(L.T("NEU", "NEW"), 11);
        tag.HorizontalAlignment = HorizontalAlignment.Left;
        tag.VerticalAlignment = VerticalAlignment.Top;
        tag.Margin = new Thickness(10);
        card.Children.Add(tag);
        // The glyph starts transparent and ignores hit testing, so it never takes the click meant
        // for the surrounding button.
        var glyph = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = new SolidColorBrush(CardStyle.ColorOf(Ui.Canvas), 0.6),
            Opacity = 0,
            IsHitTestVisible = false,
            Child = Ui.Icon("play", Ui.TextPrimary, 18),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Without motion there is no transition and the glyph simply jumps between hidden and
        // shown.
        if (Motion.Enabled) glyph.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(160) } };
        card.Children.Add(glyph);

        var caption = Ui.Text(item.DisplayName, 15, Ui.TextPrimary, FontWeight.SemiBold);
        caption.MaxWidth = WideCardWidth;
        // With one episode this reads "New episode · " plus its label; with three it reads "3 new
        // episodes · from " plus the first episode's label.
        var line = episodes.Count == 1
            ? L.T("Neue Folge · ", "New episode · ") + SeasonEpisodeLabel(first)
            : L.T($"{episodes.Count} neue Folgen · ab ", $"{episodes.Count} new episodes · from ") + SeasonEpisodeLabel(first);
        var subline = Ui.Text(line, 13, Ui.TextSecondary);
        var button = new Button
        {
            Content = Ui.Stack(10, Ui.Poster(card, CardStyle.WideRadius), Ui.Stack(3, caption, subline)),
            VerticalAlignment = VerticalAlignment.Top
        };
        button.Classes.Add("card");
        // Screen readers hear the title together with the same episode line shown under the card.
        AutomationProperties.SetName(button, item.DisplayName + " – " + line);
        button.PointerEntered += (_, _) => glyph.Opacity = 1;
        button.PointerExited += (_, _) => glyph.Opacity = 0;
        // A click always plays the first episode, however many are new.
        button.Click += (_, _) => Run(() => PlayAsync(item, details, first));
        AttachMediaMenu(button, item);
        return button;
    }

    private Grid DockHeader()
    {
        // The equal star columns on both sides keep the Auto dock column centered, whatever the
        // widths of the brand and the tools.
        var header = new Grid
        {
            Name = "AppHeader",
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(32, 13)
        };

        // brand mark, leads back to the start page
        var brand = new Button
        {
            Content = Ui.Brand(24),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        brand.Classes.Add("brand");
        AutomationProperties.SetName(brand, L.T("RALDEZA Play – Zur Startseite", "RALDEZA Play – Go to home"));
        ToolTip.SetTip(brand, L.T("Zur Startseite", "Go to home"));
        brand.Click += (_, _) => Go("Start");
        header.Children.Add(brand);

        // main navigation: an island of pill buttons, the active one gliding through as a capsule
        var items = new StackPanel { Name = "MainNavigation", Orientation = Orientation.Horizontal, Spacing = 2 };
        // The German route names serve as navigation keys; "Live TV" has no switch arm, so its key
        // doubles as its label.
        foreach (var route in new[] { "Start", "Live TV", "Filme", "Serien", "Meine Listen", "Verlauf" })
        {
            var label = new TextBlock { Text = route switch { "Start" => L.T("Start", "Home"), "Filme" => L.T("Filme", "Movies"), "Serien" => L.T("Serien", "Series"), "Meine Listen" => L.T("Meine Listen", "My lists"), "Verlauf" => L.T("Verlauf", "History"), _ => route }, FontSize = 14, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };
            // The transition lets the label colour fade when the dock-item styles below change it
            // on hover or activation.
            if (Motion.Enabled) label.Transitions = new Transitions { new BrushTransition { Property = TextBlock.ForegroundProperty, Duration = TimeSpan.FromMilliseconds(260) } };
            var button = new Button { Content = label, Height = 38, MinHeight = 38, Padding = new Thickness(18, 0), CornerRadius = new CornerRadius(19), VerticalContentAlignment = VerticalAlignment.Center };
            button.Classes.Add("dock-item");
            AutomationProperties.SetName(button, label.Text);
            button.Click += (_, _) => Go(route);
            // Each route's button is recorded under its key, so code elsewhere can reach the
            // button for a route.
            _navigation[route] = button;
            items.Children.Add(button);
        }
        // Left alignment makes the capsule's translateX offset equal to the active button's X
        // within the panel.
        var indicator = new Border
        {
            Name = "DockIndicator",
            Height = 38,
            CornerRadius = new CornerRadius(19),
            Background = Ui.Action,
            Opacity = 0,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 4 14 0 #40000000")
        };
        // The indicator is added before the buttons, so it draws behind them.
        var navLayer = new Grid();
        navLayer.Children.Add(indicator);
        navLayer.Children.Add(items);

        // search field in its own layer over the navigation: icon left, Esc hint right
        _headerSearch = new TextBox { Name = "HeaderSearch", Watermark = L.T("Filme, Serien, Sender …", "Movies, series, channels …"), FontSize = 14, IsTabStop = false };
        _headerSearch.Classes.Add("search-input");
        AutomationProperties.SetName(_headerSearch, L.T("Titel suchen", "Search titles"));
        var searchIcon = Ui.Icon("search", Ui.TextSecondary);
        searchIcon.Margin = new Thickness(14, 0, 4, 0);
        var escHint = Ui.Keycap("Esc");
        escHint.Margin = new Thickness(6, 0, 12, 0);
        Grid.SetColumn(_headerSearch, 1);
        Grid.SetColumn(escHint, 2);
        // The layer starts invisible and click-through; showSearch flips both when search opens.
        var searchLayer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Height = 38,
            Opacity = 0,
            IsHitTestVisible = false
        };
        searchLayer.Children.Add(searchIcon);
        searchLayer.Children.Add(_headerSearch);
        searchLayer.Children.Add(escHint);
        // A zero minimum height lets the text box fit the 38-pixel layer.
        _headerSearch.MinHeight = 0;
        _headerSearch.VerticalAlignment = VerticalAlignment.Center;
        _headerSearch.VerticalContentAlignment = VerticalAlignment.Center;

        // Both layers share one cell and overlap, so search replaces the navigation in place
        // without changing the dock's width.
        var body = new Grid { ClipToBounds = false };
        body.Children.Add(navLayer);
        body.Children.Add(searchLayer);
        // Shared by ToggleDockSearch, OpenDockSearch and CloseDockSearch to tell whether search is
        // open.
        var searching = false;
        // The capsule glides only once placed; the search helpers below use the layer switch and button.
        var placed = false;
        // Declared before assignment so the lambdas and local functions can capture them; both are
        // set before any handler can fire.
        Action<bool> showSearch = null!;
        Button searchButton = null!;

        searchButton = HeaderIconButton("DockSearch", "search", L.T("Suchen · Strg+F", "Search · Ctrl+F"), () => ToggleDockSearch());
        var refreshButton = HeaderIconButton("RefreshChannels", "refresh", L.T("Senderliste aktualisieren", "Refresh channel list"), () => Run(RefreshCatalogAsync));
        var downloadsButton = HeaderDownloadsButton();
        // The downloads control is restyled only when it is a Button, giving it the same 38-pixel
        // round dock-icon look as the other tools.
        if (downloadsButton is Button downloadsHost)
        {
            // active downloads sit where the other header tools sit: a quiet icon on the glass dock
            downloadsHost.Classes.Remove("icon");
            downloadsHost.Classes.Add("dock-icon");
            downloadsHost.Width = downloadsHost.MinWidth = downloadsHost.Height = downloadsHost.MinHeight = 38;
            downloadsHost.Padding = new Thickness(6);
            downloadsHost.CornerRadius = new CornerRadius(19);
            downloadsHost.HorizontalContentAlignment = HorizontalAlignment.Center;
            downloadsHost.VerticalContentAlignment = VerticalAlignment.Center;
        }

        // the dock: one glass island, lit from within and seamed on top so it reads as its own surface
        var separator = new Border { Width = 1, Height = 20, Background = LineHairline, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
        var islandRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        islandRow.Children.Add(body);
        islandRow.Children.Add(separator);
        islandRow.Children.Add(searchButton);
        islandRow.Children.Add(downloadsButton);
        islandRow.Children.Add(refreshButton);
        var dock = new Border
        {
            Name = "Dock",
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(24),
            Background = DockFill,
            BorderThickness = new Thickness(1),
            BorderBrush = LineHairline,
            BoxShadow = BoxShadows.Parse("0 10 32 0 #4D000000, inset 0 1 0 0 #14FFFFFF"),
            Child = islandRow,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dock, 1);
        header.Children.Add(dock);

        // header tools on the right
        var linePill = LinePill(true);
        var headerTools = Ui.Row(8, linePill);
        headerTools.Name = "HeaderTools";
        headerTools.HorizontalAlignment = HorizontalAlignment.Right;
        headerTools.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(headerTools, 2);
        header.Children.Add(headerTools);
        // Any header resize re-places the capsule instantly, with no animation, so it stays
        // aligned with its button.
        header.SizeChanged += (_, _) => PlaceDockIndicator(false);

        Quiet.Look(dock, s => s.OfType<Button>().Class("dock-item"), Brushes.Transparent, Quiet.Rest);
        Quiet.Look(dock, s => s.OfType<Button>().Class("dock-icon"), Brushes.Transparent, Quiet.Rest);
        // An active route button keeps both brushes transparent so the capsule behind it shows
        // through.
        Quiet.Look(dock, s => s.OfType<Button>().Class("dock-item").Class("active"), Brushes.Transparent, Brushes.Transparent);
        // An active tool, such as the search button while search is open, keeps the hover fill.
        Quiet.Look(dock, s => s.OfType<Button>().Class("dock-icon").Class("active"), Quiet.Hover, Quiet.Hover);
        // These label styles are added in order; the active style comes last, so an active label
        // keeps OnAction even under the pointer.
        StyleDockLabels(s => s.OfType<Button>().Class("dock-item"), Ui.TextSecondary, FontWeight.Medium);
        StyleDockLabels(s => s.OfType<Button>().Class("dock-item").Class(":pointerover"), Ui.TextPrimary, FontWeight.Medium);
        StyleDockLabels(s => s.OfType<Button>().Class("dock-item").Class("active"), Ui.OnAction, FontWeight.SemiBold);

        // glide the capsule from one button to the next when switching
        if (Motion.Enabled) indicator.Transitions = new Transitions
        {
            new DoubleTransition { Property = Layoutable.WidthProperty, Duration = TimeSpan.FromMilliseconds(440), Easing = DockGlide },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(440), Easing = DockGlide },
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) }
        };

        // The default argument is false, so layout changes move the capsule without a glide.
        items.SizeChanged += (_, _) => PlaceDockIndicator();   // also repositions the capsule when the navigation panel's own layout finishes
        // Kept so the capsule can be re-placed with animation after the active route changes.
        _dockIndicator = () => PlaceDockIndicator(true);
        navLayer.Transitions = Motion.Enabled
            ? new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(240), Easing = new CubicEaseOut() }, new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(320), Easing = DockGlide } }
            : null;
        // The search layer gets its own collection holding the same transition objects, or none
        // when motion is off.
        searchLayer.Transitions = navLayer.Transitions is { } navT ? [.. navT] : null;
        // Starting slightly enlarged, the search layer shrinks to normal size as it appears while
        // the navigation shrinks to 0.96, so the two cross-fade.
        searchLayer.RenderTransform = TransformOperations.Parse("scale(1.04)");
        showSearch = open => { navLayer.Opacity = open ? 0 : 1; navLayer.RenderTransform = TransformOperations.Parse(open ? "scale(0.96)" : "scale(1)"); searchLayer.Opacity = open ? 1 : 0; searchLayer.RenderTransform = TransformOperations.Parse(open ? "scale(1)" : "scale(1.04)"); searchLayer.IsHitTestVisible = open; };
        // The shell opens the dock's search (Ctrl+F, "/") the same way as its button does.
        _dockSearch = open => { if (open) OpenDockSearch(); else CloseDockSearch(false); };
        // Tunnel routing sees Escape before the TextBox does; marking it handled stops it
        // travelling further, and the field is cleared and closed.
        _headerSearch.AddHandler<KeyEventArgs>(InputElement.KeyDownEvent, (_, key) => { if (key.Key == Key.Escape) { CloseDockSearch(true); key.Handled = true; } }, RoutingStrategies.Tunnel);
        // Focus leaving a blank field closes search; a field with text stays open.
        _headerSearch.LostFocus += (_, _) => { if (string.IsNullOrWhiteSpace(_headerSearch.Text)) CloseDockSearch(false); };
        // Enter starts a search on the current text, with null treated as an empty query.
        _headerSearch.KeyDown += (_, key) => { if (key.Key == Key.Enter) { key.Handled = true; Run(() => SearchAsync(_headerSearch.Text ?? "")); } };
        return header;

        // A round tool on the dock, sized like the downloads button beside it.
        Button HeaderIconButton(string name, string icon, string label, Action action)
        {
            var button = Ui.IconButton(icon, label, action);
            button.Name = name;
            button.Classes.Remove("icon");
            button.Classes.Add("dock-icon");
            button.Width = button.MinWidth = button.Height = button.MinHeight = 38;
            button.CornerRadius = new CornerRadius(19);
            return button;
        }

        // Puts the capsule behind the active route's button; only a capsule already placed glides.
        void PlaceDockIndicator(bool animate = false)
        {
            var active = items.Children.OfType<Button>().FirstOrDefault(b => b.Classes.Contains("active"));
            if (active is null || active.Bounds.Width <= 0) { indicator.Opacity = 0; return; }
            var transitions = indicator.Transitions;
            if (!animate || !placed) indicator.Transitions = null;
            indicator.Width = active.Bounds.Width;
            indicator.RenderTransform = TransformOperations.Parse(FormattableString.Invariant($"translateX({active.Bounds.X}px)"));
            indicator.Opacity = 1;
            indicator.Transitions = transitions;
            placed = true;
        }

        // Adds a style to the dock that reaches TextBlocks inside the matching buttons and sets
        // their colour and weight.
        void StyleDockLabels(Func<Selector?, Selector> selector, IBrush color, FontWeight weight) =>
            dock.Styles.Add(new Style(s => selector(s).Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, color), new Setter(TextBlock.FontWeightProperty, weight) }
            });

        void ToggleDockSearch()
        {
            if (searching) CloseDockSearch(true);
            else OpenDockSearch();
        }

        // Selecting all means a new query replaces the previous one as soon as typing starts.
        void OpenDockSearch()
        {
            searching = true;
            showSearch(true);
            searchButton.Classes.Set("active", true);
            _headerSearch!.Focus();
            _headerSearch.SelectAll();
        }

        // Esc also empties the field; leaving an empty field just closes it.
        void CloseDockSearch(bool clear)
        {
            // Returning when search is already closed makes repeated Escape or focus-loss calls do
            // nothing.
            if (!searching) return;
            searching = false;
            if (clear) _headerSearch!.Text = "";
            showSearch(false);
            searchButton.Classes.Set("active", false);
        }
    }

    /// <summary>
    /// Navigation is started through Run rather than awaited by the caller.
    /// </summary>
    private void Go(string route) => Run(() => NavigateAsync(route));

    /// <summary>
    /// Created on first access and cached; its settings live in downloads.json under the profile
    /// directory.
    /// </summary>
    private DownloadPreferences DownloadSettings => _downloadPreferences
        ??= new DownloadPreferences(Path.Combine(_profileDirectory, "downloads.json"));

    private event System.Action? DownloadsChanged;

    /// <summary>
    /// _downloads must be set before this is read; the property does not create it.
    /// </summary>
    internal DownloadManager Downloads => _downloads!;
}
