/*
 * Builds and redraws the update window, and shows service notices. RenderUpdateWindow reads
 * _updateStatus and picks a screen. A required release goes to the ready-to-install screen, a
 * background download or a retry screen. Any other status gets an information screen with install,
 * check-again and later buttons. InstallUpdateAsync swaps _updatePanel to a progress view while
 * _downloadingUpdate blocks redraws. It then either keeps the installer path in _readyUpdate or
 * hands it to LaunchInstallerAsync, which signs the device off and closes the app.
 * EndPresenceAsync is serialized by _presenceGate, and RefreshAnnouncements and ShowNoticeAsync
 * list personal messages ahead of feed announcements that were not dismissed.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the release-notes card from trimmed, non-empty lines. If at least one line starts
    /// with a bullet marker, non-bullet lines become group headings; otherwise every line becomes a
    /// check-marked item.
    /// </summary>
    internal static Control ReleaseNotes(string notes)
    {
        var list = Ui.Stack(10, Ui.Text(L.T("Was ist neu", "What’s new"), 14, Ui.TextPrimary, FontWeight.SemiBold));
        var lines = notes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Example: "New:\n- Faster start\n- Fix" gives a heading "New" at index 0 that is dropped
        // as redundant, then two item rows. Notes without any bullet, such as "Faster start",
        // become plain item rows.
        var grouped = lines.Any(IsItem);
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (grouped && !IsItem(line))
            {
                // Strips leading '#' and spaces and trailing colons, so "## Fixes:" becomes
                // "Fixes".
                var heading = line.TrimStart('#', ' ').TrimEnd(':', ' ');
                // Only a first-line heading is checked, because the card already carries its own
                // "What's new" title. Both the straight and the typographic apostrophe are matched
                // after lower-casing.
                var redundant = index == 0 && heading.ToLowerInvariant() is "neu" or "new" or "neuerungen" or "was ist neu" or "what's new" or "what’s new";
                if (!redundant)
                {
                    var group = Ui.Text(heading.ToUpper(L.Culture), 11, Ui.TextSecondary, FontWeight.Bold);
                    group.Name = "ReleaseNotesGroup";
                    group.LetterSpacing = 0.8;
                    // Headings after the first get 6 units of space above, and the -2 bottom
                    // margin pulls the following items closer.
                    group.Margin = new(0, index == 0 ? 0 : 6, 0, -2);
                    list.Children.Add(group);
                }
            }
            else
            {
                var check = Ui.Icon("check", NavigationPreferences.NewDesign ? Accent.LightBrush : Ui.TextPrimary, 14);
                check.VerticalAlignment = VerticalAlignment.Top;
                check.Margin = new(0, 3, 0, 0);
                // Removes the leading bullet markers and spaces from the item text; lines without
                // markers are shown as they are.
                var text = Ui.Text(line.TrimStart('-', '•', '*', ' '), 14, Ui.TextSecondary);
                text.VerticalAlignment = VerticalAlignment.Top;
                // The Auto column fits the icon and the star column lets the text use the
                // remaining width.
                var row = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10 };
                row.Children.Add(check);
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                list.Children.Add(row);
            }
        }
        var card = new Border
        {
            Child = list,
            Background = Brush.Parse("#12FFFFFF"),
            BorderBrush = Ui.Hairline,
            BorderThickness = new(1),
            CornerRadius = new(16),
            Padding = new(18, 16)
        };
        // The new design replaces the flat background, border and corner radius set just above.
        if (NavigationPreferences.NewDesign)
        {
            card.Background = Ui.Gradient(false, new[] { ("#17FFFFFF", 0d), ("#08FFFFFF", 1d) });
            card.BorderBrush = Accent.Rim(1);
            card.CornerRadius = new(18);
        }
        return card;

        // Indexing line[0] relies on the split having dropped empty entries after trimming.
        static bool IsItem(string line) => line[0] is '-' or '*' or '•';
    }

    /// <summary>
    /// Sets _updateWindowCanClose before Close is called; does nothing more when no update window
    /// exists.
    /// </summary>
    private void CloseUpdateWindow()
    {
        _updateWindowCanClose = true;
        _updateWindow?.Close();
    }

    /// <summary>
    /// Renders or redraws the content of an already visible update window.
    /// </summary>
    private void RenderUpdateWindow(string? error = null)
    {
        // Nothing is drawn without a panel. During a download the panel holds the progress view,
        // which must not be replaced.
        if (_updatePanel is null || _downloadingUpdate)
        {
            return;
        }
        var status = _updateStatus;
        var release = status?.Feed?.Release;
        // An update counts as available only when the feed carries a release and the status is
        // either available or required.
        var available = release is not null && (status!.Available || status.Required);
        // Required releases never get the normal information screen while a release is known.
        if (status?.Required == true && available)
        {
            // A previous download is reused only if it is for the same version and the file is
            // still on disk.
            if (_readyUpdate is { } ready && ready.Version == release!.Version && File.Exists(ready.Path))
            {
                RenderReadyUpdate(release!, ready.Path);
                return;
            }
            if (error is null)
            {
                // No ready installer yet, so the required release is downloaded here.
                _ = InstallUpdateAsync(release!, install: false);
                // InstallUpdateAsync draws its own progress view, so nothing more is rendered
                // here.
                return;
            }
            // A redraw with an error for a required release shows the retry screen instead of the
            // offline message.
            RenderRequiredFailure(release!, error);
            return;
        }
        // Title priority is error, then required, then available, then a neutral fallback.
        var title = error is not null ? L.T("Update-Dienst nicht erreichbar", "Update service unavailable")
            : status?.Required == true ? L.T("Bitte aktualisiere die App", "Please update the app")
            : status?.Available == true ? L.T("Eine neue Version ist da", "A new version is available")
            : L.T("Update-Informationen", "Update information");
        // Configured without an available release means the service answered but has nothing
        // newer; otherwise the status message, or an empty string, is shown.
        var message = error is not null ? error + " " + L.T("Du kannst die App normal weiter nutzen.", "You can keep using the app as usual.")
            : status?.Available == true ? L.T("Du kannst jetzt aktualisieren oder die App weiter nutzen.", "You can update now or keep using the app.")
            : status?.Configured == true ? L.T("Für diese App-Version ist kein neueres Update veröffentlicht.", "No newer update is published for this app version.")
            : status?.Message ?? "";
        // The badge stays empty when there is no error and nothing to install.
        var badge = error is not null ? L.T("Keine Verbindung", "Offline") : status?.Required == true ? L.T("Update erforderlich", "Update required") : available ? L.T("Update verfügbar", "Update available") : "";
        var badgeBrush = error is not null ? Quiet.Error : status?.Required == true ? Quiet.Warn : Ui.TextSecondary;
        // VersionStep gets a null target version when no update is available.
        var body = Ui.Stack(16, VersionStep(AppVersion, available ? release!.Version : null));
        // A status served from cache shows its message so the user knows the data may be old.
        if (status?.FromCache == true)
        {
            body.Children.Add(Ui.Text(status.Message, 12, Ui.TextSecondary));
        }
        if (available && release!.Notes.Length > 0)
        {
            body.Children.Add(ReleaseNotes(release.Notes));
        }
        var actions = new List<Control>();
        if (available)
        {
            var install = ActionButton(L.T("Herunterladen & installieren", "Download & install"), "download", "primary",
                () => InstallUpdateAsync(release!));
            install.Name = "InstallUpdate";
            install.Classes.Add("hero");
            actions.Add(install);
        }
        else
        {
            var again = ActionButton(L.T("Erneut prüfen", "Check again"), "refresh", "primary", () => CheckUpdatesAsync(true));
            again.Name = "CheckUpdatesAgain";
            again.Classes.Add("hero");
            actions.Add(again);
        }
        // "Later" remembers the dismissed release version before closing; "Close" only closes.
        var later = available
            ? Ui.Button(L.T("Später", "Later"), null, "glass", () => { _dismissedUpdateVersion = release?.Version; CloseUpdateWindow(); })
            : Ui.Button(L.T("Schließen", "Close"), null, "glass", CloseUpdateWindow);
        later.Name = "UpdateLater";
        later.Classes.Add("hero");
        actions.Add(later);
        // The whole panel content is replaced on every render.
        _updatePanel.Child = UpdateLayout(badge, badgeBrush, title, message, body, actions);
    }

    /// <summary>
    /// Downloads the installer for a new version. The release notes above stay
    /// in sight so the user always sees what they already read.
    /// </summary>
    private async Task InstallUpdateAsync(BriroRa.Core.AppRelease release, bool install = true)
    {
        // Prevents a second concurrent download and needs a panel to draw progress into.
        if (_downloadingUpdate || _updatePanel is null)
        {
            return;
        }
        _downloadingUpdate = true;
        // Captured once, so the screen and the post-cancel behaviour follow the status at the
        // start of the download.
        var required = _updateStatus?.Required == true;
        // Linked to _managementCts so either that token or the cancel button stops the download.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(_managementCts.Token);
        try
        {
            var percent = Ui.Text("0 %", 44, Ui.TextPrimary, FontWeight.Bold);
            percent.Name = "UpdateProgressPercent";
            var fill = new Border { Background = Ui.ProgressFill, CornerRadius = new(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            var track = new Border { Height = 6, CornerRadius = new(3), Background = Ui.ProgressTrack, Child = fill, ClipToBounds = true };
            double fraction = 0;
            // The track has no width before layout, so the fill is recalculated from the stored
            // fraction whenever the track is resized.
            track.SizeChanged += (_, _) => fill.Width = track.Bounds.Width * fraction;
            // Converts bytes to MiB, e.g. 5_242_880 bytes becomes 5.0; an unknown size of 0 hides
            // the megabyte figures.
            var megabytes = release.Size > 0 ? release.Size / 1_048_576d : 0;
            var detail = Ui.Text(L.T("Download wird vorbereitet …", "Preparing download …"), 14, Ui.TextSecondary);
            var verified = Ui.Row(8, Ui.Icon("lock", Ui.TextSecondary, 14), Ui.Text(L.T("Die Datei wird vor dem Start auf ihre Signatur geprüft.", "The file’s signature is verified before it runs."), 12, Ui.TextSecondary));
            // A required update offers only quitting the app, never cancelling the download.
            var quit = required ? QuitForUpdateButton() : Ui.Button(L.T("Download abbrechen", "Cancel download"), null, "glass", stop.Cancel);
            quit.Classes.Add("hero");
            _updatePanel.Child = UpdateLayout(required ? L.T("Update erforderlich", "Update required") : L.T("Version ", "Version ") + release.Version,
                required ? Quiet.Warn : Ui.TextSecondary,
                L.T("Update wird geladen", "Downloading update"),
                required ? L.T("Diese Version wird nicht mehr unterstützt. Das Update lädt bereits – danach musst du es nur noch installieren.", "This version is no longer supported. The update is already downloading – afterwards you only need to install it.") : "",
                Ui.Stack(14, percent, track, detail, verified), [quit]);
            try
            {
                // Progress values run from 0 to 1. For example, 0.5 with a 10 MB release shows "50
                // %" and "Downloading 5.0 / 10.0 MB …".
                var progress = new Progress<double>(value =>
                {
                    percent.Text = (int)(value * 100) + " %";
                    fraction = value;
                    fill.Width = track.Bounds.Width * value;
                    detail.Text = megabytes > 0
                        ? L.T("Lade ", "Downloading ") + (value * megabytes).ToString("F1") + " / " + megabytes.ToString("F1") + " MB …"
                        : L.T("Lade …", "Downloading …");
                });
                // An injected UpdateDownloader replaces the built-in UpdateProgress downloader.
                var downloader = UpdateDownloader ?? new UpdateProgress { owner = this }.DownloadAsync;
                var path = await downloader(release, progress, stop.Token);
                // When only downloading, the path is kept in _readyUpdate. The flag is cleared
                // before rendering so later RenderUpdateWindow calls are no longer blocked.
                if (!install)
                {
                    _readyUpdate = (release.Version, path);
                    _downloadingUpdate = false;
                    RenderReadyUpdate(release, path);
                    return;
                }
                detail.Text = L.T("Datei geprüft. Installation wird gestartet …", "File verified. Starting installation …");
                // On success LaunchInstallerAsync closes the window, so returning here leaves no
                // screen to redraw.
                await LaunchInstallerAsync(path, release.Version);
                return;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // The flag is cleared before redrawing because RenderUpdateWindow returns early
                // while _downloadingUpdate is set.
                Diagnostics.Record("update-install", exception);
                _downloadingUpdate = false;
                RenderUpdateWindow(L.T("Download oder Installation fehlgeschlagen. Bitte erneut versuchen. Die Datei wird vor jedem Start geprüft.", "Download or installation failed. Please try again. The file is verified before every launch."));
                return;
            }
            finally
            {
                // Runs on every exit path, including cancellation.
                _downloadingUpdate = false;
            }
            // Reached only after cancellation. An optional update returns to the information
            // screen; a required one keeps the current view, as does an app that is shutting down.
            if (!required && !_shuttingDown)
            {
                RenderUpdateWindow();
            }
        }
        finally
        {
            // Disposes the linked source on every path once the download flow ends.
            stop.Dispose();
        }
    }

    /// <summary>Replaces the verified download of an update; it returns the path of the installer.</summary>
    internal Func<BriroRa.Core.AppRelease, IProgress<double>, CancellationToken, Task<string>>? UpdateDownloader { get; set; }

    /// <summary>Replaces starting the installer; it returns whether the installer started.</summary>
    internal Func<string, bool>? InstallerLauncher { get; set; }

    /// <summary>
    /// Launches the downloaded installer and, once it has started, ends presence and closes the
    /// app. A launch that does not start throws IOException and leaves the app running.
    /// </summary>
    private async Task LaunchInstallerAsync(string path, string version)
    {
        if (_player is not null)
        {
            // The installer must be able to replace the app bundle. Closing the
            // open stream first avoids a sharing violation during updates.
            await _player.ClosePlaybackAsync();
        }
        var launch = InstallerLauncher;
        // An injected InstallerLauncher wins. macOS uses MacUpdater with an update.log next to the
        // installer, and any other system uses StartInstaller.
        var started = launch is not null ? launch(path)
            : OperatingSystem.IsMacOS() ? MacUpdater.Start(path, version, Path.Combine(Path.GetDirectoryName(path)!, "update.log"))
            : StartInstaller(path);
        if (!started)
        {
            // Both callers catch IOException and show a failure screen.
            throw new IOException("Installer did not start.");
        }
        // The device is only signed off, not forgotten. _shuttingDown is set before closing so
        // InstallUpdateAsync does not redraw afterwards.
        await EndPresenceAsync(forget: false);
        _shuttingDown = true;
        CloseUpdateWindow();
        Close();
    }

    private static bool StartInstaller(string path)
    {
        // Pass the running app's process id so the installer can wait until
        // the executable and loaded libraries are released.
        using var process = Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            Arguments = "/UPDATEPID=" + Environment.ProcessId
        });
        // Process.Start can return null when the shell starts nothing. The using disposes only the
        // process handle, not the started installer.
        return process is not null;
    }

    /// <summary>
    /// Sets _shuttingDown before closing both windows, the same order LaunchInstallerAsync uses.
    /// </summary>
    private Button QuitForUpdateButton()
    {
        var quit = Ui.Button(L.T("App beenden", "Quit app"), null, "glass", () => { _shuttingDown = true; CloseUpdateWindow(); Close(); });
        quit.Name = "QuitForUpdate";
        quit.Classes.Add("hero");
        return quit;
    }

    /// <summary>Keeps an already verified installer available until the user is ready.</summary>
    private void RenderReadyUpdate(BriroRa.Core.AppRelease release, string path)
    {
        if (_updatePanel is null)
        {
            return;
        }
        // No click action is passed here; the asynchronous handler is attached below.
        var install = Ui.Button(L.T("Jetzt installieren", "Install now"), "download", "primary");
        install.Name = "InstallUpdate";
        install.Classes.Add("hero");
        install.Click += async (_, _) =>
        {
            // Disabled against a second launch and not re-enabled, because a failure replaces this
            // screen.
            install.IsEnabled = false;
            try
            {
                await LaunchInstallerAsync(path, release.Version);
            }
            catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Clearing _readyUpdate forces the next attempt to download again instead of
                // reusing the same file.
                Diagnostics.Record("update-install", exception);
                _readyUpdate = null;
                RenderRequiredFailure(release, L.T("Die Installation konnte nicht gestartet werden. Bitte erneut versuchen.", "The installation could not be started. Please try again."));
            }
        };
        var body = Ui.Stack(16, VersionStep(AppVersion, release.Version));
        if (release.Notes.Length > 0)
        {
            body.Children.Add(ReleaseNotes(release.Notes));
        }
        _updatePanel.Child = UpdateLayout(L.T("Update erforderlich", "Update required"), Quiet.Warn,
            L.T("Update ist bereit", "Update is ready"),
            L.T("Die neue Version ist geladen und geprüft. Installiere sie jetzt, um RALDEZA PLAY weiter zu nutzen.", "The new version is downloaded and verified. Install it now to keep using RALDEZA PLAY."),
            body, [install, QuitForUpdateButton()]);
    }

    private void RenderRequiredFailure(BriroRa.Core.AppRelease release, string message)
    {
        if (_updatePanel is null)
        {
            return;
        }
        // Retrying downloads without installing, which ends on the ready screen.
        var retry = ActionButton(L.T("Erneut versuchen", "Try again"), "refresh", "primary", () => InstallUpdateAsync(release, install: false));
        retry.Name = "InstallUpdate";
        retry.Classes.Add("hero");
        _updatePanel.Child = UpdateLayout(L.T("Update erforderlich", "Update required"), Quiet.Warn,
            L.T("Update konnte nicht geladen werden", "The update could not be downloaded"), message,
            VersionStep(AppVersion, release.Version), [retry, QuitForUpdateButton()]);
    }

    /// <summary>Signs the device off at the panel or, when forgetting, deletes its registration there.</summary>
    private async Task EndPresenceAsync(bool forget)
    {
        // Serializes sign-off and forget calls so they never overlap.
        await _presenceGate.WaitAsync();
        try
        {
            // Personal messages belong to the registration being forgotten, so they are cleared
            // first.
            if (forget)
            {
                _personalMessages.Clear();
                RefreshAnnouncements();
            }
            // Without a registration in memory, forgetting loads the saved session stored under
            // the panel URL and the account key, so the panel entry can still be deleted.
            if (forget && _panel is not null && _registration is null)
            {
                var account = _xc.Account;
                if (account is not null)
                {
                    _panelSession = new(Path.Combine(_profileDirectory, "panel-sessions"),
                        _config.PanelUrl + "|" + ManagementPreferences.AccountKey(_config.Server, account.Username));
                    var saved = await _panelSession.LoadAsync();
                    if (saved is not null)
                    {
                        _registration = new(saved.Username, saved.Password);
                    }
                }
            }
            if (_panel is not null && _registration is not null)
            {
                // The three-second limit keeps a slow panel from holding up shutdown or the forget
                // action.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try
                {
                    if (forget)
                    {
                        await _panel.ForgetAsync(_registration.Token, timeout.Token);
                    }
                    else
                    {
                        await _panel.OfflineAsync(_registration.Token, timeout.Token);
                    }
                }
                catch (Exception exception)
                {
                    Diagnostics.Record("panel-offline", exception);
                    // Only forgetting reports failure. The throw skips the cleanup below, so the
                    // registration stays for a retry, and the finally still releases the gate.
                    if (forget)
                    {
                        throw new ServiceException(L.T("Statusdienst nicht erreichbar. Bitte erneut versuchen, um die Registrierung zu löschen.", "Status service unavailable. Please try again to delete the registration."), ServiceFailure.CouldNotConnect);
                    }
                }
            }
            if (forget)
            {
                // The saved session is removed only when forgetting; going offline keeps it.
                _panelSession?.Clear();
            }
            // Both paths drop the in-memory registration and session.
            _registration = null;
            _panelSession = null;
            _personalMessages.Clear();
            RefreshAnnouncements();
        }
        finally
        {
            _presenceGate.Release();
        }
    }

    /// <summary>Shows the first pending notice in the player and in the announcement box.</summary>
    private void RefreshAnnouncements()
    {
        // The first personal message is the one the player shows as a service notice.
        var personalNotice = _personalMessages.FirstOrDefault();
        if (personalNotice is not null)
        {
            _player?.SetServiceNotice(personalNotice.Title, () => Run(() => ShowNoticeAsync(personalNotice, personal: true)));
        }
        else
        {
            _player?.SetServiceNotice(null, null);
        }
        if (_announcementBox is null)
        {
            return;
        }
        // Personal messages come first, followed by feed announcements whose ids are not in the
        // dismissed list.
        var items = _personalMessages.Concat((_updateStatus?.Feed?.Announcements ?? []).Where(n => !_managementPrefs.DismissedNotices.Contains(n.Id))).ToList();
        _announcementBox.IsVisible = items.Count > 0;
        if (items.Count == 0)
        {
            _announcementBox.Child = null;
            return;
        }
        var notice = items[0];
        // A notice is treated as personal when its id matches one of the personal messages.
        var personal = _personalMessages.Any(n => n.Id == notice.Id);
        _announcementBox.Background = Ui.SurfaceRaised;
        var icon = Ui.Icon("info", Ui.TextPrimary, 18);
        icon.Margin = new(0, 0, 14, 0);
        var text = Ui.Stack(4,
            Ui.Text(notice.Title, 15, Ui.TextPrimary, FontWeight.SemiBold),
            Ui.Text(L.T("Neue Mitteilung", "New notice") + " · " + items.Count, 12, Ui.TextSecondary));
        var open = ActionButton(L.T("Lesen", "Read"), null, "glass", () => ShowNoticeAsync(notice, personal));
        var row = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        row.Children.Add(icon);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        Grid.SetColumn(open, 2);
        row.Children.Add(open);
        _announcementBox.Child = row;
    }

    /// <summary>Shows a notice. Personal notices are acknowledged on the panel; feed notices are hidden on this device.</summary>
    private async Task ShowNoticeAsync(AppNotice notice, bool personal)
    {
        // The token is read before the dialog opens, since the registration may be cleared while
        // the dialog is showing.
        string? token = _registration?.Token;
        var frame = new Border();
        var dialog = GlassWindow("NoticeWindow", notice.Title, 620, 540, frame);
        var actions = new List<Control>();
        if (notice.Url.Length > 0)
        {
            actions.Add(Ui.Button(L.T("Mehr erfahren", "Learn more"), null, "primary", () => OpenUrl(notice.Url)));
        }
        // "Mark as read" becomes the primary button only when there is no "Learn more" link.
        actions.Add(Ui.Button(L.T("Als gelesen markieren", "Mark as read"), "check", actions.Count == 0 ? "primary" : "glass", () => dialog.Close(true)));
        foreach (var action in actions)
        {
            action.Classes.Add("hero");
        }
        frame.Child = UpdateLayout(personal ? L.T("Persönliche Mitteilung", "Personal notice") : L.T("Neuigkeiten", "News"),
            Ui.TextSecondary, notice.Title, notice.Body, null, actions,
            Ui.Button(L.T("Später lesen", "Read later"), null, "nav", () => dialog.Close(false)));
        // Any result other than true, such as "Read later", leaves the notice pending.
        if (!await ShowModalAsync<bool>(dialog))
        {
            return;
        }
        // Personal notices are acknowledged on the panel before being removed, so a failed call
        // leaves them listed. Other notices, or personal ones without a token or panel, are
        // dismissed locally and saved.
        if (personal && token is not null && _panel is not null)
        {
            await _panel.AcknowledgeAsync(token, notice.Id, _managementCts.Token);
            _personalMessages.RemoveAll(n => n.Id == notice.Id);
        }
        else
        {
            _managementPrefs.DismissedNotices.Add(notice.Id);
            _managementPrefs.Save(ManagementPreferencesPath);
        }
        // Redraws so the next pending notice, if any, takes the freed place.
        RefreshAnnouncements();
    }
}
