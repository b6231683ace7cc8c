namespace BriroRa.Desktop;

using BriroRa.Core;
using Avalonia.Controls.Templates;

public sealed partial class MainWindow
{
    private async Task ClearHistoryAsync()
    {
        ProfileStore profile = _profile;
        // Progress can hold several entries that share one item key. Counting distinct keys gives
        // the number of titles named in the dialog, not the number of progress records.
        int count = profile.Data.Progress.Values.Select(progress => progress.Item.Key).Distinct().Count();
        // With nothing to clear, no dialog is shown at all.
        if (count == 0) return;
        Window dialog = ModalWindow(L.T("Verlauf leeren", "Clear history"), 460);
        Button cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
        cancel.IsCancel = true;
        // Cancel is both the Escape and the Enter button, so pressing Enter never wipes the
        // history by accident.
        cancel.IsDefault = true;
        Button clear = ModalButton(L.T("Alles leeren", "Clear all"), "remove", "primary", () => dialog.Close(true));
        clear.Name = "ConfirmClearHistory";
        var entries = count == 1 ? L.T("1 Titel", "1 title") : L.T(count.ToString("N0", L.Culture) + " Titel", count.ToString("N0", L.Culture) + " titles");
        dialog.Content = ModalFrame(dialog, "remove", Quiet.Error, L.T("Gesamten Verlauf leeren?", "Clear your entire history?"), L.T(entries + " und der gespeicherte Fortschritt werden entfernt. Auch „Weiterschauen“ auf der Startseite wird geleert. Listen und Favoriten bleiben erhalten.", entries + " and their saved progress will be removed. Continue watching on Home is cleared too. Lists and favorites are kept."), null, [cancel, clear], () => dialog.Close(false));
        // The profile is captured before the dialog opens. If the user switched profiles while it
        // was open, the clear is dropped so it never lands on the newly active profile.
        if (!await ShowModalAsync<bool>(dialog) || !ReferenceEquals(profile, _profile)) return;
        HistoryClear cleared = await profile.ClearHistoryWithUndoAsync();
        // The clear itself is awaited, so the profile check is repeated before touching the UI of
        // a possibly different profile.
        if (!ReferenceEquals(profile, _profile)) return;
        RefreshWatchState();
        // The undo closure keeps the captured profile and the cleared snapshot. It restores only
        // while that same profile is still active; otherwise it does nothing.
        NotifyUndo(L.T("Verlauf geleert.", "History cleared."), async () => { if (ReferenceEquals(profile, _profile)) { await profile.RestoreClearedHistoryAsync(cleared); RefreshWatchState(); } });
    }

    private async Task SetContinueHiddenAsync(CatalogItem item, bool hidden)
    {
        ProfileStore profile = _profile;
        // The prior hidden state is read before the change so undo restores exactly that state
        // rather than blindly inverting the new one.
        bool previous = profile.IsContinueWatchingHidden(item);
        await profile.SetContinueWatchingHiddenAsync(item, hidden);
        // The store is updated even if the profile changed meanwhile. Only the UI refresh and the
        // undo offer are skipped.
        if (!ReferenceEquals(profile, _profile)) return;
        RefreshWatchState();
        NotifyUndo(hidden ? L.T("Aus Weiterschauen ausgeblendet. Dein Fortschritt bleibt gespeichert.", "Hidden from Continue watching. Your progress is still saved.") : L.T("In Weiterschauen wieder eingeblendet.", "Shown in Continue watching again."), async () =>
        {
            if (!ReferenceEquals(profile, _profile)) return;
            await profile.SetContinueWatchingHiddenAsync(item, previous);
            RefreshWatchState();
        });
    }

    private async Task CreateListDialogAsync(CatalogItem? item = null)
    {
        MainWindow window = this;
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
        Button save = ModalButton(item == null ? L.T("Liste erstellen", "Create list") : L.T("Erstellen & hinzufügen", "Create & add"), "plus", "primary", () => { });
        save.Click += (_, _) =>
        {
            var name = input.Text?.Trim() ?? "";
            // Duplicates are matched on the trimmed name, ignoring case under the current culture,
            // so "Movie Night" and " movie night" count as one list.
            if (profile.Lists.Any(candidate => string.Equals(candidate.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            { error.Text = L.T("Diese Liste ist schon vorhanden.", "This list already exists."); error.IsVisible = true; return; }
            // After the duplicate check passes, the list is created from the untrimmed text, while
            // the check itself used the trimmed name.
            CatalogList list = profile.CreateList(input.Text ?? "");
            if (item == null) { dialog.Close(); ShowLists(); window.Notify(L.T("„" + list.Name + "“ ist bereit. Füge Filme oder Serien per Rechtsklick hinzu.", "“" + list.Name + "” is ready. Add movies or series with a right-click.")); return; }
            // When an item is given, closing the dialog and adding the item are handed to
            // SaveInListAsync instead of closing here.
            _ = SaveInListAsync(dialog, item, list.Id);
        };
        input.KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Enter) save.Command?.Execute(save.CommandParameter); };
        dialog.KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Enter) save.Command?.Execute(save.CommandParameter); };
        var purpose = item == null ? L.T("Sammle Filme, Serien und Sender für jeden Anlass.", "Collect movies, series and channels for any occasion.") : L.T("„" + item.DisplayName + "“ wird direkt hinzugefügt.", "“" + item.DisplayName + "” will be added right away.");
        Button cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close());
        StackPanel field = Ui.Stack(8, Ui.Text("Name", 13, Ui.TextSecondary, FontWeight.SemiBold), input, error);
        Quiet.Inputs(field, Ui.SurfaceRaised);
        dialog.Content = ModalFrame(dialog, "plus", Ui.TextPrimary, L.T("Neue Liste", "New list"), purpose, field, [cancel, save], () => dialog.Close());
        dialog.Opened += (_, _) => input.Focus();
        await ShowModalAsync<object>(dialog);
    }

    private void ShowSaved(bool history)
    {
        if (!history)
        {
            ShowLists();
            return;
        }

        WrapPanel cards = new();
        TextBlock count = Ui.Text("", 13, Ui.TextSecondary);
        TextBlock loading = Ui.Text(L.T("Deine gespeicherten Inhalte werden mit dem Katalog abgeglichen …", "Checking your saved items against the catalog …"), 14, Ui.TextSecondary);
        Grid empty = Quiet.Empty("clock",
            L.T("Hier beginnt dein nächster Filmabend.", "Your next movie night starts here."),
            L.T("Angesehene Titel erscheinen hier. Über das Kontextmenü kannst du sie wieder entfernen.", "Titles you have watched appear here. Use the context menu to remove them."),
            Ui.Button(L.T("Filme entdecken", "Discover movies"), null, "primary", () => ShowLibrary(MediaType.Movie)));
        empty.Margin = new Thickness(0, 28);
        Button clear = Ui.Button(L.T("Verlauf leeren", "Clear history"), "remove", "glass", () => { _ = ClearHistoryAsync(); });
        clear.Name = "ClearHistory";
        clear.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        clear.IsVisible = false;
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        header.Children.Add(Ui.Stack(10, Ui.Text(L.T("Zuletzt angesehen", "Recently watched"), 36, Ui.TextPrimary, FontWeight.Bold), Ui.Text(L.T("Dein Verlauf. Jederzeit fortsetzen oder aufräumen.", "Your viewing history. Continue watching or clear it anytime."), 15, Ui.TextSecondary)));
        Grid.SetColumn(clear, 1);
        header.Children.Add(clear);
        StackPanel page = Ui.Stack(24, header);
        page.Children.Add(loading); page.Children.Add(count); page.Children.Add(cards); page.Children.Add(empty);
        // Guards against overlapping runs, since Refresh awaits the feed and can be triggered
        // again from several places before the first run finishes.
        bool updating = false;
        Action? refreshAction = null;
        async void Refresh()
        {
            if (updating) return;
            updating = true;
            try
            {
                // Reads the current _profile on every run rather than a captured one, so after a
                // profile switch the page shows the new profile's history.
                ContinueWatchingFeed feed = await _profile.ContinueWatchingFeedAsync();
                IReadOnlyList<CatalogItem> items = feed.Items;
                ReplaceChildren(cards, items.Select(Portrait));
                // "Active" means titles with unfinished progress that are still visible in
                // Continue watching. Hidden or completed titles count only toward the total.
                int continueWatchingCount = items.Count(item => _profile.Progress(item) is { Completed: false } && _profile.IsContinueWatchingVisible(item));
                // When some saved titles are missing from the loaded catalogs, the active count is
                // left out and a still-loading hint is shown instead.
                count.Text = feed.MissingInLoadedCatalogs == 0
                    ? L.T(Ui.Counted(items.Count, "Titel gesamt", "Titel gesamt") + Ui.Counted(continueWatchingCount, " · ", "") + Ui.Counted(continueWatchingCount, "1 aktiv", "aktive"), Ui.Counted(items.Count, "title", "titles") + " total" + Ui.Counted(continueWatchingCount, " · ", "") + Ui.Counted(continueWatchingCount, "1 active", "active"))
                    : L.T(Ui.Counted(items.Count, "Titel gesamt", "Titel gesamt") + " · Die Suche und „Fortsetzen“ laufen noch. Prüfe oder aktualisiere deine Inhalte.", Ui.Counted(items.Count, "title", "titles") + " total · Search and “Continue” are still running. Check or refresh your sources.");
                // The clear button depends on the whole catalog total, not just the resolved
                // items, so history can be cleared even when none of it is currently matched.
                clear.IsVisible = feed.TotalCatalogItems > 0;
                // The empty state is first hidden together with the loading text, then shown again
                // only when the feed came back empty.
                loading.IsVisible = empty.IsVisible = false;
                cards.IsVisible = count.IsVisible = true;
                empty.IsVisible = items.Count == 0;
            }
            finally { updating = false; }
        }
        refreshAction = Refresh;
        // Publishes this page's refresh through _watchRefresh so later watch-state changes can
        // re-run it while the page is showing.
        _watchRefresh = Refresh;
        // Keeps the refresh delegate on the page itself through Tag.
        page.Tag = refreshAction;
        Refresh();
        bool attached = false;
        bool backgroundRefreshPending = false;
        // Unregisters only if this page's refresh is still the published one, so a newer page's
        // hook is not removed. The busy flag is reset so a later run is not blocked.
        page.LostFocus += (sender, _) => { if (sender is Visual visual && !visual.IsKeyboardFocusWithin && _watchRefresh == refreshAction) { updating = false; _watchRefresh = null; } };
        // A refresh that was postponed while the page was off screen runs as soon as it is
        // attached again. Missing catalogs then load in the background. Their callback refreshes
        // only while this page is still the body's child and still attached.
        page.AttachedToVisualTree += (_, _) => { attached = true; if (backgroundRefreshPending) { updating = false; Refresh(); backgroundRefreshPending = false; } _ = LoadMissingHistoryCatalogsAsync(p => ReferenceEquals(page, _body.Presenter?.Child), () => { updating = false; Refresh(); backgroundRefreshPending = false; }, () => attached); };
        // Clears the busy flag on detach so an interrupted run cannot leave the page unable to
        // refresh.
        page.DetachedFromVisualTree += (_, _) => { attached = false; updating = false; };
        page.Margin = new Thickness(48, 28, 48, 50);
        _body.Content = Ui.Scroll(page);
    }

    private Control Shelf(string title, IEnumerable<Control> items)
    {
        StackPanel row = Ui.Row(15);
        foreach (Control item in items) row.Children.Add(item);
        var scroll = new ScrollViewer { Content = row, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 48, 8) };
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 44, 0) };
        header.Children.Add(Quiet.RowTitle(title));
        double? glide = null;
        double glideTarget = 0;
        // Tunnel routing records the offset before the ScrollViewer handles the wheel, so a button
        // glide restarts from wherever the wheel left the row.
        scroll.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => { glide = glideTarget = scroll.Offset.X; }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        var previous = Ui.IconButton("back", L.T("Vorherige Titel", "Previous titles"), () => Go(-1));
        var next = Ui.IconButton("chevron-right", L.T("Weitere Titel", "More titles"), () => Go(1));
        scroll.ScrollChanged += (_, _) => Update();
        scroll.SizeChanged += (_, _) => Update();
        StackPanel navigation = Ui.Row(3, previous, next);
        Grid.SetColumn(navigation, 1);
        header.Children.Add(navigation);
        return Ui.Stack(10, header, scroll);
    }

    private void ResetLiveNavigation() { _liveBrowseProfile = null; _liveBrowseState = new LiveBrowseState(); }

    private LiveCategoryPicker BuildLiveCategoryPicker(ProfileStore profile, IReadOnlyList<Category> categories, IReadOnlyDictionary<string, int> counts, Func<string> current, Action<string> choose)
    {
        // The grand total over all categories is passed to every row, so each row can be shown
        // relative to all channels.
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
        HorizontalScrollViewer shortcuts = LiveKit.ChipRail(shortcutRow);
        shortcuts.Name = "LiveCategoryShortcuts";
        AutomationProperties.SetName(shortcuts, L.T("Angeheftete Kategorien", "Pinned categories"));
        TextBox search = new() { Name = "LiveCategorySearch", Watermark = L.T("Kategorie suchen …", "Search categories …") };
        AutomationProperties.SetName(search, L.T("Kategorie suchen", "Search categories"));
        Control field = Ui.SearchField(search);
        if (field is Border searchField)
        {
            // Both brushes depend on the design flag. Focus loss resets the border to the resting
            // brush.
            IBrush rest = NavigationPreferences.NewDesign ? Brush.Parse("#1FFFFFFF") : Brushes.Transparent;
            searchField.Background = NavigationPreferences.NewDesign ? Brush.Parse("#12FFFFFF") : Ui.Surface;
            searchField.BorderBrush = rest;
            search.LostFocus += (_, _) => searchField.BorderBrush = rest;
        }
        ListBox list = new() { Name = "LiveCategoryList", Background = Brushes.Transparent, BorderThickness = new Thickness(0), AutoScrollToSelectedItem = true };
        list.Classes.Add("live-categories");
        AutomationProperties.SetName(list, L.T("Kategorien", "Categories"));
        TextBlock empty = Ui.Text(L.T("Keine Kategorie gefunden.", "No category found."), 13, Ui.TextSecondary);
        empty.IsVisible = false; empty.Margin = new Thickness(4, 12);
        Button back = Ui.IconButton("back", L.T("Zurück zu den Sendern", "Back to channels"), () => { });
        back.Name = "LiveCategoryBack";
        StackPanel subHeader = Ui.Row(8, back, Ui.Text(L.T("Kategorien", "Categories"), 18, Ui.TextPrimary, FontWeight.Bold));
        Grid browser = new() { Name = "LiveCategoryBrowser", RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 10, IsVisible = false, Background = Ui.Canvas };
        browser.Children.Add(subHeader);
        Grid.SetRow(field, 1); browser.Children.Add(field);
        Grid.SetRow(list, 2); browser.Children.Add(list);
        Grid.SetRow(empty, 2); browser.Children.Add(empty);
        LiveCategoryEntry[] entries = [];
        list.ItemTemplate = new FuncDataTemplate<LiveCategoryEntry>((entry, _) =>
        {
            Grid row = LiveKit.CategoryRow(entry!, total);
            var pin = NavigationPreferences.IsPinned("live", entry!.Value) ? Ui.Icon("pin-active", Ui.Accent) : null;
            if (pin != null) { pin.Margin = new Thickness(0, 0, 10, 0); Grid.SetColumn(pin, 1); row.Children.Add(pin); }
            return row;
        });
        list.ContainerPrepared += (_, e) =>
        {
            // Header rows are disabled and not focusable, so they can be neither clicked nor
            // reached with the keyboard.
            bool header = (e.Container as Control)?.DataContext is LiveCategoryEntry { Row: LiveCategoryRow.Header } entry;
            e.Container.IsEnabled = !header;
            e.Container.Focusable = !header;
        };
        object? returnFocus = null;
        selector.Click += (_, _) => { if (browser.IsVisible) CloseBrowser(); else OpenBrowser(); };
        back.Click += (_, _) => CloseBrowser();
        Ui.Debounce(search, browser, RebuildEntries);
        // Down from the search box moves focus into the list and selects the first selectable
        // entry, so the keyboard never has to tab across.
        search.KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Down) { list.Focus(); Select(1); args.Handled = true; } };
        list.KeyDown += (_, args) =>
        {
            // Enter with nothing selected activates the first non-header entry.
            if (args.Key == Avalonia.Input.Key.Enter) Activate(list.SelectedItem ?? entries.FirstOrDefault(entry => !entry.IsHeader));
            else if (args.Key is Avalonia.Input.Key.Down or Avalonia.Input.Key.Up) { Select(args.Key == Avalonia.Input.Key.Down ? 1 : -1); args.Handled = true; }
        };
        // Registered with handledEventsToo set to true, because the ListBoxItem already handles
        // pointer release. Otherwise clicks would not activate.
        list.AddHandler(InputElement.PointerReleasedEvent, (_, args) =>
        {
            // A click on the bare presenter, outside any row, selects the next entry without
            // activating it.
            if (args.Source is ItemsPresenter) { Select(1, false); args.Handled = true; return; }
            // Walks up from the clicked element to its ListBoxItem, because the click source is
            // usually a child inside the row template.
            for (Control? current = (Control?)args.Source; current != null; current = current.Parent as Control)
                if (current is ListBoxItem { DataContext: LiveCategoryEntry entry } && !entry.IsHeader) { list.SelectedItem = entry; Activate(entry); break; }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        browser.KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Escape) { CloseBrowser(); args.Handled = true; } };
        Refresh();
        return new LiveCategoryPicker { Selector = selector, Shortcuts = shortcuts, Browser = browser, Refresh = Refresh, Open = OpenBrowser, Close = CloseBrowser };
    }
    /// <summary>
    /// "favorites" is a fixed id with its own localized name. An unknown list id yields an empty
    /// title.
    /// </summary>
    private static string ChannelListTitle(ProfileStore profile, string listId) => listId == "favorites" ? L.T("Favoriten", "Favorites") : profile.ChannelList(listId)?.Name ?? "";

    private async Task<ChannelList?> ChannelListDialogAsync(ChannelList? rename = null, CatalogItem? add = null)
    {
        ProfileStore profile = _profile;
        string title = rename == null ? L.T("Neue Senderliste", "New channel list") : L.T("Senderliste umbenennen", "Rename channel list");
        Window dialog = ModalWindow(title, 480); ChannelList? result = null;
        TextBox input = new() { Name = "ChannelListName", Text = rename?.Name ?? "", Watermark = L.T("Zum Beispiel: Sport", "For example: Sports"), MaxLength = 40, FontSize = 16, MinHeight = 50 };
        AutomationProperties.SetName(input, L.T("Name der Senderliste", "Channel list name"));
        TextBlock error = Ui.Text("", 13, Quiet.Error); error.IsVisible = false;
        Button save = ModalButton(rename != null ? L.T("Speichern", "Save") : add == null ? L.T("Liste erstellen", "Create list") : L.T("Erstellen & hinzufügen", "Create & add"), rename == null ? "plus" : "check", "primary", () => { });
        save.Name = "ChannelListSave";
        save.Click += (_, _) =>
        {
            string name = input.Text?.Trim() ?? "";
            // When adding, only custom channel lists are checked for clashes. Otherwise all lists
            // are checked, leaving out the list being renamed so it can keep its own name.
            var duplicate = add != null
                ? profile.CustomChannelLists().FirstOrDefault(list => string.Equals(list.Name, name, StringComparison.CurrentCultureIgnoreCase))
                : profile.ChannelLists.FirstOrDefault(list => string.Equals(list.Name, name, StringComparison.CurrentCultureIgnoreCase) && !ReferenceEquals(list, rename));
            if (duplicate != null) { error.Text = L.T("Diese Senderliste ist schon vorhanden.", "This channel list already exists."); error.IsVisible = true; return; }
            // Creation and renaming both receive the untrimmed text, while the duplicate check
            // used the trimmed name.
            ChannelList saved = rename == null ? profile.CreateChannelList(input.Text ?? "") : profile.RenameChannelList(rename, input.Text ?? "");
            // In the add path the dialog is handed to SaveAddedChannelListAsync and result stays
            // unset here.
            if (add != null) { _ = SaveAddedChannelListAsync(dialog, add, saved); return; }
            result = saved; dialog.Close();
        };
        input.KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Enter) save.Command?.Execute(save.CommandParameter); };
        dialog.KeyDown += (_, args) => { if (args.Key == Avalonia.Input.Key.Enter) save.Command?.Execute(save.CommandParameter); };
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
        // The refresh and notice run only when a list was created or renamed and the same profile
        // is still active after the dialog closes.
        if (result != null && ReferenceEquals(profile, _profile))
        {
            RefreshWatchState();
            Notify(rename != null ? L.T("Senderliste heißt jetzt „" + result.Name + "“.", "Channel list renamed to “" + result.Name + "”.") : add != null ? L.T($"„{add.DisplayName}“ ist in der neuen Liste „{result.Name}“.", $"“{add.DisplayName}” is in the new list “{result.Name}”.") : L.T("„" + result.Name + "“ ist bereit. Füge Sender per Rechtsklick hinzu.", "“" + result.Name + "” is ready. Add channels with a right-click."));
        }
        return result;
    }
}
