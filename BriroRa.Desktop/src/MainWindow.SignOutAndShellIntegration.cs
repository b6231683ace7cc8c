/*
 * Adds to the main window a stream-buffer picker, the sign-out teardown, the keyboard shortcut
 * table and the desktop shell hooks. Shell integration has three parts: a debounced jump list
 * published on Windows, launch requests from other instances kept in a pending slot, and a media
 * session bound to the player. IntegrateWithShell must run first, because until then the refresh
 * timer is null and scheduling does nothing. A pending launch waits until a profile, an account,
 * the shell and the stage are all present, and ShellReady retries it once they are.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private ComboBox BufferSelector()
    {
        // Each allowed buffer becomes an item keyed by its invariant millisecond text. The
        // selection is the index of the current BufferMs, so a value outside the list leaves
        // nothing selected (-1).
        var choices = PlaybackPreferences.BufferChoices
            .Select(ms => new Category(ms.ToString(CultureInfo.InvariantCulture), DelayLabel(ms), false)).ToArray();
        var buffer = new ComboBox
        {
            Name = "PlaybackBuffer", Width = 252,
            ItemsSource = choices, SelectedIndex = Array.IndexOf(PlaybackPreferences.BufferChoices, PlaybackPreferences.BufferMs),
        };
        AutomationProperties.SetName(buffer, L.T("Puffer für Streams", "Stream buffer"));
        buffer.SelectionChanged += (_, _) =>
        {
            // Resetting SelectedIndex in the finally block raises this event again, and the
            // equality check makes that second pass return instead of saving again.
            if (buffer.SelectedIndex < 0 || PlaybackPreferences.BufferChoices[buffer.SelectedIndex] == PlaybackPreferences.BufferMs)
                return;
            // The value is read now, before the save runs asynchronously.
            var chosen = PlaybackPreferences.BufferChoices[buffer.SelectedIndex];
            Run(async () =>
            {
                // Disabling the box keeps a second choice from starting an overlapping save.
                buffer.IsEnabled = false;
                try { await PlaybackPreferences.SetBufferAsync(chosen); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Diagnostics.Record("playback-buffer-save", e); }
                finally { buffer.SelectedIndex = Array.IndexOf(PlaybackPreferences.BufferChoices, PlaybackPreferences.BufferMs); buffer.IsEnabled = true; }
            });
        };
        return buffer;
    }

    private async Task SignOutAsync()
    {
        // Does nothing when already signed out.
        if (_profile is null) return;
        // The session ends first, while the profile still exists, so playback and presence can be
        // closed for it.
        await LeaveSessionAsync();
        LocalState.ClearSignedOut(_profileDirectory, true);
        ForgetStartupWall();
        // Connection preferences are recreated for the profile directory, seeded with the
        // configured server.
        _connectionPreferences = new ConnectionPreferences(Path.Combine(_profileDirectory, "connection"), _config.Server);
        _usingHttpFallback = false;
        // A failed deactivation is only recorded, and sign-out still reaches the login screen.
        try { await _lines.DeactivateAsync(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { Diagnostics.Record("profiles-save", e); }
        ShowLogin();
        // With _profile now null, PublishJumpList returns when the timer fires, so no list is
        // written.
        ScheduleJumpListRefresh();
    }

    private async Task LeaveSessionAsync()
    {
        // The profile is captured before the first await, so the null check and the lock apply to
        // the same instance.
        var profile = _profile;
        if (profile is null) return;
        // Cancelling the page token first stops in-flight loads before the caches they fill are
        // cleared below.
        _pageCts.Cancel();
        _guideTimer.Stop();
        profile.LockAdultContent();
        CloseLineMenu();
        // Playback is closed before presence ends and downloads stop; caches and the account are
        // cleared only after all of that has been awaited.
        if (_player is not null) await _player.ClosePlaybackAsync();
        await EndPresenceAsync(forget: false);
        CancelCatalogLoading();
        ResetLiveNavigation();
        await StopDownloadSessionAsync();
        _sessionStore.Clear();
        _xc.Logout();
        _profile = null;
        _detailsCache = null;
        ResetSearchState();
        _catalog.Clear();
        _categories.Clear();
        _adultKeys = null;
        _details.Clear();
        _guide.Clear();
        _trends = Array.Empty<TmdbTitle>();
    }

    /// <summary>Forgets the last search, so the search page starts empty.</summary>
    private void ResetSearchState()
    {
        _lastSearchTerm = _lastSearchLanguage = "";
        _lastSearchKind = _lastSearchSort = 0;
    }

    private static Control ShortcutList()
    {
        // Draws one key as a small rounded cap.
        Control Keycap(string key)
        {
            var label = Ui.Text(key, 12, Ui.TextPrimary, FontWeight.SemiBold);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            return new Border { Background = Ui.SurfaceRaised, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3), MinWidth = 26, Child = label };
        }

        // Key text splits on " + " into separate caps joined by a "+" glyph, so "Ctrl + K" becomes
        // two caps. Text such as "← / →" has no " + " and stays as one cap.
        var rows = new (string Keys, string Action)[]
        {
            (L.T("Strg + K", "Ctrl + K"), L.T("Schnellzugriff: Sender, Titel, Seiten und Aktionen", "Quick access: channels, titles, pages and actions")),
            (L.T("Leertaste", "Space"), L.T("Pause / Wiedergabe bei Filmen, Serien und Sendungen nachholen (nicht bei Live-TV)", "Pause / play films, series and catch-up (not live TV)")),
            ("← / →", L.T("10 Sekunden springen (Archiv: 1 Minute)", "Seek 10 seconds (catch-up: 1 minute)")),
            ("↑ / ↓", L.T("Lautstärke", "Volume")),
            ("+ / −", L.T("Lautstärke, auch mit dem Mausrad über dem Bild", "Volume, also with the mouse wheel over the picture")),
            (L.T("Live-TV: ↑ / ↓", "Live TV: ↑ / ↓"), L.T("Sender wechseln", "Change channel")),
            (L.T("Live-TV: ← / →", "Live TV: ← / →"), L.T("Senderliste öffnen / Programminfo anzeigen", "Open the channel list / show what is on")),
            (L.T("Live-TV: Rücktaste", "Live TV: Backspace"), L.T("Zurück zum vorherigen Sender", "Back to the previous channel")),
            ("M", L.T("Ton aus / an", "Mute / unmute")),
            ("N", L.T("Nächste Episode", "Next episode")),
            ("0 – 9", L.T("Zu 0 – 90 % springen, Pos1 zum Anfang", "Jump to 0 – 90 %, Home to the start")),
            ("F", L.T("Vollbild (auch F11)", "Full screen (also F11)")),
            (L.T("Strg + P", "Ctrl + P"), L.T("Bild-in-Bild umschalten", "Toggle picture in picture")),
            ("Esc", L.T("Menü schließen / Bild-in-Bild oder Vollbild verlassen / Player schließen", "Close menu / Leave picture in picture or full screen / Close player")),
            (L.T("Umschalt + F10", "Shift + F10"), L.T("Kontextmenü eines Titels", "Open a title’s context menu")),
        };

        // Column 0 sizes to the widest key group and column 1 takes the remaining width.
        var table = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 20, RowSpacing = 10 };
        for (var i = 0; i < rows.Length; i++)
        {
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var keys = Ui.Row(5);
            foreach (var key in rows[i].Keys.Split(" + "))
            {
                if (keys.Children.Count > 0) keys.Children.Add(Ui.Text("+", 12, Ui.TextTertiary));
                keys.Children.Add(Keycap(key));
            }
            // Screen readers get the whole key string instead of the separate caps.
            AutomationProperties.SetName(keys, rows[i].Keys);
            var action = Ui.Text(rows[i].Action, 13, Ui.TextSecondary);
            Grid.SetRow(keys, i); Grid.SetRow(action, i); Grid.SetColumn(action, 1);
            table.Children.Add(keys); table.Children.Add(action);
        }
        return table;
    }
    internal void IntegrateWithShell(LaunchRequest? startup)
    {
        _shellIntegrated = true;
        _pendingLaunch = startup;
        // A two-second debounce, so bursts of changes publish once.
        _jumpListTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        var timer = _jumpListTimer;
        // The timer stops itself on its first tick, making each start a one-shot.
        timer.Tick += (_, _) => { timer.Stop(); PublishJumpList(); };
        CatalogChanged += ScheduleJumpListRefresh;
        // Flush whatever the debounce was about to write: a list refreshed just before the
        // window closes must not be lost because its timer never got to fire. Waiting for
        // the publication as well keeps the process alive until it has finished, not just
        // until the request has been queued.
        Closed += (_, _) =>
        {
            if (timer.IsEnabled) { timer.Stop(); PublishJumpList(); }
            // Waits at most three seconds, so a hung publication cannot block exit indefinitely.
            _jumpListPublish.Wait(TimeSpan.FromSeconds(3));
        };

        // A request from another instance replaces any unopened one, so only the latest is kept.
        SingleInstance.ListenForOpenRequests(request =>
        {
            _pendingLaunch = request;
            OpenPendingLaunch();
        });
    }

    /// <summary>Windows only: the taskbar's jump list offers the titles to continue and the
    /// recent channels, each opening in this window through its launch link.</summary>
    private void PublishJumpList()
    {
        // Only on Windows and only while a profile is signed in.
        if (!OperatingSystem.IsWindows() || _profile is not { } profile) return;
        var scope = new JumpListScope { owner = this, removedFile = Path.Combine(_profileDirectory, "jumplist-removed.txt") };
        var recent = new RecentChannelFilter { recent = profile.Data.RecentLiveChannelKeys.ToHashSet() };
        // Up to five titles in progress, most recently updated first, keeping only those the scope
        // lists.
        var watching = profile.Data.Progress.Values.OrderByDescending(p => p.Updated).Select(p => p.Item).Where(scope.IsListable).Take(5);
        // Up to five recent live channels in catalog order rather than recency order. Continues
        // come first, so the list holds at most ten entries.
        var channels = (_catalog.GetValueOrDefault(MediaKind.Live) ?? []).Where(recent.IsRecent).Where(scope.IsListable).Take(5);
        scope.content = new JumpListContent(watching.Concat(channels)
            .Select(item => (item.DisplayName, new LaunchRequest(item.Kind, item.Id))).ToArray());
        // One publication at a time, in order; Closed waits for the last one.
        _jumpListPublish = _jumpListPublish.ContinueWith(scope.PublishAfter, TaskScheduler.Default).Unwrap();
    }

    private void ShellReady()
    {
        ScheduleJumpListRefresh();
        OpenPendingLaunch();
    }

    private void ScheduleJumpListRefresh()
    {
        // Null before IntegrateWithShell has run, in which case nothing is scheduled.
        var timer = _jumpListTimer;
        if (timer is null) return;
        // Stopping and starting restarts the two seconds, so changes made one second apart publish
        // only once, two seconds after the last.
        timer.Stop();
        timer.Start();
    }

    private void OpenPendingLaunch()
    {
        var request = _pendingLaunch;
        // If anything is not ready, the request stays pending for a later call such as ShellReady.
        if (request is null || _profile is null || _xc.Account is null || _shell is null || !ReferenceEquals(Content, _stage))
            return;
        // Cleared before running, so a request opens only once.
        _pendingLaunch = null;
        Run(() => OpenLaunchAsync(request));
    }

    private async Task OpenLaunchAsync(LaunchRequest request)
    {
        if (request.Kind is not { } kind)
        {
            // Opening the application with no title restores it where the user left it:
            // a picture in picture window already floating stays, anything else comes down.
            if (_player is { IsPictureInPicture: false } current) await current.ClosePlaybackAsync();
            await SearchAsync(string.Empty);
            return;
        }
        var items = await CatalogAsync(kind, _pageCts.Token);
        // Looks the id up in the freshly loaded catalog for that kind.
        if (items.FirstOrDefault(i => i.Id == request.Id) is not { } item)
        {
            Notify(L.T("Dieser Titel ist nicht mehr verfügbar.", "This title is no longer available."));
            return;
        }
        // With no episode id the title opens through the normal item path.
        if (request.EpisodeId.Length == 0)
        {
            await PlayItemAsync(item);
            return;
        }
        // The episode path checks content access itself before loading details.
        if (!await EnsureContentAccessAsync(item)) return;
        var details = await DetailsAsync(item, _pageCts.Token);
        // An episode that no longer exists falls back to opening the title.
        if (details.Episodes.FirstOrDefault(e => e.Id == request.EpisodeId) is { } episode)
            await PlayAsync(details.Item, details, episode);
        else
            await PlayItemAsync(item);
    }

    private void AttachMediaSession(PlayerView player)
    {
        // Only when shell integration is active.
        if (!_shellIntegrated) return;
        // Created once and then reused; if TryCreate yields null, ??= tries again on the next
        // attach.
        _mediaSession ??= MediaSession.TryCreate(this);
        if (_mediaSession is { } session) player.BindMediaSession(session);
    }

    private static Grid NewDesignHeader() => new() { Name = "AppHeader", Height = 26 };
}

