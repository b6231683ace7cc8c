/*
 * Adds three features to the main window: endpoint health probing, a confirmation step before
 * quitting, and a Ctrl+K quick-access palette. Health checks share one task, so overlapping
 * callers join the same probe; results are stored per server address, and listeners are told when
 * checking starts and when it ends. Closing cancels the first close request, asks the user, ends
 * playback, downloads and presence, and then closes again with _shuttingDown set so the second
 * request passes. The palette indexes catalog items on a background thread and caches that index
 * by the identity of the catalog and category objects. It merges the index with fixed page and
 * action commands and renders grouped rows; local closures share the row list, the selected index
 * and a pending cancellation source.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Raised directly on the calling thread when probing begins, and posted to the UI thread when
    /// probing ends.
    /// </summary>
    internal event Action? EndpointHealthChanged;
    internal bool EndpointHealthChecking => _healthChecking;
    /// <summary>
    /// Returns an already completed task before any check has been started, so awaiting it never
    /// blocks.
    /// </summary>
    internal Task EndpointHealthReady => _healthCheck ?? Task.CompletedTask;
    internal IReadOnlyList<ProviderEndpoint> ProviderEndpoints => IsCustomProvider ? _config.Endpoints() : _defaultEndpoints;

    /// <summary>
    /// Joins a check that is still running. Otherwise, unless forced, it reuses a check that began
    /// less than two minutes ago. The timestamp is taken at the start, so a check started at 10:00
    /// that finished at 10:01 is returned again at 10:01:30, and a new probe starts at 10:02.
    /// </summary>
    internal Task CheckEndpointsAsync(bool force = false)
    {
        if (_healthCheck is { IsCompleted: false }) return _healthCheck;
        if (!force && _healthCheck is not null && DateTimeOffset.UtcNow - _healthCheckedAt < TimeSpan.FromMinutes(2)) return _healthCheck;
        _healthCheckedAt = DateTimeOffset.UtcNow;
        return _healthCheck = ProbeEndpointsAsync();
    }

    /// <summary>
    /// Measures every known address concurrently and replaces the matching entries in
    /// _endpointHealth; addresses that are not probed keep their old entries.
    /// </summary>
    async Task ProbeEndpointsAsync()
    {
        // The bundled servers remain measured too, so a custom provider can never
        // hide a bundled endpoint that works better.
        var custom = IsCustomProvider;
        // Addresses are deduplicated case-insensitively, so "HOST" and "host" from the custom and
        // bundled lists are probed once.
        var addresses = ProviderEndpoints.SelectMany(e => e.Addresses).Concat(_defaultEndpoints.SelectMany(e => e.Addresses)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Set before the first await, so listeners see the checking state before any network work
        // starts.
        _healthChecking = true; EndpointHealthChanged?.Invoke();
        try
        {
            // Each probe gets six seconds. The last flag is true for every address with the
            // bundled provider, and only for bundled addresses with a custom one. Because WhenAll
            // fails if any probe throws, a single failure stores no results at all for that round.
            var probes = await Task.WhenAll(addresses.Select(address =>
                XcClient.ProbeAsync(_probeHttp, address, TimeSpan.FromSeconds(6), !custom || _defaultEndpoints.Any(e => e.Addresses.Contains(address, StringComparer.OrdinalIgnoreCase)))));
            // During shutdown the results are dropped, but the finally block still clears the
            // checking flag.
            if (_shuttingDown) return;
            foreach (var probe in probes) _endpointHealth[probe.Server] = probe;
        }
        catch (Exception ex) { Diagnostics.Record("endpoint-health", ex); }
        finally { _healthChecking = false; if (!_shuttingDown) Dispatcher.UIThread.Post(() => EndpointHealthChanged?.Invoke()); }
    }

    /// <summary>
    /// Trailing slashes are trimmed from the query before the lookup; an address that was never
    /// probed yields null.
    /// </summary>
    internal EndpointProbe? Health(string address) => _endpointHealth.GetValueOrDefault(address.TrimEnd('/'));

    /// <summary>
    /// async void because it is an event handler. e.Cancel must be set before the first await,
    /// since the window reads it as soon as this method returns at that await.
    /// </summary>
    async void OnCloseRequested(object? sender, WindowClosingEventArgs e)
    {
        // The Close() call at the end re-enters this handler with the flag already set, so that
        // close goes through uncancelled.
        if (_shuttingDown) return;
        // The operating system is already ending the session. Prompting here worsens
        // shutdown by adding UI work; only normal close actions ask.
        if (e.CloseReason is WindowCloseReason.OSShutdown)
        {
            // Left uncancelled, so the window closes straight away; the flag also makes any later
            // close request pass.
            _shuttingDown = true;
            return;
        }
        e.Cancel = true;
        // A close request can arrive from the title bar while the custom chrome button is
        // already waiting for its answer. Reusing that dialog prevents a second instance;
        // CloseReason preserves OS and deliberate shutdown paths.
        if (_closePending)
        {
            ExitDialog?.Activate();
            return;
        }
        _closePending = true;
        try
        {
            var dialog = ModalWindow(L.T("RALDEZA Play beenden", "Quit RALDEZA Play"), 480);
            ExitDialog = dialog;
            var cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
            // The Cancel button is both the cancel and the default button, so Esc and Enter both
            // dismiss the dialog without quitting.
            cancel.IsCancel = true; cancel.IsDefault = true;
            var quit = ModalButton(L.T("Beenden", "Quit"), "power", "primary", () => dialog.Close(true));
            var message = _player is null
                ? L.T("Deine Listen, dein Verlauf und deine Anmeldung bleiben gespeichert.", "Your lists, history and sign-in stay saved.")
                : L.T("Die laufende Wiedergabe wird beendet. Dein Fortschritt wird gespeichert.", "Your current playback will stop. Your progress is saved.");
            if (_downloads?.HasPending == true)
                message += " " + L.T("Laufende Downloads werden pausiert und lassen sich beim nächsten Start fortsetzen.", "Running downloads pause and can be resumed at the next start.");
            dialog.Content = ModalFrame(dialog, "power", Ui.Action, L.T("RALDEZA Play beenden?", "Quit RALDEZA Play?"), message, null, [cancel, quit], () => dialog.Close(false));
            dialog.Opened += (_, _) => cancel.Focus();
            // A false result (Cancel, or the frame's close action) keeps the window open; the
            // finally block still clears the pending state.
            if (!await this.ShowModalAsync<bool>(dialog)) return;
            // Playback, the download session and presence are ended before the window closes.
            var current = _player;
            // Steps run in order and each one is awaited. If one throws, the catch below reports
            // it and the window stays open because _shuttingDown was not yet set.
            if (current is not null) await current.ClosePlaybackAsync();
            await StopDownloadSessionAsync();
            await EndPresenceAsync(false);
            // Must be set before Close(), so the re-entered handler returns at its first check.
            _shuttingDown = true;
            Close();
        }
        catch (Exception ex)
        {
            Diagnostics.Record("close", ex);
            Notify(L.T("Die App konnte nicht geschlossen werden. Bitte erneut versuchen.", "The app could not be closed. Please try again."));
        }
        finally { ExitDialog = null; _closePending = false; }
    }

    // ---- Command palette ------------------------------------------------------------------
    // Ctrl+K opens a modal with one freely typeable query field that matches every
    // channel, movie and series, next to the page and action shortcuts.
    void InitializeCommandPalette() => AddHandler(KeyDownEvent, (_, e) =>
    {
        // Tunnel routing lets the window see Ctrl+K before a focused text box can consume it. The
        // key counts as handled only when the palette actually opened or closed.
        if (e.Key == Key.K && e.KeyModifiers == KeyModifiers.Control && ShowCommandPalette()) e.Handled = true;
    }, RoutingStrategies.Tunnel);

    // Category trees are captured atomically with their item lists: opening another
    // group can replace both the catalog and its tree, and a cached index must be
    // rebuilt rather than holding stale folder structure.
    Task<PaletteEntry[]> PaletteIndex()
    {
        // The cache key holds six references: the item list and the category tree for each of the
        // three kinds. Missing entries are null, and null matches null under reference comparison.
        MediaKind[] kinds = [MediaKind.Live, MediaKind.Movie, MediaKind.Series];
        var source = new List<object>();
        source.AddRange(kinds.Select(k => _catalog.GetValueOrDefault(k)!));
        source.AddRange(kinds.Select(k => _categories.GetValueOrDefault(k)!));
        var key = source.ToArray();
        // A cached index is reused while it is still running or has succeeded, as long as every
        // one of the six references is identical; a faulted index is always rebuilt.
        if (_paletteIndex is { IsFaulted: false } &&
            _paletteSource is not null &&
            key.AsSpan().SequenceEqual(_paletteSource, ReferenceEqualityComparer.Instance))
            return _paletteIndex;
        // The snapshot is taken on the calling thread, so the background job never reads the
        // dictionaries; a missing catalog becomes an empty list.
        var snapshot = kinds.Select(k => (Kind: k, Items: _catalog.GetValueOrDefault(k) ?? [],
            Categories: _categories.GetValueOrDefault(k))).ToArray();
        _paletteSource = key;
        return _paletteIndex = Task.Run(() => snapshot.SelectMany(s =>
            PaletteSearch.Index(s.Kind, s.Items, s.Categories)).ToArray());
    }

    PaletteEntry[] PaletteCommands()
    {
        // The search text folds the title together with German and English aliases, so either
        // language matches whatever the UI language is.
        PaletteEntry Page(string route, string title, string icon, string aliases) => new(
            PaletteSection.Navigation, title, "", PaletteSearch.Fold(title + " " + aliases),
            icon, null, () => NavigateAsync(route), false);
        PaletteEntry Action(string title, string icon, string aliases, Func<Task> run) => new(
            PaletteSection.Actions, title, "", PaletteSearch.Fold(title + " " + aliases), icon, null, run);
        return
        [
            Page("Start", L.T("Startseite", "Home"), "home", "start home startseite"),
            Page("Live TV", "Live TV", "tv", "live fernsehen sender channels"),
            Page("Filme", L.T("Filme", "Movies"), "episodes", "filme movies kino"),
            Page("Serien", L.T("Serien", "Series"), "episodes", "serien series shows"),
            Page("Meine Listen", L.T("Meine Listen", "My lists"), "heart", "meine listen my lists favoriten favorites merkliste watchlist"),
            Page("Verlauf", L.T("Verlauf", "History"), "clock", "verlauf history zuletzt gesehen"),
            Page("Downloads", "Downloads", "download", "downloads offline herunterladen"),
            Page("Suche", L.T("Suche", "Search"), "search", "suche search finden"),
            Page("Einstellungen", L.T("Einstellungen", "Settings"), "settings", "einstellungen settings optionen preferences"),
            Action(L.T("Senderliste aktualisieren", "Refresh channel list"), "refresh", "daten aktualisieren refresh reload neu laden katalog", RefreshCatalogAsync),
            Action(L.T("Abmelden", "Sign out"), "power", "abmelden sign out logout ausloggen", SignOutAsync)
        ];
    }

    /// <summary>The palette's matches, best section first, with adult titles only while they are unlocked.</summary>
    PaletteEntry[] PaletteResults(IReadOnlyList<PaletteEntry> entries, string query) =>
        PaletteSearch.Search(entries, query, _profile?.AdultContentAccessible == true).SelectMany(group => group.Hits).ToArray();

    /// <summary>A text style for controls built in code: the named brush at the given size.</summary>
    static ControlTheme ThemeText(string brush, double size) => new(typeof(TextBlock))
    {
        Setters =
        {
            new Setter(TextBlock.ForegroundProperty, brush == "SecondaryText" ? Ui.TextSecondary : Ui.TextPrimary),
            new Setter(TextBlock.FontSizeProperty, size)
        }
    };

    /// <summary>
    /// The palette closes first. Then an entry's own delegate wins, a live item opens its channel,
    /// and any other item opens its details; an entry with none of these only closes the palette.
    /// </summary>
    void RunPaletteEntry(PaletteEntry entry)
    {
        _palette?.Close();
        if (entry.Run is { } run) Run(run);
        else if (entry.Item is { Kind: MediaKind.Live } channel) Run(() => ShowLiveChannelAsync(channel));
        else if (entry.Item is { } item) Run(() => ShowDetailsAsync(item));
    }

    /// <summary>
    /// Returns true when the shortcut opened or closed the palette, and false when it did nothing,
    /// so the caller leaves the key unhandled.
    /// </summary>
    bool ShowCommandPalette()
    {
        if (_palette is not null)
        {
            // A retriggered shortcut - standard dropdown-menu behavior - reliably closes.
            _palette.Close();
            return true;
        }
        // Opens only for a signed-in profile while the stage is the window content and the shell
        // is visible.
        if (_profile is null || Content != _stage || _shell is not { IsVisible: true }) return false;
        Control Hint(string key, string label) => Ui.Row(7, KeyCap(key), Ui.Text(label, 12, Ui.TextSecondary));

        // The Esc cap sits beside the field, where macOS search fields put their close button.
        var dialog = ModalWindow(L.T("Schnellzugriff", "Quick access"), 640);
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        // Centred horizontally; the top sits at 10% of the window height, clamped to 56–110. For
        // an 1000×800 window that is x = 180 and y = 80, both shifted by ModalShadow so the
        // visible glass rather than its shadow lands there.
        dialog.Position = this.PointToScreen(new Point(Math.Max(0.0, (Bounds.Width - 640) / 2.0) - ModalShadow, Math.Clamp(Bounds.Height * 0.1, 56.0, 110.0) - ModalShadow));
        _palette = dialog;
        var input = new TextBox { Name = "CommandPaletteInput", Watermark = L.T("Suchen oder Befehl eingeben …", "Search or type a command …"), FontSize = 17 };
        input.Classes.Add("search-input");
        AutomationProperties.SetName(input, L.T("Schnellzugriff durchsuchen", "Search quick access"));
        var inputRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(20, 6, 16, 6) };
        var lens = Ui.Icon("search", Ui.TextSecondary, 18);
        lens.Margin = new Thickness(0, 0, 8, 0);
        var key = KeyCap("Esc");
        Grid.SetColumn(input, 1);
        Grid.SetColumn(key, 2);
        inputRow.Children.Add(lens);
        inputRow.Children.Add(input);
        inputRow.Children.Add(key);
        var results = new StackPanel { Name = "CommandPaletteResults", Spacing = 2, Margin = new Thickness(8, 6, 8, 8) };
        // For an 800-high window the list may grow to 800×0.7−130 = 430; for a 400-high window the
        // formula gives 150, so the 220 floor applies.
        var scroller = new ScrollViewer { Content = results, MaxHeight = Math.Max(220.0, Bounds.Height * 0.7 - 130), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var footer = Ui.Row(18, Hint("↑ ↓", L.T("Auswählen", "Select")), Hint("Enter", L.T("Öffnen", "Open")), Hint("Tab", L.T("Bereich wechseln", "Next section")), Hint("Esc", L.T("Schließen", "Close")));
        footer.Margin = new Thickness(20, 10);
        var body = new Border
        {
            Name = "CommandPalette",
            Child = Ui.Stack(0, inputRow, ServerLine(), scroller, ServerLine(), footer)
        };
        dialog.Content = GlassFrame(dialog, body, 22);
        // rows mirrors the rendered buttons in order; selected indexes into it and must stay
        // within its range.
        var rows = new List<(Button Button, PaletteEntry Entry, int Key)>();
        var selected = 0;
        var commands = PaletteCommands();
        // Categories for all three kinds are loaded as the palette opens; the index waits for them (or their
        // failure), so it knows every channel, movie and series that a first query may ask for. Each new catalog
        // or tree makes the next PaletteIndex call rebuild.
        var loading = LoadPaletteCatalogsAsync();
        // When catalogs are still loading, the index is built after loading ends, whether it
        // succeeded or not, and on the UI context because PaletteIndex reads window state.
        var everything = loading.IsCompleted ? PaletteIndex()
            : loading.ContinueWith(_ => PaletteIndex(), TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        // pending cancels the wait that the previous keystroke started; filtering chains late
        // renders so they run one after another.
        CancellationTokenSource? pending = null;
        var filtering = Task.CompletedTask;
        input.TextChanged += (_, _) =>
        {
            // Every change cancels the previous wait, clears the results, resets the selection and
            // adds a fresh note line.
            var query = input.Text ?? "";
            var job = pending; pending = null;
            job?.Cancel();
            results.Children.Clear();
            rows.Clear();
            selected = 0;
            var note = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap };
            note.Theme = ThemeText("SecondaryText", 12);
            note.Margin = new Thickness(12, 6);
            results.Children.Add(note);
            // The query is trimmed first, so " a " counts as one character and shows the hint.
            if (query.Trim().Length < 2)
            {
                note.Text = L.T("Sender und Inhalte aller Wiedergabelisten sowie Befehle durchsuchen.", "Search channels and content across all playlists, plus commands.");
                return;
            }
            // Until the index finishes, only commands are filtered; content matches are added by
            // the continuation below, which also says when the finished index has none. Its state
            // is read once, so an index that finishes meanwhile is still left to the continuation.
            var built = everything.IsCompleted;
            // When the index is built but faulted, only commands are searched.
            var source = PaletteResults([.. commands, .. built && everything.IsCompletedSuccessfully ? everything.Result : []], query);
            // When the index is still building and no commands match, the note stays empty until
            // the continuation fills it.
            if (source.Length == 0 && built)
            {
                note.Text = L.T("Keine Treffer", "No matches");
                return;
            }
            if (!built)
            {
                // The first query may arrive before every catalog has loaded. The background
                // index still knows all channels, movies and series, so commands remain
                // instant while content matches appear as soon as grouping finishes.
                var wait = new CancellationTokenSource();
                pending = wait;
                var token = wait.Token;
                var normalized = PaletteSearch.Fold(query);
                // WaitAsync turns cancellation into a cancelled task. The continuation has no
                // condition, so it still runs and the finally block always disposes the source.
                _ = everything.WaitAsync(token).ContinueWith(task =>
                {
                    try
                    {
                        // The text is compared again on the UI thread because typing may have moved on
                        // while the index was still building.
                        if (task.IsCompletedSuccessfully)
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (input.Text != query) return;
                                // The render is queued after the previous one and carries the
                                // token, so a newer keystroke drops it before it runs.
                                filtering = filtering.ContinueWith(previous => Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // The folded query is searched against commands plus the
                                    // finished index, and the result replaces the command-only
                                    // rows shown earlier.
                                    var result = PaletteResults([.. commands, .. task.Result], normalized);
                                    if (input.Text != query) return;
                                    if (result.Length == 0) note.Text = L.T("Keine Treffer", "No matches");
                                    else Render(result);
                                }).GetTask(), token, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default).Unwrap();
                            }, DispatcherPriority.Background);
                    }
                    finally
                    {
                        // Cleared only if no newer keystroke has installed its own source in the
                        // meantime.
                        if (ReferenceEquals(pending, wait)) pending = null;
                        wait.Dispose();
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            // Command matches are shown at once; content matches replace them when the index is
            // ready.
            if (source.Length > 0) Render(source);
        };
        dialog.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Down and Tab move forward, Shift+Tab and Shift+Up move back, and every move wraps.
            // Tunnel routing takes these keys before the text box can.
            if (e.Key is Key.Down or Key.Tab || e.Key == Key.Up && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                if (rows.Count > 0) { Highlight((selected + (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? rows.Count - 1 : 1)) % rows.Count, true); e.Handled = true; }
            }
            else if (e.Key == Key.Up)
            { if (rows.Count > 0) { Highlight((selected + rows.Count - 1) % rows.Count, true); e.Handled = true; } }
            else if (e.Key == Key.PageDown)
            { if (rows.Count > 0) { Highlight((selected + 8) % rows.Count, true); e.Handled = true; } }
            else if (e.Key == Key.PageUp)
            { if (rows.Count > 0) { Highlight(((selected - 8) % rows.Count + rows.Count) % rows.Count, true); e.Handled = true; } }
            else if (e.Key == Key.Return)
            { if (rows.Count > 0) { RunPaletteEntry(rows[selected].Entry); e.Handled = true; } }
        }, RoutingStrategies.Tunnel);
        var dim = new Border { Name = "CommandPaletteBackdrop", Background = new SolidColorBrush(Colors.Black, 0.55), ZIndex = 100 };
        // Marked handled so the click does not reach the controls underneath.
        dim.PointerPressed += (_, e) => { e.Handled = true; dialog.Close(); };
        var closing = false;
        dialog.Closing += (_, _) => { closing = true; };
        // Deactivated also fires while the window is closing; the flag stops a second Close from
        // being issued.
        dialog.Deactivated += (_, _) => { if (!closing) dialog.Close(); };
        dialog.Closed += (_, _) =>
        {
            // Clearing _palette lets the next Ctrl+K open a new palette instead of closing this
            // one.
            _palette = null;
            _stage.Children.Remove(dim);
            _defaultFocusSuppressed = false;
            if (pending is not null) { pending.Cancel(); pending.Dispose(); pending = null; }
            // No explicit focus grab: a restore here runs at foreign priority inside
            // the close turn and is reverted by the closing window's own pass. The
            // main window reclaims typing through its activation path instead.
        };
        dialog.Opened += (_, _) => input.Focus();
        AttachModalBackdrop(dialog);
        _stage.Children.Add(dim);
        Run(() => loading);
        // Shown as an owned, non-modal window, so this method returns immediately.
        dialog.Show(this);
        return true;

        async Task LoadPaletteCatalogsAsync()
        {
            // Kinds load one after another. If one throws, the rest are skipped, but the index
            // continuation still runs over whatever catalogs exist.
            foreach (var k in new[] { MediaKind.Live, MediaKind.Movie, MediaKind.Series }) await EnsureCatalogKindAsync(k);
        }

        // The old row loses the :selected pseudo-class and the new row gains it. Rows are scrolled
        // into view only when both show and scroll are true.
        void Highlight(int index, bool show, bool scroll = true)
        {
            if (rows.Count == 0) return;
            ((IPseudoClasses)rows[selected].Button.Classes).Set(":selected", false);
            selected = index;
            ((IPseudoClasses)rows[index].Button.Classes).Set(":selected", true);
            if (scroll && show) rows[index].Button.BringIntoView(new Rect(0, 0, rows[index].Button.Bounds.Width, rows[index].Button.Bounds.Height));
        }

        void Render(PaletteEntry[] source)
        {
            results.Children.Clear();
            rows.Clear();
            selected = 0;
            // Sections always appear in this fixed order, whatever order the search returned.
            foreach (var section in (PaletteSection[])[PaletteSection.Navigation, PaletteSection.Actions, PaletteSection.Channels, PaletteSection.Movies, PaletteSection.Series])
            {
                var group = source.Where(e => e.Section == section).ToArray();
                if (group.Length == 0) continue;
                // A header is added only when a section has two or more entries.
                if (group.Length > 1) results.Children.Add(new TextBlock { Text = SectionLabel(section).ToUpperInvariant(), FontSize = 11, LetterSpacing = 1, FontWeight = FontWeight.Bold, Margin = new Thickness(14, 8, 14, 2) }.Muted());
                foreach (var entry in group)
                {
                    // The count includes section headers, so the first row under a header gets D2.
                    // From the ninth child onward every row gets D9.
                    var key = Math.Min((int)Key.D1 + results.Children.Count, (int)Key.D9);
                    var button = PaletteRow(entry);
                    rows.Add((button, entry, key));
                    results.Children.Add(button);
                }
            }
            // Passing false keeps the list at its current scroll position when results are
            // replaced.
            Highlight(0, false);
        }
    }

    /// <summary>
    /// Any section not listed falls back to the Actions label.
    /// </summary>
    static string SectionLabel(PaletteSection section) => section switch
    {
        PaletteSection.Channels => L.T("Sender", "Channels"),
        PaletteSection.Movies => L.T("Filme", "Movies"),
        PaletteSection.Series => L.T("Serien", "Series"),
        PaletteSection.Navigation => "Navigation",
        _ => L.T("Aktionen", "Actions")
    };

    static Border KeyCap(string key) => new()
    {
        Background = Ui.GlassFill,
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = Ui.Text(key, 11, Ui.TextPrimary, FontWeight.SemiBold)
    };

    Button PaletteRow(PaletteEntry entry)
    {
        Control thumb;
        if (entry.Item is { } item)
        {
            // Live channels get a 48×32 landscape logo, other items a 28×40 poster, and commands a
            // 32×32 icon tile; the first column is fixed at 48 wide, so every title lines up.
            var live = item.Kind == MediaKind.Live;
            thumb = new Border
            {
                Width = live ? 48 : 28,
                Height = live ? 32 : 40,
                CornerRadius = new CornerRadius(5),
                ClipToBounds = true,
                Background = Ui.Hairline,
                Child = live ? ChannelLogo(item, 48, 32, 5) : MediaPreview(item, item.Poster, 96, Stretch.UniformToFill)
            };
        }
        else
        {
            thumb = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(8), Background = Ui.GlassFill,
                Child = Ui.Icon(entry.Icon, Ui.TextPrimary, 16)
            };
        }
        thumb.HorizontalAlignment = HorizontalAlignment.Center;
        var title = Ui.Text(entry.Title, 14, weight: FontWeight.SemiBold);
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var text = Ui.Stack(2, title);
        text.VerticalAlignment = VerticalAlignment.Center;
        if (entry.Detail.Length > 0)
        {
            var detail = Ui.Text(entry.Detail, 12, Ui.TextSecondary);
            detail.TextWrapping = TextWrapping.NoWrap;
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(detail);
        }
        // Items show their own kind label; commands show "Page" for navigation and "Action"
        // otherwise.
        var segment = entry.Item?.KindLabel ?? (entry.Section == PaletteSection.Navigation ? L.T("Seite", "Page") : L.T("Aktion", "Action"));
        var badge = new Border
        {
            Child = Ui.Text(segment, 11, Ui.TextSecondary, FontWeight.SemiBold), Background = Ui.Hairline,
            CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center
        };
        var content = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("48,*,Auto"), ColumnSpacing = 12 };
        content.Children.Add(thumb);
        Grid.SetColumn(text, 1); content.Children.Add(text);
        Grid.SetColumn(badge, 2); content.Children.Add(badge);
        // Not focusable, so clicking a row leaves keyboard focus in the query field; selection is
        // shown through the :selected pseudo-class instead.
        var button = new Button { Content = content, Focusable = false };
        button.Classes.Add("palette-row");
        AutomationProperties.SetName(button, entry.Title + " · " + segment);
        button.Click += (_, _) => RunPaletteEntry(entry);
        return button;
    }
}
