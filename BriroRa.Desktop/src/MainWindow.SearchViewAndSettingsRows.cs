/*
 * Builds and drives the search page and the settings rows of the main window. SearchView fills the
 * label chip strip, the start panel with recent searches and browse tiles, and the empty-result
 * view, and reacts to typing, Enter and filter changes by resetting shared paging state in
 * scope.state and calling Render. Kind and language filters write their choice into the owner's
 * _lastSearchKind and _lastSearchLanguage fields before re-rendering, so the next render reads the
 * updated filters. SearchMatch holds one parsed query and decides whether an entry matches and how
 * highly it ranks. SettingsPageScope lays out setting rows and groups them into tab sections, in
 * either the glass or the card design.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class SearchView
    {
        internal void UpdateLabelChips(string[] tokens, string whole, MediaKind? selectedKind)
        {
            // Child 0 is kept and everything after it is removed, so chips from the previous query
            // never pile up.
            while (labelChips.Children.Count > 1)
                labelChips.Children.RemoveAt(1);
            // A one-character query shows no label chips, only queries of two or more characters.
            if (whole.Length >= 2)
            {
                // A label qualifies if the kind filter allows it, its text contains the whole
                // query or every token, and it has a count entry. Prefix matches come first, then
                // names in culture-aware case-insensitive order, capped at 10. For "act", "action"
                // sorts before "classic action".
                var matches = labels
                    .Where(label => (!selectedKind.HasValue || label.Item1 == selectedKind.Value)
                        && (label.Item3.Contains(whole, StringComparison.Ordinal) || tokens.All(token => label.Item3.Contains(token, StringComparison.Ordinal)))
                        && labelCounts.ContainsKey((label.Item1, label.Item2.Id)))
                    .OrderByDescending(label => label.Item3.StartsWith(whole, StringComparison.Ordinal))
                    .ThenBy(label => label.Item2.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Take(10);
                foreach (var target in matches)
                {
                    // Every kind other than Movie and Series is shown as "Live TV".
                    var kindName = target.Item1 switch
                    {
                        MediaKind.Movie => L.T("Filme", "Movies"),
                        MediaKind.Series => L.T("Serien", "Series"),
                        _ => "Live TV"
                    };
                    var chip = new Button
                    {
                        Content = Ui.Row(8,
                        [
                            Ui.Icon(target.Item1 == MediaKind.Live ? "tv" : "episodes", Ui.TextSecondary, 14),
                            Ui.Text(target.Item2.Name.Trim(), 13, null, FontWeight.SemiBold),
                            Ui.Text(kindName + " · " + labelCounts[(target.Item1, target.Item2.Id)].ToString("N0", L.Culture), 12, Ui.TextSecondary)
                        ]),
                        Margin = new Thickness(0, 0, 8, 8)
                    };
                    chip.Classes.Add("chip");
                    chip.Classes.Add("search-label");
                    AutomationProperties.SetName(chip, L.T("Kategorie öffnen: ", "Open category: ") + target.Item2.Name.Trim());
                    chip.Click += (_, _) =>
                    {
                        // The query is passed to Remember before navigating away, so the search that
                        // led to this category is handled the same way as one confirmed with
                        // Enter.
                        Remember(search.Text ?? "");
                        // Navigation goes through Run on the owner rather than being awaited
                        // inside the handler.
                        scope.owner.Run(() => scope.owner.OpenCategoryAsync(target.Item1, target.Item2.Id));
                    };
                    labelChips.Children.Add(chip);
                }
            }
            // The strip is shown only when at least one chip was added after the kept first child.
            labelChips.IsVisible = labelChips.Children.Count > 1;
        }

        internal Control BuildStartPanel()
        {
            var panel = Ui.Stack(28, []);
            panel.MaxWidth = 980;
            panel.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Margin = new Thickness(0, 6, 0, 0);
            // The recent-search block, including its clear button, is built only when there is
            // saved history.
            if (profile.Data.RecentSearches.Count > 0)
            {
                var recent = new WrapPanel { Name = "RecentSearches" };
                foreach (var previous in profile.Data.RecentSearches)
                {
                    var chip = new Button
                    {
                        Content = Ui.Row(8, [Ui.Icon("clock", Ui.TextSecondary, 14), Ui.Text(previous, 13, null, FontWeight.SemiBold)]),
                        Margin = new Thickness(0, 0, 8, 8)
                    };
                    chip.Classes.Add("chip");
                    AutomationProperties.SetName(chip, L.T("Erneut suchen: ", "Search again: ") + previous);
                    // A recent chip only refills the search box, puts the caret at the end and
                    // focuses it. It does not record the query or call Render itself.
                    chip.Click += (_, _) =>
                    {
                        search.Text = previous;
                        search.CaretIndex = previous.Length;
                        search.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
                    };
                    recent.Children.Add(chip);
                }
                var clear = Ui.Button(L.T("Verlauf löschen", "Clear history"), null, "nav", ClearRecentSearches);
                clear.Name = "ClearRecentSearches";
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                header.Children.Add(Quiet.RowTitle(L.T("Zuletzt gesucht", "Recent searches")));
                Grid.SetColumn(clear, 1);
                header.Children.Add(clear);
                panel.Children.Add(Ui.Stack(12, [header, recent]));
            }

            // Each tile's count is a full pass over index for its kind, done every time the start
            // panel is built. With 1200 movies the tile reads "1,200 titles" in an English
            // culture.
            var tiles = new UniformGrid { Columns = 3, Name = "SearchBrowseTiles" };
            Quiet.Look(tiles, selector => selector.OfType<Button>().Class("browse-tile"), Ui.Surface, Ui.SurfaceRaised);
            (MediaKind Kind, string Title, string Icon, string Page)[] browse =
            [
                (MediaKind.Movie, L.T("Filme", "Movies"), "episodes", "Filme"),
                (MediaKind.Series, L.T("Serien", "Series"), "episodes", "Serien"),
                (MediaKind.Live, "Live TV", "tv", "Live TV")
            ];
            foreach (var (kind, title, icon, page) in browse)
            {
                var count = index.Count(entry => entry.Item.Kind == kind);
                var tile = new Button
                {
                    Margin = new Thickness(0, 0, 14, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = Ui.Row(14,
                    [
                        new Border
                        {
                            Width = 44,
                            Height = 44,
                            CornerRadius = new CornerRadius(12),
                            Background = Ui.GlassFill,
                            Child = Ui.Icon(icon, Ui.TextPrimary, 20)
                        },
                        Ui.Stack(2,
                        [
                            Ui.Text(title, 16, Ui.TextPrimary, FontWeight.SemiBold),
                            Ui.Text(count.ToString("N0", L.Culture) + (kind == MediaKind.Live ? L.T(" Sender", " channels") : L.T(" Titel", " titles")), 12, Ui.TextSecondary)
                        ])
                    ])
                };
                tile.Classes.Add("browse-tile");
                // The fourth tuple element is the page name passed to NavigateAsync, separate from
                // the localized title shown on the tile.
                tile.Click += (_, _) => scope.owner.Run(() => scope.owner.NavigateAsync(page));
                tiles.Children.Add(tile);
            }
            panel.Children.Add(Ui.Stack(12, [Quiet.RowTitle(L.T("Stöbern", "Browse")), tiles]));
            var tip = Ui.Row(10,
            [
                Ui.Icon("info", Ui.TextSecondary, 16),
                Ui.Text(L.T("Tipp: Suche nach Titel, Label oder Studio, Kategorie, Jahr oder Sprachkürzel – z. B. „DE 2024“.", "Tip: search by title, label or studio, category, year or language tag – e.g. “DE 2024”."), 13, Ui.TextSecondary)
            ]);
            panel.Children.Add(tip);
            return panel;
        }

        internal void ClearRecentSearches()
        {
            // Hands the async clear to Run so a button callback can start it without awaiting.
            scope.owner.Run(ClearRecentSearchesAsync);
        }

        internal async Task ClearRecentSearchesAsync()
        {
            // The profile is cleared first and the view is rebuilt only after that completes, so
            // the rebuilt start panel no longer lists the old entries.
            await profile.ClearRecentSearchesAsync(null);
            // Clearing rendered makes the next Render call build the view again, so the removed
            // history chips disappear.
            rendered = null;
            Render(false);
        }

        internal Control NoResults()
        {
            Button? reset = null;
            // The reset button appears only when a kind filter (non-zero) or a language filter is
            // active. Without either, the empty view offers no action.
            if (scope.owner._lastSearchKind != 0 || scope.owner._lastSearchLanguage.Length > 0)
            {
                reset = Ui.Button(L.T("Filter zurücksetzen", "Reset filters"), "refresh", "primary", () =>
                {
                    scope.owner._lastSearchKind = 0;
                    scope.owner._lastSearchLanguage = "";
                    // Kind 0 corresponds to the first toggle in kinds, so exactly that toggle is
                    // checked again.
                    foreach (var toggle in kinds)
                        toggle.IsChecked = toggle == kinds[0];
                    Render(false);
                });
                reset.Name = "ResetSearchFilters";
            }
            var empty = Quiet.Empty("search",
                L.T("Keine Treffer für „", "No results for “") + scope.owner._lastSearchTerm.Trim() + L.T("“", "”"),
                L.T("Prüfe die Schreibweise, nutze weniger Wörter oder suche nach einer Kategorie bzw. einem Label.", "Check the spelling, use fewer words or search for a category or label."),
                reset);
            empty.Margin = new Thickness(0, 30, 0, 0);
            return empty;
        }

        internal void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A new kind or sort selection starts again from the first result.
            scope.state.Offset = 0;
            Render(false);
        }

        internal void OnSearchPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Edits that arrive after the scope was cancelled are ignored, so a page being torn
            // down does not overwrite the stored term. Typing only updates state and does not
            // render from this handler.
            if (e.Property == TextBox.TextProperty && !scope.ct.IsCancellationRequested)
            {
                scope.owner._lastSearchTerm = search.Text ?? "";
                scope.state.Offset = 0;
                // FocusKey is cleared because the previously focused result may not exist in the
                // new result set.
                scope.state.FocusKey = null;
            }
        }

        internal void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The key is marked handled so Enter is not processed further by other handlers.
                e.Handled = true;
                Remember(search.Text ?? "");
                // Clearing rendered makes Render rebuild the view even when the query text is
                // unchanged.
                rendered = null;
                Render(false);
            }
        }

        internal void Refresh()
        {
            Render(false);
        }
    }

    private sealed class KindFilter
    {
        /// <summary>
        /// Index into page.kinds and also the value stored as _lastSearchKind, so the toggle order
        /// must match the kind numbering, with 0 as the unfiltered state.
        /// </summary>
        public int selected;
        public SearchView page = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            page.scope.owner._lastSearchKind = selected;
            foreach (var toggle in page.kinds)
                toggle.IsChecked = toggle == page.kinds[selected];
            page.scope.state.Offset = 0;
            page.scope.state.FocusKey = null;
            page.Render(false);
        }
    }

    private sealed class SearchRecording
    {
        /// <summary>
        /// Query text captured so RecordAsync can save it later to the profile.
        /// </summary>
        public string text = "";
        public SearchView page = null!;

        internal Task RecordAsync() => page.profile.RecordSearchAsync(text);
    }

    private sealed class SearchMatch
    {
        public string[] tokens = [];
        public MediaKind? selectedKind;
        public string whole = "";

        /// <summary>
        /// Every token must hit at least one field: full title, label, exact year, or, for a 2–3
        /// character token, an upper-cased language tag. For tokens ["de","2024"], "de" can match a
        /// title or the tag "DE" and "2024" the year. An empty token array matches every entry.
        /// </summary>
        internal bool Matches(SearchEntry e) =>
            tokens.All(token =>
                e.FullTitle.Contains(token, StringComparison.Ordinal)
                || e.Label.Contains(token, StringComparison.Ordinal)
                || e.Item.Year == token
                || (token.Length is 2 or 3 && e.Languages.Contains(token.ToUpperInvariant())));

        internal bool HasKind(SearchEntry e) => e.Item.Kind == selectedKind;

        /// <summary>
        /// Higher is better. Exact title gives 5, title prefix 4, title containing the whole query
        /// 3, all tokens in the full title 2, and 1 for entries that matched only through label,
        /// year or language. For query "dark", titles "dark", "darkness" and "the dark" rank 5, 4
        /// and 3.
        /// </summary>
        internal int Rank(SearchEntry e)
        {
            if (e.Title == whole)
                return 5;
            if (e.Title.StartsWith(whole, StringComparison.Ordinal))
                return 4;
            if (e.Title.Contains(whole, StringComparison.Ordinal))
                return 3;
            return tokens.All(token => e.FullTitle.Contains(token, StringComparison.Ordinal)) ? 2 : 1;
        }
    }

    private sealed class LanguageFilter
    {
        public string code = "";
        public SearchView page = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            // Clicking the active language clears the filter and clicking any other one selects
            // it. With "DE" set, clicking "DE" gives "" and clicking "EN" gives "EN".
            page.scope.owner._lastSearchLanguage = page.scope.owner._lastSearchLanguage == code ? "" : code;
            page.scope.state.Offset = 0;
            page.Render(false);
        }
    }

    private sealed partial class SettingsPageScope
    {
        /// <summary>
        /// Switches row margins, icon tiles and section wrapping between the glass layout and the
        /// card layout.
        /// </summary>
        public bool newDesign;
        /// <summary>
        /// Collected (tab, section) pairs in the order AddSection is called.
        /// </summary>
        public List<(string, Control)> sections = null!;
        public MainWindow window = null!;
        public ComboBox language = null!;
        public ComboBox navigation = null!;
        public bool changingTextSize;
        public ComboBox textSize = null!;
        public ProfileStore profile = null!;
        public TextBlock textPreview = null!;
        public string downloadFolder = "";
        public ComboBox crashReports = null!;

        internal Control SettingRow(string title, string description, Control action, Control? below = null, string? icon = null)
        {
            // The Auto first column holds the icon tile only in the new design with an icon,
            // otherwise it stays empty and takes no width.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = newDesign ? new Thickness(20, 16) : new Thickness(24, 18)
            };
            var text = Ui.Stack(5,
            [
                Ui.Text(title, 15, Ui.TextPrimary, FontWeight.SemiBold),
                Ui.Text(description, 13, Ui.TextSecondary)
            ]);
            if (below is not null)
            {
                // Any margin already set on the extra control is replaced so it sits 8 pixels
                // under the description.
                below.Margin = new Thickness(0, 8, 0, 0);
                text.Children.Add(below);
            }
            // The right margin keeps the text clear of the right-aligned action in the third
            // column.
            text.Margin = new Thickness(0, 0, 40, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            action.VerticalAlignment = VerticalAlignment.Center;
            action.HorizontalAlignment = HorizontalAlignment.Right;
            if (newDesign && icon is not null)
            {
                var tile = GlassIconTile(icon);
                tile.Margin = new Thickness(0, 0, 16, 0);
                tile.VerticalAlignment = VerticalAlignment.Top;
                row.Children.Add(tile);
            }
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            Grid.SetColumn(action, 2);
            row.Children.Add(action);
            return row;
        }

        internal void AddSection(string tab, string title, params Control[] rows)
        {
            var list = new StackPanel();
            for (var i = 0; i < rows.Length; i++)
            {
                // Hairlines go only between rows, never before the first or after the last. A
                // single row gets none.
                if (i > 0)
                {
                    list.Children.Add(new Border
                    {
                        Height = 1,
                        Background = Ui.Hairline,
                        Margin = newDesign ? new Thickness(20, 0) : new Thickness(24, 0)
                    });
                }
                list.Children.Add(rows[i]);
            }
            // The glass design wraps the list with its own title and skips the upper-case heading
            // and card built below.
            if (newDesign)
            {
                sections.Add((tab, GlassSection(title, list)));
                return;
            }
            var heading = Ui.Text(title.ToUpper(L.Culture), 12, Ui.TextSecondary, FontWeight.SemiBold);
            heading.LetterSpacing = 1.2;
            heading.Margin = new Thickness(24, 0, 0, 0);
            // ClipToBounds keeps the rows inside the card's 14-pixel rounded corners.
            var card = new Border { Background = Ui.Surface, CornerRadius = new CornerRadius(14), Child = list, ClipToBounds = true };
            sections.Add((tab, Ui.Stack(10, [heading, card])));
        }

        internal void OpenDashboard()
        {
            window.OpenUrl("https://portal.example/dashboard");
        }

        internal void OnLanguageChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Language and navigation changes are applied asynchronously through the window's Run
            // helper rather than inside the selection event.
            window.Run(ApplyLanguageAsync);
        }

        internal void OnNavigationChanged(object? sender, SelectionChangedEventArgs e)
        {
            window.Run(ApplyNavigationAsync);
        }
    }
}
