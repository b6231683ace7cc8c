/*
 * Builds the main window's catalog search page and manages the settings overlay window.
 * SearchAsync loads every media kind through a CatalogScope and fills a SearchView with the
 * visible items, the category labels and an index built off the UI thread. It then builds the
 * page's controls and wires their events to that view, renders it and only then swaps the page
 * into _body. OpenCategoryAsync seeds browse state for one category and navigates to the matching
 * section. The settings overlay is a borderless transparent window kept over the content column by
 * subscriptions to the main window and the column, which ForgetSettingsOverlay removes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BriroRa.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// With restore false, the search starts from fresh browse state and resets the remembered
    /// kind, language and sort. With restore true, it reuses _searchBrowseState and those values
    /// and leaves keyboard focus alone.
    /// </summary>
    private async Task SearchAsync(string term, bool restore = false)
    {
        EnsureBrowseProfile();
        if (!restore)
        {
            _searchBrowseState = new CatalogBrowseState();
            _lastSearchKind = 0;
            _lastSearchLanguage = "";
            _lastSearchSort = 0;
        }
        var state = _searchBrowseState;
        // The token is checked after each await, so a run whose token was cancelled stops before
        // building or showing its page.
        var ct = NextPage();
        _route = "Suche";
        UpdateNavigation();
        Loading(L.T("Katalog durchsuchen …", "Searching the catalog …"), SkeletonLayout.Posters);
        try
        {
            var scope = new CatalogScope { owner = this, ct = ct, state = state, term = term, restore = restore };
            // LoadKind yields a sequence of tasks for each MediaKind value, and all of them run
            // together before the catalog is read below.
            await Task.WhenAll(Enum.GetValues<MediaKind>().SelectMany(scope.LoadKind));
            ct.ThrowIfCancellationRequested();
            var view = new SearchView { scope = scope, profile = _profile! };
            // Every loaded item that passes IsVisibleContent is flattened into one array, whatever
            // category it belongs to.
            view.searchable = _catalog.Values.SelectMany(items => items).Where(IsVisibleContent).ToArray();
            // DistinctBy keeps the first category per Id within each kind. Without it, the
            // ToDictionary on the next line would throw on a repeated (kind, id) key.
            view.labels = _categories.SelectMany(pair => pair.Value
                .DistinctBy(c => c.Id)
                .Select(c => (pair.Key, c, TextTools.FullSearchKey(c.Name)))).ToArray();
            view.categoryNames = view.labels.ToDictionary(l => (l.Item1, l.Item2.Id), l => l.Item2.Name);
            // The index is built on the thread pool. Passing ct to Task.Run only prevents a start
            // that has not yet happened, so the token is checked again after the await.
            view.index = await Task.Run(view.BuildIndex, ct);
            ct.ThrowIfCancellationRequested();
            // Counts index entries per (kind, category) pair. A category with no indexed item gets
            // no key at all, not a zero.
            view.labelCounts = view.index.GroupBy(i => (i.Item.Kind, i.Item.CategoryId))
                .ToDictionary(g => g.Key, g => g.Count());

            var search = view.search = new TextBox
            {
                Name = "GlobalSearch",
                Watermark = L.T("Titel, Label, Kategorie oder Sender suchen …", "Search titles, labels, categories or channels …"),
                Text = term.Trim(),
                FontSize = 17,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // NaN is passed as the width so the field can stretch to its grid column.
            var searchField = (Border)Ui.SearchField(search, double.NaN);
            searchField.MinHeight = 56;
            searchField.CornerRadius = new CornerRadius(14);
            searchField.HorizontalAlignment = HorizontalAlignment.Stretch;
            searchField.Classes.Add("search-hero");
            searchField.Background = Ui.Surface;
            var sort = view.sort = new ComboBox
            {
                Name = "GlobalSearchSort",
                Width = 190,
                VerticalAlignment = VerticalAlignment.Center,
                SelectedIndex = _lastSearchSort,
                ItemsSource = new[] { L.T("Beste Treffer", "Best match"), L.T("Neu hinzugefügt", "Recently added"), L.T("Titel A–Z", "Title A–Z"), L.T("Erscheinungsjahr", "Release year"), L.T("Bewertung", "Rating") }
            };
            AutomationProperties.SetName(sort, L.T("Sortieren nach", "Sort by"));

            // The first star column is capped at 860. Once it reaches that cap, the leftover width
            // flows into the tiny 0.001* column, so the sort box stays beside the field instead of
            // drifting to the right edge.
            var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,0.001*"), ColumnSpacing = 14 };
            searchRow.ColumnDefinitions[0].MaxWidth = 860;
            searchRow.Children.Add(searchField);
            Grid.SetColumn(sort, 1);
            searchRow.Children.Add(sort);

            // The toggles follow the kind values (Live, Movie, Series) after "All".
            view.kindLabels = new[] { L.T("Alle", "All"), "Live TV", L.T("Filme", "Movies"), L.T("Serien", "Series") };
            var kinds = view.kinds = new[] { "SearchKindAll", "SearchKindLive", "SearchKindMovies", "SearchKindSeries" }
                .Select(view.KindButton)
                .ToArray();
            var languageChips = view.languageChips = new StackPanel { Name = "SearchLanguages", Orientation = Orientation.Horizontal, Spacing = 8 };
            var divider = view.divider = new Border
            {
                Width = 1,
                Height = 22,
                Background = Ui.Hairline,
                Margin = new Thickness(6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var kindPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var button in kinds)
            {
                button.Classes.Add("chip");
                kindPanel.Children.Add(button);
            }
            // The divider and language chips share the kind row, so all of them scroll together
            // horizontally.
            kindPanel.Children.Add(divider);
            kindPanel.Children.Add(languageChips);
            var chips = new ScrollViewer { Content = kindPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var labelChips = view.labelChips = new WrapPanel { Name = "SearchLabels", Orientation = Orientation.Horizontal };
            var labelsTitle = Ui.Text(L.T("Kategorien & Labels", "Categories & labels"), 12, Ui.TextSecondary, FontWeight.SemiBold);
            labelsTitle.Margin = new Thickness(0, 0, 12, 8);
            labelChips.Children.Add(labelsTitle);
            var summary = view.summary = Ui.Text("", 13, Ui.TextSecondary);
            var hint = Ui.Text(L.T("18+-Vorschaubilder sind zensiert, bis du deine PIN eingibst.", "18+ artwork is censored until you enter your PIN."), 12, Ui.TextSecondary);
            // The censorship hint is hidden as soon as adult artwork is already visible.
            hint.IsVisible = !AdultArtworkVisible;
            var heading = Ui.Stack(14, searchRow, chips, labelChips, Ui.Row(14, summary, hint));
            heading.Margin = new Thickness(0, 0, 0, 18);
            var cards = view.cards = new CatalogCardGrid("Search", scope.Card, state, 392,
                item => CardTitleExtra(item));
            // The overlay sits in the same grid cell as the cards and is drawn above them.
            var overlay = view.overlay = new ContentControl { Name = "SearchState", HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top };
            var results = new Grid();
            results.Children.Add(cards);
            results.Children.Add(overlay);
            var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(48, 28, 48, 20) };
            page.Children.Add(heading);
            Grid.SetRow(results, 1);
            page.Children.Add(results);
            for (var i = 0; i < kinds.Length; i++)
                kinds[i].Click += new KindFilter { page = view, selected = i }.OnClick;
            sort.SelectionChanged += view.OnSelectionChanged;
            search.PropertyChanged += view.OnSearchPropertyChanged;
            search.KeyDown += view.OnSearchKeyDown;
            // Typing renders through the debounce.
            Ui.Debounce(search, page, view.Refresh);
            // Rendering fills the overlay and cards before the page is shown.
            view.Render(restore);
            // The page replaces the body only after Render has filled it, so an empty page never
            // shows.
            _body.Content = page;
            // Only a fresh search takes focus, with the caret placed after the trimmed text.
            if (!restore)
            {
                search.Focus();
                search.CaretIndex = search.Text?.Length ?? 0;
            }
        }
        catch (ServiceException error)
        {
            // A cancelled run shows no error. The retry calls SearchAsync without restore, so it
            // starts from fresh browse state.
            if (!ct.IsCancellationRequested) ErrorPage(error.Message, () => SearchAsync(term));
        }
    }

    /// <summary>
    /// Movie and Series get a new browse state holding only the category, then the route for their
    /// section. Any kind other than Live that is not Movie goes to "Serien".
    /// </summary>
    private Task OpenCategoryAsync(MediaKind kind, string categoryId)
    {
        EnsureBrowseProfile();
        if (kind != MediaKind.Live)
        {
            _catalogBrowseStates[kind] = new CatalogBrowseState { CategoryId = categoryId };
            return NavigateAsync(kind == MediaKind.Movie ? "Filme" : "Serien");
        }
        // A live state that belongs to another profile is replaced, and its selection starts at
        // that profile's last channel key.
        if (_liveBrowseProfile != _profile)
        {
            _liveBrowseProfile = _profile;
            _liveBrowseState = new LiveBrowseState { Selection = _profile?.Data.LastLiveChannelKey ?? "" };
        }
        (_liveBrowseState.Category, _liveBrowseState.Search, _liveBrowseState.Filter, _liveBrowseState.Offset, _liveBrowseState.Guide) =
            (categoryId, "", "all", default, false);
        return NavigateAsync("Live TV");
    }

    /// <summary> Das Einstellungsfenster, solange es offen ist — sonst <c>null</c>. </summary>
    internal Window? SettingsOverlay => _settingsOverlay;
    /// <summary>
    /// Settings count as open either as a routed page or as an overlay window.
    /// </summary>
    private bool SettingsOpen => _route == "Einstellungen" || _settingsOverlay != null;

    /// <summary>
    /// Zeigt die Einstellungen als randloses, vollkommen transparentes Fenster über dem
    /// Hauptfenster: exakt Größe und Ort des Inhaltsbereichs rechts neben der Navigation,
    /// ohne Abstände zu Fensterrand, Navigation oder Oberkante. Die Backdrop-Ebenen der
    /// Designs zeichnen sich selbst auf diese rechteckige Fläche.
    /// </summary>
    private void ShowSettingsOverlay(Control content)
    {
        // The window is created only once. Later calls while it is open swap its content, re-place
        // it and return before the animation and Show.
        var firstOpen = _settingsOverlay == null;
        var overlay = _settingsOverlay ??= new Window
        {
            Name = "SettingsOverlay",
            Title = L.T("Einstellungen", "Settings"), Icon = Ui.WindowIcon(),
            SystemDecorations = SystemDecorations.None,
            ShowInTaskbar = false,
            CanResize = false,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        if (firstOpen)
        {
            // Escape closes the overlay unless a control inside has already handled the key.
            overlay.KeyDown += (_, e) =>
            {
                if (e.Handled || e.Key != Key.Escape) return;
                e.Handled = true;
                CloseSettingsOverlay();
            };
            overlay.Closed += (_, _) =>
            {
                // Both a system close and CloseSettingsOverlay reach this handler. The identity
                // check keeps it from clearing a newer overlay.
                if (_settingsOverlay == overlay) ForgetSettingsOverlay();
            };
            // These handlers are attached only on first open, so repeated calls never stack
            // duplicates. ForgetSettingsOverlay detaches them.
            PositionChanged += PlaceSettingsOverlay;
            SizeChanged += ResizedWithOverlay;
            PropertyChanged += WindowStateWithOverlay;
        }
        overlay.Content = content;
        TrackOverlayColumn();
        PlaceSettingsOverlay();
        UpdateNavigation();
        if (!firstOpen) return;
        // The panel starts transparent and shifted 28px left while the shade starts transparent.
        // Posting the final values at Render priority after Opened lets the transitions animate
        // them instead of jumping.
        if (Motion.Enabled && _settingsPanel is { } panel && _settingsShade is { } shade)
        {
            panel.Opacity = 0;
            panel.RenderTransform = TransformOperations.Parse("translateX(-28px)");
            shade.Opacity = 0;
            var easing = new SplineEasing(0.22, 1, 0.36, 1);
            panel.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(220), Easing = easing },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(340), Easing = easing }];
            shade.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) }];
            overlay.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                panel.Opacity = 1;
                panel.RenderTransform = TransformOperations.Parse("none");
                shade.Opacity = 1;
            }, DispatcherPriority.Render);
        }
        // Kein modaler Eigentümer: ohne ShowDialog bleibt das Hauptfenster bedienbar.
        overlay.Show(this);
        overlay.Activate();
    }

    internal void CloseSettingsOverlay()
    {
        if (_settingsOverlay is not { } overlay) return;
        overlay.Close();
        // Close may already have run the Closed handler. The check keeps ForgetSettingsOverlay
        // from running a second time for the same window.
        if (_settingsOverlay == overlay) ForgetSettingsOverlay();
        Activate();
    }

    /// <summary> Fenster vergessen, Beobachtung lösen, Rückwand freigeben. </summary>
    private void ForgetSettingsOverlay()
    {
        _settingsOverlay = null;
        _settingsPanel = null;
        _settingsShade = null;
        PositionChanged -= PlaceSettingsOverlay;
        SizeChanged -= ResizedWithOverlay;
        PropertyChanged -= WindowStateWithOverlay;
        if (_overlayTracked != null) _overlayTracked.SizeChanged -= ColumnResized;
        _overlayTracked = null;
        // The frame is cleared at once, but disposing it is queued at Background priority, behind
        // higher-priority dispatcher work already queued.
        if (_settingsBackdropFrame is { } frame)
        {
            _settingsBackdropFrame = null;
            Dispatcher.UIThread.Post(frame.Dispose, DispatcherPriority.Background);
        }
        // SettingsOpen has just changed, so the navigation is refreshed.
        UpdateNavigation();
    }

    /// <summary>
    /// Setzt die Beobachtung auf die aktuelle Inhaltsspalte, damit das Fenster ihrer
    /// Größe folgt.
    /// </summary>
    private void TrackOverlayColumn()
    {
        // Moves the SizeChanged subscription whenever _contentColumn has been replaced. A null
        // column leaves nothing subscribed.
        if (_overlayTracked == _contentColumn) return;
        if (_overlayTracked != null) _overlayTracked.SizeChanged -= ColumnResized;
        _overlayTracked = _contentColumn;
        if (_overlayTracked != null) _overlayTracked.SizeChanged += ColumnResized;
    }

    private void ColumnResized(object? sender, SizeChangedEventArgs e) => PlaceSettingsOverlay();

    private void ResizedWithOverlay(object? sender, SizeChangedEventArgs e) => PlaceSettingsOverlay();

    private void WindowStateWithOverlay(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Minimizing the main window closes the overlay instead of leaving it floating on screen.
        if (e.Property == WindowStateProperty && WindowState == WindowState.Minimized)
            CloseSettingsOverlay();
    }

    /// <summary> Hält Lage und Größe des Fensters auf denen des Inhaltsbereichs. </summary>
    private void PlaceSettingsOverlay(object? sender = null, PixelPointEventArgs? e = null)
    {
        // Nothing is placed until the column has been laid out with a width of at least 1.
        if (_settingsOverlay is not { } overlay || _contentColumn is not { } column
            || column.Bounds.Width < 1) return;
        // The position is the column's top-left corner in screen pixels. Width and height are
        // copied from the column's bounds.
        overlay.Position = column.PointToScreen(default);
        overlay.Width = column.Bounds.Width;
        overlay.Height = column.Bounds.Height;
    }
}
