/*
 * Handles history clearing with undo, hiding titles from Continue watching, the list and
 * channel-list name dialogs, the history page, horizontal shelves and the Live TV category picker.
 * Each async method first copies `_profile` into a local, then checks `ReferenceEquals(profile,
 * _profile)` after every await. If the user switched profiles meanwhile, the window is left
 * untouched and undo callbacks do nothing. The methods here build and wire controls. The helper
 * objects (ListCreation, HistoryPage, RowScroller, SelectCategoryDialog, CreateChannelListDialog)
 * own the event handlers and the state those handlers change.
 */
namespace BriroRa.Desktop;

using BriroRa.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;

public sealed partial class MainWindow
{
    /// <summary>
    /// Counts distinct item keys rather than progress entries. Three entries where two share a key
    /// give a count of 2 and the text "2 titles". With no progress at all, the method returns
    /// before any dialog opens.
    /// </summary>
    private async Task ClearHistoryAsync()
    {
        ProfileStore profile = _profile;
        int count = profile.Data.Progress.Values.Select(progress => progress.Item.Key).Distinct().Count();
        if (count == 0) return;
        Window dialog = ModalWindow(L.T("Verlauf leeren", "Clear history"), 460);
        Button cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
        // The cancel button is both the cancel and the default button, so Escape and Enter each
        // close the dialog with false; clearing needs an explicit click on the other button.
        cancel.IsCancel = true;
        cancel.IsDefault = true;
        Button clear = ModalButton(L.T("Alles leeren", "Clear all"), "remove", "primary", () => dialog.Close(true));
        clear.Name = "ConfirmClearHistory";
        // Picks singular or plural wording and formats the count with L.Culture's digit grouping
        // through "N0".
        var entries = count == 1 ? L.T("1 Titel", "1 title") : L.T(count.ToString("N0", L.Culture) + " Titel", count.ToString("N0", L.Culture) + " titles");
        dialog.Content = ModalFrame(dialog, "remove", Quiet.Error, L.T("Gesamten Verlauf leeren?", "Clear your entire history?"), L.T(entries + " und der gespeicherte Fortschritt werden entfernt. Auch „Weiterschauen“ auf der Startseite wird geleert. Listen und Favoriten bleiben erhalten.", entries + " and their saved progress will be removed. Continue watching on Home is cleared too. Lists and favorites are kept."), null, [cancel, clear], () => dialog.Close(false));
        // The dialog yields false on cancel or close. The profile check also stops the clear if
        // the profile changed while the dialog was open.
        if (!await ShowModalAsync<bool>(dialog) || !ReferenceEquals(profile, _profile)) return;
        // The returned HistoryClear is kept so the undo closure can hand it back to
        // RestoreClearedHistoryAsync.
        HistoryClear cleared = await profile.ClearHistoryWithUndoAsync();
        if (!ReferenceEquals(profile, _profile)) return;
        RefreshWatchState();
        // The undo closure captures this profile and its cleared data, and restores them only
        // while that profile is still active.
        NotifyUndo(L.T("Verlauf geleert.", "History cleared."), async () => { if (ReferenceEquals(profile, _profile)) { await profile.RestoreClearedHistoryAsync(cleared); RefreshWatchState(); } });
    }

    /// <summary>
    /// Hides or shows one title in Continue watching, with an undo that restores the earlier state.
    /// </summary>
    private async Task SetContinueHiddenAsync(CatalogItem item, bool hidden)
    {
        ProfileStore profile = _profile;
        // Read before the change so undo sets the earlier value back instead of toggling;
        // repeating the same call makes undo a no-op.
        bool previous = profile.IsContinueWatchingHidden(item);
        await profile.SetContinueWatchingHiddenAsync(item, hidden);
        if (!ReferenceEquals(profile, _profile)) return;
        RefreshWatchState();
        NotifyUndo(hidden ? L.T("Aus Weiterschauen ausgeblendet. Dein Fortschritt bleibt gespeichert.", "Hidden from Continue watching. Your progress is still saved.") : L.T("In Weiterschauen wieder eingeblendet.", "Shown in Continue watching again."), async () =>
        {
            if (!ReferenceEquals(profile, _profile)) return;
            await profile.SetContinueWatchingHiddenAsync(item, previous);
            RefreshWatchState();
        });
    }

    /// <summary>
    /// With no item, `item!` hands null on to ListCreation, and the wording switches to plain
    /// "Create list".
    /// </summary>
    private async Task CreateListDialogAsync(CatalogItem? item = null)
    {
        ProfileStore profile = _profile;
        Window dialog = ModalWindow(L.T("Neue Liste", "New list"), 480);
        TextBox input = new()
        {
            Watermark = L.T("Zum Beispiel: Filmabend", "For example: Movie night"),
            MaxLength = 60,
            FontSize = 16,
            MinHeight = 50
        };
        AutomationProperties.SetName(input, L.T("Name der Liste", "List name"));
        TextBlock error = Ui.Text("", 13, Quiet.Error);
        error.IsVisible = false;
        // The button's own action is empty; saving happens in creation.SaveClicked, subscribed
        // below.
        Button save = ModalButton(item == null ? L.T("Liste erstellen", "Create list") : L.T("Erstellen & hinzufügen", "Create & add"), "plus", "primary", () => { });
        // Saving, Enter and Escape are ListCreation's.
        ListCreation creation = new() { input = input, error = error, save = save, profile = profile, item = item!, dialog = dialog, owner = this };
        save.Click += creation.SaveClicked;
        input.KeyDown += creation.InputEnter;
        dialog.KeyDown += creation.InputEscape;
        var purpose = item == null ? L.T("Sammle Filme, Serien und Sender für jeden Anlass.", "Collect movies, series and channels for any occasion.") : L.T("„" + item.DisplayName + "“ wird direkt hinzugefügt.", "“" + item.DisplayName + "” will be added right away.");
        Button cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close());
        StackPanel field = Ui.Stack(8, Ui.Text("Name", 13, Ui.TextSecondary, FontWeight.SemiBold), input, error);
        Quiet.Inputs(field, Ui.SurfaceRaised);
        dialog.Content = ModalFrame(dialog, "plus", Ui.TextPrimary, L.T("Neue Liste", "New list"), purpose, field, [cancel, save], () => dialog.Close());
        // Focus is requested once the window has opened, because before that the input is not yet
        // in a shown window.
        dialog.Opened += (_, _) => input.Focus();
        // The dialog's result is ignored; creating the list, and any follow-up, happens inside
        // ListCreation.
        await ShowModalAsync<object>(dialog);
    }

    /// <summary>
    /// Any value other than true for history shows the lists page; true builds the history page
    /// here.
    /// </summary>
    private void ShowSaved(bool history)
    {
        if (!history)
        {
            ShowLists();
            return;
        }

        HistoryPage view = new() { owner = this };
        WrapPanel cards = new();
        TextBlock count = Ui.Text("", 13, Ui.TextSecondary);
        TextBlock loading = Ui.Text(L.T("Deine gespeicherten Inhalte werden mit dem Katalog abgeglichen …", "Checking your saved items against the catalog …"), 14, Ui.TextSecondary);
        StackPanel empty = Quiet.Empty("clock",
            L.T("Hier beginnt dein nächster Filmabend.", "Your next movie night starts here."),
            L.T("Angesehene Titel erscheinen hier. Über das Kontextmenü kannst du sie wieder entfernen.", "Titles you have watched appear here. Use the context menu to remove them."),
            Ui.Button(L.T("Filme entdecken", "Discover movies"), null, "primary", view.ShowFilms));
        empty.Margin = new Thickness(0, 28);
        // The clear button starts hidden; HistoryPage gets it as `view.clear` together with the
        // other page parts.
        Button clear = Ui.Button(L.T("Verlauf leeren", "Clear history"), "remove", "glass", view.ClearHistory);
        clear.Name = "ClearHistory";
        clear.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        clear.IsVisible = false;
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        header.Children.Add(Ui.Stack(10, Ui.Text(L.T("Zuletzt angesehen", "Recently watched"), 36, Ui.TextPrimary, FontWeight.Bold), Ui.Text(L.T("Dein Verlauf. Jederzeit fortsetzen oder aufräumen.", "Your viewing history. Continue watching or clear it anytime."), 15, Ui.TextSecondary)));
        Grid.SetColumn(clear, 1);
        header.Children.Add(clear);
        // Refreshing, and holding a refresh back while focus is inside the page, are HistoryPage's.
        view.page = Ui.Stack(24, header);
        // Children are stacked below the header in this order: loading text, count, cards, empty
        // state.
        view.page.Children.Add(loading); view.page.Children.Add(count); view.page.Children.Add(cards); view.page.Children.Add(empty);
        (view.loading, view.count, view.cards, view.empty, view.clear) = (loading, count, cards, empty, clear);
        // Points the window's watch-state refresh at this page, so later RefreshWatchState calls
        // from other methods reach the history view.
        _watchRefresh = view.RefreshWhenIdle;
        // Keeps the refresh delegate on the page itself through Tag, where RefreshWatchState finds it.
        view.page.Tag = new Action(view.RefreshWhenIdle);
        // The first refresh runs before the focus and visual-tree handlers are attached.
        view.Refresh();
        view.page.LostFocus += view.FocusLeft;
        view.page.AttachedToVisualTree += view.Attached;
        view.page.DetachedFromVisualTree += view.Detached;
        view.page.Margin = new Thickness(48, 28, 48, 50);
        // Replaces whatever the body showed with this page inside a scroll viewer.
        _body.Content = Ui.Scroll(view.page);
    }

    /// <summary>
    /// Builds a titled horizontal row of controls. Its scrollbar is hidden and vertical scrolling
    /// is disabled, and the 48 px right padding leaves space after the last item.
    /// </summary>
    private Control Shelf(string title, IEnumerable<Control> items)
    {
        StackPanel row = Ui.Row(15);
        foreach (Control item in items) row.Children.Add(item);
        var scroll = new ScrollViewer { Content = row, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 48, 8) };
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 44, 0) };
        header.Children.Add(Quiet.RowTitle(title));
        // Gliding, the wheel and the buttons' enabled state are RowScroller's.
        RowScroller scroller = new() { scroll = scroll };
        // Tunnel routing lets the row take a horizontal wheel before the ScrollViewer handles it.
        scroll.AddHandler(InputElement.PointerWheelChangedEvent, scroller.Wheel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The arrow buttons call into the scroller, and are then handed back to it so it can
        // enable or disable them as the row scrolls.
        var previous = Ui.IconButton("back", L.T("Vorherige Titel", "Previous titles"), scroller.Previous);
        var next = Ui.IconButton("chevron-right", L.T("Weitere Titel", "More titles"), scroller.Next);
        (scroller.previous, scroller.next) = (previous, next);
        scroll.ScrollChanged += scroller.ScrollChanged;
        scroll.SizeChanged += scroller.SizeChanged;
        StackPanel navigation = Ui.Row(3, previous, next);
        Grid.SetColumn(navigation, 1);
        header.Children.Add(navigation);
        return Ui.Stack(10, header, scroll);
    }

    /// <summary>
    /// Clears the remembered live-browsing profile and starts a fresh LiveBrowseState.
    /// </summary>
    private void ResetLiveNavigation() { _liveBrowseProfile = null; _liveBrowseState = new LiveBrowseState(); }

    /// <summary>
    /// Builds the category selector button, a pinned-category chip rail and a hidden browser panel
    /// with search and list. It hands them to one SelectCategoryDialog and returns them along with
    /// open, close and refresh delegates. `current` and `choose` read and set the active category.
    /// </summary>
    private LiveCategoryPicker BuildLiveCategoryPicker(ProfileStore profile, IReadOnlyList<Category> categories, IReadOnlyDictionary<string, int> counts, Func<string> current, Action<string> choose)
    {
        // Total channels across all categories, e.g. counts of 10 and 5 give 15; an empty
        // dictionary gives 0.
        int total = counts.Values.Sum();
        TextBlock selectorTitle = Ui.Text("", 14, Ui.TextPrimary, FontWeight.SemiBold); selectorTitle.MaxLines = 1; selectorTitle.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        TextBlock selectorCount = Ui.Text("", 12, Ui.TextSecondary);
        Grid selectorContent = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        selectorContent.Children.Add(Ui.Stack(1, selectorTitle, selectorCount));
        var chevron = Ui.Icon("chevron-right", Ui.TextSecondary);
        Grid.SetColumn(chevron, 1);
        selectorContent.Children.Add(chevron);
        Button selector = new()
        {
            Name = "LiveCategoryButton",
            Content = selectorContent,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        selector.Classes.Add("live-category-selector");
        StackPanel shortcutRow = Ui.Row(6);
        ScrollViewer shortcuts = LiveKit.ChipRail(shortcutRow);
        shortcuts.Name = "LiveCategoryShortcuts";
        AutomationProperties.SetName(shortcuts, L.T("Angeheftete Kategorien", "Pinned categories"));
        TextBox search = new() { Name = "LiveCategorySearch", Watermark = L.T("Kategorie suchen …", "Search categories …") };
        AutomationProperties.SetName(search, L.T("Kategorie suchen", "Search categories"));
        Control field = Ui.SearchField(search);
        if (field is Border searchField)
        {
            // The new design uses translucent white for the field background and resting border.
            // The old design uses the surface brush and no visible border.
            IBrush rest = NavigationPreferences.NewDesign ? Brush.Parse("#1FFFFFFF") : Brushes.Transparent;
            searchField.Background = NavigationPreferences.NewDesign ? Brush.Parse("#12FFFFFF") : Ui.Surface;
            searchField.BorderBrush = rest;
            // Leaving the search box puts the border back to the resting brush.
            search.LostFocus += (_, _) => searchField.BorderBrush = rest;
        }
        ListBox list = new() { Name = "LiveCategoryList", Background = Brushes.Transparent, BorderThickness = new Thickness(0), AutoScrollToSelectedItem = true };
        list.Classes.Add("live-categories");
        AutomationProperties.SetName(list, L.T("Kategorien", "Categories"));
        TextBlock empty = Ui.Text(L.T("Keine Kategorie gefunden.", "No category found."), 13, Ui.TextSecondary);
        empty.IsVisible = false; empty.Margin = new Thickness(4, 12);
        // The back button's action is empty; closing is wired to its Click event further down.
        Button back = Ui.IconButton("back", L.T("Zurück zu den Sendern", "Back to channels"), () => { });
        back.Name = "LiveCategoryBack";
        StackPanel subHeader = Ui.Row(8, back, Ui.Text(L.T("Kategorien", "Categories"), 18, Ui.TextPrimary, FontWeight.Bold));
        // Starts hidden. Row 0 holds the back header, row 1 the search field, and row 2 is shared
        // by the list and the "no category" text.
        Grid browser = new() { Name = "LiveCategoryBrowser", RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 10, IsVisible = false, Background = Ui.Canvas };
        browser.Children.Add(subHeader);
        Grid.SetRow(field, 1); browser.Children.Add(field);
        Grid.SetRow(list, 2); browser.Children.Add(list);
        Grid.SetRow(empty, 2); browser.Children.Add(empty);
        // The browser's rows, keys, search and chips are SelectCategoryDialog's.
        SelectCategoryDialog dialog = new() { owner = this, profile = profile, categories = categories, counts = counts, current = current, choose = choose, total = total, selector = selector, selectorTitle = selectorTitle, selectorCount = selectorCount, shortcutRow = shortcutRow, shortcuts = shortcuts, search = search, field = field as Border, list = list, empty = empty, browser = browser, entries = [] };
        list.ItemTemplate = new FuncDataTemplate<LiveCategoryEntry>(dialog.Template);
        // Containers for header entries are disabled and unfocusable, so arrow keys and clicks
        // pass over section headings.
        list.ContainerPrepared += (_, e) =>
        {
            bool header = e.Container.DataContext is LiveCategoryEntry { Row: LiveCategoryRow.Header };
            e.Container.IsEnabled = !header;
            e.Container.Focusable = !header;
        };
        // The selector toggles the browser: it closes when the browser is visible and opens it
        // otherwise.
        selector.Click += (_, _) => { if (browser.IsVisible) CloseBrowser(); else OpenBrowser(); };
        back.Click += (_, _) => CloseBrowser();
        // Search input rebuilds the entries through Ui.Debounce instead of on every keystroke.
        Ui.Debounce(search, browser, RebuildEntries);
        search.KeyDown += dialog.SearchKey;
        list.KeyDown += dialog.ListKey;
        // Registered with handledEventsToo, so pointer releases still arrive after the ListBox has
        // handled them itself.
        list.AddHandler(InputElement.PointerReleasedEvent, dialog.ListPointerReleased, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        browser.KeyDown += dialog.BrowserKey;
        // Runs once before returning so the selector shows the saved category right away.
        Refresh();
        return new LiveCategoryPicker { Selector = selector, Shortcuts = shortcuts, Browser = browser, Refresh = Refresh, Open = OpenBrowser, Close = CloseBrowser };

        // These local functions forward to the dialog and are the delegates handed out in the
        // returned picker.
        void OpenBrowser() => dialog.Open();
        void CloseBrowser() => dialog.Close();
        void RebuildEntries() => dialog.RefreshEntries();
        void Refresh() => dialog.RefreshSaved();
    }
    /// <summary>
    /// "favorites" is a fixed id with a localized name; an unknown list id gives an empty string.
    /// </summary>
    private static string ChannelListTitle(ProfileStore profile, string listId) => listId == "favorites" ? L.T("Favoriten", "Favorites") : profile.ChannelList(listId)?.Name ?? "";

    /// <summary>
    /// A null `rename` means create; `add` names a channel to put into the new list. Returns the
    /// created or renamed list, or null if nothing was saved.
    /// </summary>
    private async Task<ChannelList?> ChannelListDialogAsync(ChannelList? rename = null, CatalogItem? add = null)
    {
        ProfileStore profile = _profile;
        string title = rename == null ? L.T("Neue Senderliste", "New channel list") : L.T("Senderliste umbenennen", "Rename channel list");
        Window dialog = ModalWindow(title, 480);
        // When renaming, the box starts with the current name; names are capped at 40 characters.
        TextBox input = new() { Name = "ChannelListName", Text = rename?.Name ?? "", Watermark = L.T("Zum Beispiel: Sport", "For example: Sports"), MaxLength = 40, FontSize = 16, MinHeight = 50 };
        AutomationProperties.SetName(input, L.T("Name der Senderliste", "Channel list name"));
        TextBlock error = Ui.Text("", 13, Quiet.Error); error.IsVisible = false;
        // Label order: renaming gives "Save", otherwise it depends on whether a channel is being
        // added; the icon is "check" only when renaming.
        Button save = ModalButton(rename != null ? L.T("Speichern", "Save") : add == null ? L.T("Liste erstellen", "Create list") : L.T("Erstellen & hinzufügen", "Create & add"), rename == null ? "plus" : "check", "primary", () => { });
        save.Name = "ChannelListSave";
        // Saving, Enter and Escape are CreateChannelListDialog's.
        CreateChannelListDialog form = new(input, error, save, rename, profile, add, dialog, this);
        save.Click += form.Submit;
        input.KeyDown += form.InputKey;
        dialog.KeyDown += form.WindowKey;
        string purpose = rename != null
            ? L.T("Der neue Name erscheint sofort in Live TV.", "The new name shows up in Live TV right away.")
            : add == null
                ? L.T("Stelle Sender für jeden Anlass zusammen – Sport, Nachrichten oder Kinder. Sortieren kannst du sie per Ziehen.", "Put together channels for any occasion – sports, news or kids. Drag them into any order.")
                : L.T("„" + add.DisplayName + "“ wird direkt hinzugefügt.", "“" + add.DisplayName + "” will be added right away.");
        Button cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close());
        StackPanel field = Ui.Stack(8, Ui.Text("Name", 13, Ui.TextSecondary, FontWeight.SemiBold), input, error);
        Quiet.Inputs(field, Ui.SurfaceRaised);
        dialog.Content = ModalFrame(dialog, rename == null ? "list" : "edit", Ui.TextPrimary, title, purpose, field, [cancel, save], () => dialog.Close());
        dialog.Opened += (_, _) => input.Focus();
        await ShowModalAsync<object>(dialog);
        // The result is read from the form after the dialog closes, since the form's submit
        // handler does the saving.
        ChannelList? result = form.Result;
        // Refresh and notification are skipped if nothing was saved or the profile changed. The
        // result is still returned either way.
        if (result != null && ReferenceEquals(profile, _profile))
        {
            RefreshWatchState();
            // The message follows the same three cases as the save label: renamed, created with a
            // channel, or created empty.
            Notify(rename != null ? L.T("Senderliste heißt jetzt „" + result.Name + "“.", "Channel list renamed to “" + result.Name + "”.") : add != null ? L.T($"„{add.DisplayName}“ ist in der neuen Liste „{result.Name}“.", $"“{add.DisplayName}” is in the new list “{result.Name}”.") : L.T("„" + result.Name + "“ ist bereit. Füge Sender per Rechtsklick hinzu.", "“" + result.Name + "” is ready. Add channels with a right-click."));
        }
        return result;
    }
}
