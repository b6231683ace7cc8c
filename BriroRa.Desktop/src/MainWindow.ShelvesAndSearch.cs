/*
 * Builds the start page's list rows and the catalogue search results of the main window.
 * StartShelves.Render turns the profile's favorites, its watch-later list and its other lists into
 * rows of covers. It reuses cached row controls when nothing about a row has changed, reorders the
 * rows panel in place, and rebuilds the overview tiles that scroll to those rows. Rendering
 * follows CatalogChanged only while the page is in the visual tree, and deleting a list or undoing
 * that deletion raises CatalogChanged. SearchView filters a prebuilt index first by text, then by
 * language and kind, counts matches per kind, sorts them, and fills the summary, card grid and
 * overlay. CatalogScope carries the owner, cancellation token and term that the search parts
 * share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The start page's rows: favorites, watch later and every other list, each as a row of
    /// covers, with a matching tile per row in the overview.
    /// </summary>
    private sealed partial class StartShelves
    {
        public MainWindow owner = null!;
        public ProfileStore profile = null!;
        /// <summary>
        /// Maps a row key to the title, items and control of its last render; Render reads it as a
        /// cache and rewrites it.
        /// </summary>
        public Dictionary<string, (string, CatalogItem[], Control)> shelves = new();
        /// <summary>
        /// The catalogue generation seen at the last render; cached rows are reused only while it
        /// still equals the owner's current generation.
        /// </summary>
        public int generation;
        public StackPanel rows = null!;
        public Panel overview = null!;

        internal void Render()
        {
            // The handler can fire after the profile it was produced for has closed.
            if (!ReferenceEquals(profile, owner._profile)) return;
            // Favorites always come first, deduplicated by Key, and have no list id, so they never
            // get the delete menu.
            var groups = new List<(string Key, string Title, CatalogItem[] Items, string? ListId)>
            {
                ("favorites", L.T("Favoriten", "Favorites"), profile.Data.Favorites.DistinctBy(i => i.Key).ToArray(), null)
            };
            // Watch later is found by its exact stored name; when no such list exists, a
            // "watch-later" row with no items and no list id is still shown.
            var later = profile.Data.Lists.FirstOrDefault(l => l.Name == "Später ansehen");
            groups.Add((later?.Id ?? "watch-later", L.T("Später ansehen", "Watch later"),
                later?.Items.DistinctBy(i => i.Key).ToArray() ?? [], later?.Id));
            // The remaining lists keep their profile order; watch later is excluded by reference
            // so it is not shown twice.
            groups.AddRange(profile.Data.Lists.Where(l => !ReferenceEquals(l, later))
                .Select(l => (l.Id, ListName(l), l.Items.DistinctBy(i => i.Key).ToArray(), (string?)l.Id)));
            var views = new List<Control>();
            foreach (var group in groups)
            {
                // A rebuild reuses the exact controls for identical rows.
                if (shelves.TryGetValue(group.Key, out var shelf) && generation == owner._catalogGeneration
                    && shelf.Item1 == group.Title && shelf.Item2.SequenceEqual(group.Items))
                {
                    views.Add(shelf.Item3);
                    continue;
                }
                // For a key with no cache entry, shelf is the default tuple, so shelf.Item3 is
                // null below and the offset falls back to zero.
                Control view;
                if (group.Items.Length != 0)
                {
                    view = owner.Shelf(group.Title, group.Items.Select(item => owner.MediaCard(item, false, group.ListId, false)));
                    // Preserve the bar's scroll when it lands back in place.
                    var offset = shelf.Item3?.GetLogicalDescendants().OfType<ScrollViewer>().FirstOrDefault()?.Offset ?? default;
                    // Only a bar scrolled to the right needs restoring; the post at Loaded
                    // priority lets the new row build its ScrollViewer before the offset is set.
                    if (offset.X > 0) Dispatcher.UIThread.Post(() =>
                    {
                        var bar = view.GetLogicalDescendants().OfType<ScrollViewer>().FirstOrDefault();
                        if (bar != null) bar.Offset = offset;
                    }, DispatcherPriority.Loaded);
                }
                else
                {
                    // Left empty, this row would otherwise read as missing.
                    var hint = group.Key == "favorites"
                        ? L.T("Tippe beim Überfahren eines Covers auf das Herz – deine Favoriten erscheinen hier.",
                            "Tap the heart when hovering a cover – your favorites appear here.")
                        : L.T("Füge Titel über das Plus beim Überfahren eines Covers oder per Rechtsklick hinzu.",
                            "Add titles with the plus on a cover or with a right-click.");
                    var card = new Border
                    {
                        Background = Ui.Surface,
                        CornerRadius = new CornerRadius(14),
                        Padding = new Thickness(22, 20),
                        Child = Ui.Row(16,
                            Quiet.Glyph(ListIcon(group.Key, later?.Id), 48, Ui.SurfaceRaised),
                            Ui.Stack(4,
                                Ui.Text(L.T("Noch leer", "Nothing here yet"), 15, Ui.TextPrimary, FontWeight.SemiBold),
                                Ui.Text(hint, 13, Ui.TextSecondary)))
                    };
                    var empty = Ui.Stack(14, Quiet.RowTitle(group.Title), card);
                    empty.Margin = new Thickness(0, 0, 48, 8);
                    view = empty;
                }
                AutomationProperties.SetName(view, group.Title);
                // Only the user's own lists get the delete menu: favorites carry no list id and
                // watch later is skipped by its id.
                if (group.ListId is { } listId && listId != later?.Id)
                    owner.AttachListMenu(view, profile, listId, group.Title);
                // The cache entry is replaced only for rebuilt rows; the comparison above uses
                // these title and item values next time.
                shelves[group.Key] = (group.Title, group.Items, view);
                views.Add(view);
            }
            // ToArray takes a copy of the keys so entries can be removed while looping.
            foreach (var stale in shelves.Keys.Except(groups.Select(g => g.Key)).ToArray())
                shelves.Remove(stale); // a list deleted since
            generation = owner._catalogGeneration;
            // Moves each view into slot i and drops the control that held the slot. For rows
            // [A,B,C] and views [B,C], i=0 removes B, then A, and inserts B, giving [B,C]; at i=1,
            // C already matches. A dropped control that is still needed is inserted again at its
            // own index.
            for (var i = 0; i < views.Count; i++)
                if (i >= rows.Children.Count || rows.Children[i] != views[i])
                {
                    // A control has only one parent, so it is taken out of its old position before
                    // it is inserted.
                    rows.Children.Remove(views[i]);
                    if (i < rows.Children.Count) rows.Children.RemoveAt(i);
                    rows.Children.Insert(i, views[i]);
                }
            while (rows.Children.Count > views.Count) rows.Children.RemoveAt(rows.Children.Count - 1);
            // Tiles are rebuilt on every render; each tile points at the row control now cached
            // for its key.
            overview.Children.Clear();
            foreach (var group in groups)
                overview.Children.Add(owner.ListTile(group.Key, later?.Id, group.Title, group.Items, shelves[group.Key].Item3));
            overview.Children.Add(owner.NewListTile());
        }

        // The catalogue signals are followed for exactly as long as the page hangs in the visual tree.
        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e) => owner.CatalogChanged += Render;

        /// <summary>
        /// Unsubscribes when detached, so a page taken off screen no longer renders.
        /// </summary>
        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => owner.CatalogChanged -= Render;
    }

    /// <summary>The menu of one of the user's own list rows: delete the list, with undo.</summary>
    private void AttachListMenu(Control view, ProfileStore profile, string listId, string title)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuAction(L.T("Liste löschen", "Delete list"), async () =>
        {
            // A null result means nothing was removed, so no change is signalled and no undo is
            // offered.
            if (await profile.RemoveListWithUndoAsync(listId) is not { } removed) return;
            CatalogChanged?.Invoke();
            // Undo restores the removed list and signals the change again, so every subscribed
            // page re-renders.
            NotifyUndo(L.T($"„{title}“ gelöscht.", $"“{title}” deleted."), async () =>
            {
                await profile.RestoreListAsync(removed);
                CatalogChanged?.Invoke();
            });
        }, "remove", true));
        view.ContextMenu = menu;
    }

    /// <summary>An overview tile per list: its glyph, name and size; a click brings its row into view.</summary>
    private Control ListTile(string key, string? laterId, string title, CatalogItem[] items, Control row)
    {
        var tile = new Button
        {
            Content = Ui.Row(12, Quiet.Glyph(ListIcon(key, laterId), 40, Ui.SurfaceRaised),
                Ui.Stack(2, Ui.Text(title, 14, Ui.TextPrimary, FontWeight.SemiBold),
                    Ui.Text(items.Length.ToString("N0", L.Culture) + L.T(" Titel", " titles"), 12, Ui.TextSecondary))),
            Margin = new Thickness(0, 0, 12, 12)
        };
        tile.Classes.Add("browse-tile");
        // The row captured here is the control from the same render, and a click scrolls the page
        // to it.
        tile.Click += (_, _) => row.BringIntoView();
        return tile;
    }

    private Control NewListTile()
    {
        var tile = ActionButton(L.T("Neue Liste", "New list"), "plus", "glass", () => CreateListDialogAsync());
        tile.Margin = new Thickness(0, 0, 12, 12);
        return tile;
    }

    /// <summary>The glyph of a list row: the heart for favorites, the clock for watch later.</summary>
    private static string ListIcon(string key, string? laterId) =>
        key == "favorites" ? "heart" : key == laterId || key == "watch-later" ? "clock" : "list";

    /// <summary>
    /// Appends two spaces and the culture-formatted count; a count of 1234 in an English culture
    /// reads "label  1,234".
    /// </summary>
    private static string KindFilterText(string label, int count) => label + "  " + count.ToString("N0", L.Culture);

    /// <summary>
    /// Shared state of one catalogue browse: the owner, its cancellation token, the search term and
    /// whether a search is restoring.
    /// </summary>
    private sealed class CatalogScope
    {
        public MainWindow owner = null!;
        public CancellationToken ct;
        public CatalogBrowseState state = null!;
        public string term = "";
        public bool restore;

        /// <summary>
        /// Both the catalogue and the category calls are made when the array is built, so callers
        /// can await them together.
        /// </summary>
        internal IEnumerable<Task> LoadKind(MediaKind kind) =>
            new Task[] { owner.CatalogAsync(kind, ct), owner.CategoriesAsync(kind, ct) };

        internal Control Card(CatalogItem item) => owner.MediaCard(item, false, null, true);

        /// <summary>
        /// True when the entry's language tags include the language last chosen in the search.
        /// </summary>
        internal bool KeepsLanguage(SearchEntry e) => e.Languages.Contains(owner._lastSearchLanguage);

        internal bool ShowsLanguage(SearchEntry e) => e.Languages.Contains(owner._lastSearchLanguage);

        internal Task Search() => owner.SearchAsync(term, restore);
    }

    /// <summary>The catalogue search: its index, the kind and language filters and the results.</summary>
    private sealed partial class SearchView
    {
        /// <summary>
        /// The items the index is built from; the index must be rebuilt whenever they change.
        /// </summary>
        public CatalogItem[] searchable = null!;
        public Dictionary<(MediaKind, string), string> categoryNames = null!;
        public string[] kindLabels = null!;
        public ProfileStore profile = null!;
        public TextBox search = null!;
        public ComboBox sort = null!;
        /// <summary>
        /// Term, kind index, language and sort index of the last render; an equal tuple makes
        /// Render return early.
        /// </summary>
        public (string, int, string, int)? rendered;
        public SearchEntry[] index = null!;
        public ToggleButton[] kinds = null!;
        public TextBlock summary = null!;
        public CatalogCardGrid cards = null!;
        public ContentControl overlay = null!;
        public StackPanel languageChips = null!;
        public Border divider = null!;
        public WrapPanel labelChips = null!;
        public (MediaKind, Category, string)[] labels = null!;
        public Dictionary<(MediaKind, string), int> labelCounts = null!;
        public CatalogScope scope = null!;

        /// <summary>
        /// Builds one search entry per searchable item, keeping the items' order.
        /// </summary>
        internal SearchEntry[] BuildIndex() => searchable.Select(Entry).ToArray();

        internal SearchEntry Entry(CatalogItem item)
        {
            // The category name from the lookup wins; the item's own category name is the
            // fallback.
            var category = categoryNames.GetValueOrDefault((item.Kind, item.CategoryId)) ?? item.CategoryName;
            // Language tags come from the item name; the category's tags are used only when the
            // name yields none.
            var languages = TextTools.LanguageTags(item.Name);
            return new SearchEntry(item, TextTools.SearchKey(item.Name), TextTools.FullSearchKey(item.Name),
                TextTools.FullSearchKey(category), languages.Length != 0 ? languages : TextTools.LanguageTags(category));
        }

        /// <summary>
        /// The button whose index equals the last chosen kind starts out checked.
        /// </summary>
        internal ToggleButton KindButton(string name, int i) => new()
        {
            Name = name,
            Content = kindLabels[i],
            IsChecked = i == scope.owner._lastSearchKind
        };

        internal void Remember(string text)
        {
            // Only terms with at least two characters other than leading or trailing spaces are
            // recorded in the search history.
            if (text.Trim().Length >= 2) scope.owner.Run(() => profile.RecordSearchAsync(text));
        }

        internal void Render(bool keepPosition)
        {
            var query = new SearchMatch();
            // A cancelled scope belongs to a page that has been left, so it does not render.
            if (scope.ct.IsCancellationRequested) return;
            // A sort box with nothing selected reports -1, which is clamped to 0, the relevance
            // order.
            var rendering = (search.Text ?? "", scope.owner._lastSearchKind, scope.owner._lastSearchLanguage, Math.Max(0, sort.SelectedIndex));
            if (rendered == rendering) return; // same term and filters: keep the position
            rendered = rendering;
            scope.owner._lastSearchTerm = rendering.Item1;
            scope.owner._lastSearchSort = rendering.Item4;
            query.tokens = TextTools.SearchTokens(scope.owner._lastSearchTerm);
            query.whole = TextTools.SearchKey(scope.owner._lastSearchTerm);
            // Kind button 0 means all kinds, so it maps to null and no kind filter applies.
            query.selectedKind = scope.owner._lastSearchKind switch
            {
                1 => MediaKind.Live, 2 => MediaKind.Movie, 3 => MediaKind.Series, _ => (MediaKind?)null
            };
            // Text first: most searches narrow by term, and the other filters and the ordering then
            // run over far fewer items.
            var byText = query.tokens.Length == 0 ? [] : index.Where(query.Matches).ToArray();
            // An empty language means no language filter.
            var searched = scope.owner._lastSearchLanguage.Length == 0 ? byText
                : byText.Where(scope.KeepsLanguage).ToArray();
            // Counts per kind are taken before the kind filter, so each kind button shows what
            // choosing it would reveal; button i counts the kind whose enum value is i-1.
            var counts = searched.GroupBy(entry => entry.Item.Kind)
                .ToDictionary(group => group.Key, group => group.Count());
            kinds[0].Content = KindFilterText(kindLabels[0], searched.Length);
            for (var i = 1; i < kinds.Length; i++)
                kinds[i].Content = KindFilterText(kindLabels[i], counts.GetValueOrDefault((MediaKind)(i - 1)));
            var matches = query.selectedKind.HasValue ? byText.Where(query.HasKind).ToArray() : byText;
            RenderLanguageChips(matches);
            var selected = (scope.owner._lastSearchLanguage.Length != 0 ? matches.Where(scope.ShowsLanguage) : matches).ToArray();
            // Sort 0 orders by rank, then by name ignoring case, then by ordinal name so names
            // that differ only in case keep a fixed order. Any other index maps to a CatalogSort
            // one lower, so combo index 2 gives value 1.
            var results = scope.owner._lastSearchSort == 0
                ? selected.OrderByDescending(query.Rank)
                    .ThenBy(entry => entry.Item.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(entry => entry.Item.Name, StringComparer.Ordinal).Select(entry => entry.Item).ToArray()
                : CatalogOrdering.Sort(selected.Select(entry => entry.Item), (CatalogSort)(scope.owner._lastSearchSort - 1));
            UpdateLabelChips(query.tokens, query.whole, query.selectedKind);
            // With no tokens, a prompt is shown; otherwise the count uses the singular form for
            // exactly one result.
            summary.Text = query.tokens.Length == 0 ? L.T("Durchsuche dein komplettes Angebot.", "Search everything you can watch.")
                : results.Length.ToString("N0", L.Culture) + (results.Length == 1 ? L.T(" Ergebnis für „", " result for “") : L.T(" Ergebnisse für „", " results for “")) + scope.owner._lastSearchTerm.Trim() + L.T("“", "”");
            cards.SetItems(results, "", keepPosition);
            cards.IsVisible = results.Length != 0;
            // The overlay shows the start panel with no term, a no-results panel when nothing
            // matched, and otherwise stays hidden.
            overlay.Content = query.tokens.Length == 0 ? BuildStartPanel()
                : results.Length == 0 ? NoResults() : null;
            overlay.IsVisible = overlay.Content != null;
        }

        /// <summary>Languages actually present in the matches, offered as secondary filters.</summary>
        internal void RenderLanguageChips(SearchEntry[] matches)
        {
            languageChips.Children.Clear();
            // Offers at most the eight most frequent languages among the matches.
            var languages = matches.SelectMany(entry => entry.Languages).GroupBy(language => language)
                .OrderByDescending(g => g.Count()).Take(8).ToDictionary(g => g.Key, g => g.Count());
            // A chosen language absent from the matches is kept with count 0, so its chip can
            // still be unchecked; it is shown without a number.
            if (scope.owner._lastSearchLanguage.Length > 0 && !languages.ContainsKey(scope.owner._lastSearchLanguage))
                languages[scope.owner._lastSearchLanguage] = 0;
            // The divider appears only when at least one language chip exists.
            divider.IsVisible = languages.Count > 0;
            foreach (var (code, count) in languages)
            {
                // Each chip gets its own filter object holding its code, which its click handler
                // reads.
                var choice = new LanguageFilter { page = this, code = code };
                var chip = new ToggleButton
                {
                    Name = "SearchLanguage_" + code,
                    Content = code + (count > 0 ? "  " + count.ToString("N0", L.Culture) : ""),
                    IsChecked = code == scope.owner._lastSearchLanguage,
                    Classes = { "chip", "language-chip" }
                };
                AutomationProperties.SetName(chip, L.T("Sprache ", "Language ") + code);
                chip.Click += choice.OnClick;
                languageChips.Children.Add(chip);
            }
        }
    }
}
