/*
 * Connects the window to a per-profile download manager and builds the dialogs and buttons that
 * drive it. StartDownloadSessionAsync replaces any running manager with one for the active
 * profile. Every manager Changed event goes through QueueDownloadsRefresh, which merges bursts
 * into one DownloadsChanged raise on the UI thread, and controls registered through TrackDownloads
 * redraw from that event while they are in the visual tree. A download starts from a confirm or
 * episode dialog that commits the chosen folder, then StartDownloadsAsync builds the entries and
 * enqueues them. On single-connection accounts playback and downloads take turns: pending
 * downloads are suspended before streaming, and new or resumed ones are held or deferred while a
 * stream runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True when the account reports at most one connection. A missing account or MaxConnections
    /// falls back to 1, so the single-connection rules apply by default. For example,
    /// MaxConnections 2 gives false, and 0 or 1 gives true.
    /// </summary>
    private bool ConnectionLimited => (_xc.Account?.MaxConnections ?? 1) <= 1;

    /// <summary>
    /// Creates the manager for the profile's downloads folder. The callback resolves each entry to
    /// its playback URL at offset 0 in MPEG-TS format. The previous manager is stopped and disposed
    /// before the new one loads.
    /// </summary>
    private async Task StartDownloadSessionAsync(ProfileStore profile)
    {
        await StopDownloadSessionAsync();
        var manager = new Core.DownloadManager(profile.CompanionPath("downloads"), entry =>
            _xc.Playback(entry.Item, entry.Episode, 0, LiveStreamFormat.MpegTs).Url);
        // Subscribed before LoadAsync, so any Changed raised during loading already queues a
        // refresh.
        manager.Changed += QueueDownloadsRefresh;
        await manager.LoadAsync();
        // The profile may have changed while LoadAsync was awaited. A manager for a profile that
        // is no longer current is disposed and never stored in _downloads.
        if (!ReferenceEquals(profile, _profile))
        {
            manager.Dispose();
            return;
        }
        _downloads = manager;
        QueueDownloadsRefresh();
        // Paused entries found at load are offered for resuming. One entry gets the singular text,
        // and 3 entries put the count into the message. With zero paused entries no notice
        // appears.
        var paused = manager.Entries.Count(e => e.Status == DownloadStatus.Paused);
        if (paused > 1)
            NotifyUndo(L.T($"{paused} Downloads sind pausiert.", $"{paused} downloads are paused."),
                () => ResumeDownloadsAsync(), L.T("Fortsetzen", "Resume"));
        else if (paused == 1)
            NotifyUndo(L.T("1 Download ist pausiert.", "1 download is paused."),
                () => ResumeDownloadsAsync(), L.T("Fortsetzen", "Resume"));
    }

    /// <summary>
    /// The field is cleared before StopAsync is awaited, so code that runs during the await finds
    /// no manager and returns early. The final refresh lets tracked controls redraw without
    /// download state.
    /// </summary>
    private async Task StopDownloadSessionAsync()
    {
        var manager = _downloads;
        if (manager is null) return;
        _downloads = null;
        manager.Changed -= QueueDownloadsRefresh;
        await manager.StopAsync();
        manager.Dispose();
        QueueDownloadsRefresh();
    }

    /// <summary>
    /// Merges refresh requests. The first call arms a 200 ms delay, and later calls return while it
    /// is pending, so a burst of progress events yields one DownloadsChanged. The lock makes the
    /// check-and-set atomic for callers on any thread. The continuation only posts to the UI
    /// thread.
    /// </summary>
    private void QueueDownloadsRefresh()
    {
        lock (_downloadsRefreshGate)
        {
            if (_downloadsRefreshQueued) return;
            _downloadsRefreshQueued = true;
        }
        _ = Task.Delay(200).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before handlers run, so a change raised by a handler queues a
            // fresh refresh instead of being lost.
            lock (_downloadsRefreshGate) _downloadsRefreshQueued = false;
            // Once the window is shutting down, the event is no longer raised.
            if (!_shuttingDown) DownloadsChanged?.Invoke();
        }), TaskScheduler.Default);
    }

    // Cards, details and buttons mirror the download system live.
    private void TrackDownloads(Control control, Action refresh)
    {
        // Handlers are subscribed on attach and removed on detach, which ties them to the
        // control's presence in the tree. The immediate call catches up on changes missed while
        // the control was detached.
        control.AttachedToVisualTree += (_, _) => { DownloadsChanged += refresh; refresh(); };
        control.DetachedFromVisualTree += (_, _) => DownloadsChanged -= refresh;
    }

    /// <summary>
    /// Resumes paused downloads unless a one-connection account is streaming right now. In that
    /// case they are deferred and a notice says they start after playback. Both branches finish
    /// synchronously and return a completed Task.
    /// </summary>
    private Task ResumeDownloadsAsync()
    {
        if (_downloads is not { } manager) return Task.CompletedTask;
        if (ConnectionLimited && (_player?.IsStreaming ?? false))
        {
            Notify(L.T("Die Downloads starten, sobald die Wiedergabe endet.", "Downloads start once playback ends."));
            manager.DeferAll();
            return Task.CompletedTask;
        }
        manager.ResumeAll();
        return Task.CompletedTask;
    }

    // A movie or episode that is saved locally plays from its own file.
    private PlaybackRequest? LocalPlayback(CatalogItem item, Episode? episode, long resumeMs)
    {
        // Movie entries are keyed by the item key alone and episodes by "itemKey:episodeId". For
        // example, item "m12" with episode "7" gives "m12:7".
        var key = episode is null ? item.Key : item.Key + ":" + episode.Id;
        // Null when there is no manager or no local file for the key. Otherwise the request points
        // at the file's URI and keeps the resume position.
        var local = _downloads?.LocalFile(key);
        return local is null ? null
            : new PlaybackRequest(item, new Uri(local), episode?.Title ?? item.DisplayName, key, true, resumeMs, episode);
    }

    /// <summary>
    /// Decides whether playback may use the connection. It returns true at once when nothing is
    /// pending or the account allows several connections. Otherwise the user chooses: Cancel or
    /// closing returns false, and confirming suspends the manager before returning true.
    /// </summary>
    private async Task<bool> FreeConnectionForPlaybackAsync()
    {
        if (_downloads is not { HasPending: true } manager || !ConnectionLimited) return true;
        var dialog = ModalWindow(L.T("Download läuft", "Download in progress"), 480);
        var cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
        cancel.IsCancel = true;
        var confirm = ModalButton(L.T("Pausieren & abspielen", "Pause & play"), "play", "primary", () => dialog.Close(true));
        confirm.Name = "PauseDownloadsForPlayback";
        dialog.Content = ModalFrame(dialog, "download", Ui.Action,
            L.T("Download läuft gerade", "A download is running"),
            L.T("Dein Zugang erlaubt nur eine gleichzeitige Verbindung. Zum Abspielen wird der Download pausiert und danach automatisch fortgesetzt.",
                "Your account allows only one connection at a time. The download pauses for playback and continues automatically afterwards."),
            null, [cancel, confirm], () => dialog.Close(false));
        // Focus moves to the pause-and-play button when the window opens, so keyboard activation
        // picks it.
        dialog.Opened += (_, _) => confirm.Focus();
        if (!await ShowModalAsync<bool>(dialog)) return false;
        await manager.SuspendAsync();
        return true;
    }

    private static string EntryTitle(CatalogItem item, Episode? episode) =>
        episode is null ? item.DisplayName : episode.Title;

    /// <summary>
    /// Season and episode numbers are padded to two digits, and only the episode letter differs by
    /// language. For example, season 1 episode 5 gives "S01 · E05" in English.
    /// </summary>
    private static string EpisodeCode(Episode episode) =>
        L.T($"S{episode.Season:00} · F{episode.Number:00}", $"S{episode.Season:00} · E{episode.Number:00}");

    /// <summary>
    /// Queues one entry per element of episodes, where a null element stands for the movie itself.
    /// Unless confirmed is set, the confirm dialog runs first: a single entry shows the item title,
    /// and several show only the count. Cancelling queues nothing.
    /// </summary>
    private async Task StartDownloadsAsync(CatalogItem item, IReadOnlyList<Episode?> episodes, bool confirmed = false)
    {
        var manager = _downloads;
        if (manager is null) return;
        var count = episodes.Count;
        var folder = DownloadSettings.Folder;
        if (!confirmed)
        {
            if (!await ConfirmDownloadAsync(count == 1 ? item.DisplayName : null, count)) return;
            // Read again because committing in the dialog may have changed
            // DownloadSettings.Folder.
            folder = DownloadSettings.Folder;
        }

        // Entries are added in the order given. The episode dialog sorts by season then number,
        // so downloads queue in viewing order; each file is named as DownloadNaming says.
        var entries = episodes.Select(episode => new DownloadEntry
        {
            Item = item, Episode = episode, Title = EntryTitle(item, episode),
            FilePath = DownloadNaming.PathFor(folder, item, episode)
        }).ToArray();
        // On a one-connection line a running stream keeps the connection: the new entries wait
        // for ResumeSuspended when playback ends.
        await manager.EnqueueAsync(entries, hold: ConnectionLimited && (_player?.IsStreaming ?? false));
        // Undo removes every entry just queued, one after another, through the captured manager.
        NotifyUndo(count == 1 ? L.T("Download in deiner Voucher-Library.", "Download in your voucher library.")
                              : L.T($"{count} Downloads in deiner Voucher-Library.", $"{count} downloads in your voucher library."),
            async () => { foreach (var entry in entries) await manager.RemoveAsync(entry.Id, true); });
    }

    /// <summary>
    /// Builds the folder row and connection warning shared by both download dialogs. Picking a
    /// folder updates the label and tooltip and reports it through chosen. Nothing is saved here;
    /// the dialog's start button commits it. The Change button gets an empty action and does its
    /// work in an async Click handler that awaits the folder picker.
    /// </summary>
    private Control DownloadNotice(Window dialog, Action<string> chosen)
    {
        var settings = DownloadSettings;
        var path = Ui.Text(settings.Folder, 13, null, FontWeight.SemiBold);
        path.Name = "DownloadFolder";
        path.MaxLines = 1;
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(path, settings.Folder);
        var change = ModalButton(L.T("Ändern …", "Change …"), null, "glass", () => { });
        change.Name = "ChangeDownloadFolder";
        change.MinWidth = 0;
        change.Click += async (_, _) =>
        {
            // The picker comes from the dialog's own storage provider, so it opens over the modal.
            var picked = await dialog.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = L.T("Speicherort für Downloads", "Download location"),
                AllowMultiple = false
            });
            // A cancelled picker yields no entries, and a folder without a local path is ignored.
            // In both cases the shown folder stays unchanged.
            if (picked.Count == 0) return;
            var local = picked[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(local)) return;
            // A picked folder that already is the download folder is kept as it is.
            var folder = Path.GetFileName(local.TrimEnd('\\', '/'))
                .Equals("RALDEZA-Downloads", StringComparison.OrdinalIgnoreCase)
                ? local : Path.Combine(local, "RALDEZA-Downloads");
            // Other folders get the fixed subfolder name appended. Picking C:\Media gives C:\Media
            // plus that subfolder, while picking the subfolder itself keeps it. Trailing slashes
            // are trimmed before the name comparison.
            path.Text = folder;
            ToolTip.SetTip(path, folder);
            chosen(folder);
        };
        var iconHolder = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(11), Background = Ui.GlassFill, Child = Ui.Icon("folder", Ui.TextPrimary, 18) };
        var box = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        box.Children.Add(iconHolder);
        // Until a folder has been chosen once, the label explains where downloads go and the box
        // uses the glass fill. Afterwards it reads "Location" on the hairline background.
        var label = Ui.Stack(2,
            Ui.Text(settings.Chosen ? L.T("Speicherort", "Location") : L.T("Hier werden deine Downloads gespeichert", "Your downloads are saved here"), 12, Ui.TextSecondary),
            path);
        Grid.SetColumn(label, 1);
        box.Children.Add(label);
        Grid.SetColumn(change, 2);
        box.Children.Add(change);
        var location = new Border
        {
            Child = box,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            Background = settings.Chosen ? Ui.Hairline : Ui.GlassFill
        };
        var copy = Ui.Stack(6,
            Ui.Text(L.T("Während des Downloads nutzt die App eine Verbindung deines IPTV-Zugangs. Nutze deinen Zugang in dieser Zeit nicht auf einem anderen Gerät – sonst kann der Download abbrechen.",
                "While downloading, the app uses one connection of your IPTV account. Don't use your account on another device meanwhile – the download could break off."), 13, Ui.TextPrimary));
        // The hint about pausing for streams appears only on one-connection accounts.
        if (ConnectionLimited)
            copy.Children.Add(Ui.Text(L.T("Dein Zugang erlaubt eine Verbindung. Wenn du währenddessen etwas streamst, pausiert der Download und läuft danach weiter.",
                "Your account allows one connection. If you stream meanwhile, the download pauses and continues afterwards."), 12, Ui.TextSecondary));
        return Ui.Stack(12, location, AmberNotice("DownloadConnectionWarning", copy, new Thickness(12, 11), 12));
    }

    /// <summary>
    /// Wraps copy in a rounded box with an info icon in the paused colour. The background is that
    /// colour at 10 % opacity, and copy sits in the second grid column.
    /// </summary>
    private static Border AmberNotice(string name, Control copy, Thickness padding, double radius)
    {
        var icon = Ui.Icon("info", DownloadPaused, 18);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 0, 0);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        grid.Children.Add(icon);
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        return new Border
        {
            Name = name,
            Child = grid,
            Padding = padding,
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(DownloadPaused.Color, 0.1)
        };
    }

    /// <summary>
    /// Checks on a worker thread that the folder is writable. It returns a localized error message
    /// on failure or null on success. The setting is written when it was never chosen or differs,
    /// so confirming the default folder the first time still marks it as chosen.
    /// </summary>
    internal async Task<string?> CommitDownloadFolderAsync(string folder)
    {
        if (!await Task.Run(() => DownloadPreferences.IsWritable(folder)))
            return L.T("In diesen Ordner kann nicht gespeichert werden. Bitte wähle einen anderen.",
                "This folder is not writable. Please choose another one.");
        if (!DownloadSettings.Chosen || DownloadSettings.Folder != folder)
            await DownloadSettings.SetAsync(folder);
        return null;
    }

    /// <summary>
    /// Resolves true only after the folder has been committed. The folder variable is updated by
    /// DownloadNotice's callback, so the latest pick is the one committed.
    /// </summary>
    private async Task<bool> ConfirmDownloadAsync(string? movieTitle, int count)
    {
        var dialog = ModalWindow(L.T("Herunterladen", "Download"), 520);
        var folder = DownloadSettings.Folder;
        var error = Ui.Text("", 13, DownloadFailed);
        error.IsVisible = false;
        var stack = Ui.Stack(12,
            DownloadNotice(dialog, value => folder = value),
            error);
        var cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
        cancel.IsCancel = true;
        var start = ModalButton(L.T("Download starten", "Start download"), "download", "primary", () => { });
        start.Name = "ConfirmDownload";
        start.Click += async (_, _) =>
        {
            // Disabled while the commit runs so repeated clicks can't commit twice. A failure
            // shows the message, keeps the dialog open and re-enables the button.
            start.IsEnabled = false;
            var failure = await CommitDownloadFolderAsync(folder);
            if (failure is null) dialog.Close(true);
            else
            {
                error.Text = failure;
                error.IsVisible = true;
                start.IsEnabled = true;
            }
        };
        // A movie title selects the single-file wording. Otherwise the count fills the episode
        // wording.
        var message = movieTitle is not null
            ? L.T($"„{movieTitle}“ wird als Originaldatei gespeichert – mit allen Tonspuren und Untertiteln.",
                  $"“{movieTitle}” is saved as the original file – with every audio track and subtitle.")
            : L.T($"{count} Episoden werden nacheinander als Originaldateien gespeichert.",
                  $"{count} episodes are saved one after another as original files.");
        dialog.Content = ModalFrame(dialog, "download", Ui.Action, L.T("Herunterladen", "Download"),
            message, stack, [cancel, start], () => dialog.Close(false));
        dialog.Opened += (_, _) => start.Focus();
        return await ShowModalAsync<bool>(dialog);
    }

    // The choice is the download: selecting everything in a season and
    // starting saves exactly those episodes as original files.
    private async Task ShowEpisodeDownloadDialogAsync(TitleDetails details)
    {
        // No dialog opens without a manager or without episodes, which also keeps seasons[0] valid
        // below.
        if (_downloads is not { } manager || details.Episodes.Count == 0) return;
        var item = details.Item;
        var dialog = ModalWindow(L.T("Episoden herunterladen", "Download episodes"), 640);
        // Distinct season numbers in ascending order. The first one is shown when the dialog
        // opens.
        var seasons = details.Episodes.Select(e => e.Season).Distinct().Order().ToArray();
        // Selection holds "itemKey:episodeId" keys across all seasons, so switching seasons keeps
        // earlier picks.
        var selected = new HashSet<string>();
        var season = seasons[0];
        var seasonChips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var chipsPanel = new ScrollViewer
        {
            Content = seasonChips,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var everything = new CheckBox { Name = "SelectWholeSeason", Content = L.T("Ganze Staffel", "Whole season") };
        var list = new StackPanel { Name = "EpisodeDownloadList", Spacing = 4 };
        var scroll = new ScrollViewer
        {
            Content = list,
            MaxHeight = 330,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var summary = Ui.Text("", 13, Ui.TextSecondary);
        var start = ModalButton("", "download", "primary", () => { });
        start.Name = "StartEpisodeDownloads";
        var cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
        cancel.IsCancel = true;
        var folder = DownloadSettings.Folder;
        var error = Ui.Text("", 13, DownloadFailed);
        error.IsVisible = false;
        // Set while UpdateEpisodeDownload rewrites the whole-season checkbox, so its change
        // handler ignores events the redraw causes.
        var updating = false;

        foreach (var number in seasons)
        {
            // Tag carries the season number so the redraw can find the chip of the current season.
            var chip = new ToggleButton { Content = L.T("Staffel ", "Season ") + number.ToString(L.Culture), Tag = number, Name = "DownloadSeason_" + number };
            chip.Classes.Add("chip");
            chip.Click += (_, _) =>
            {
                // Each chip captures its own season number. Clicking makes that season current and
                // rebuilds the list.
                season = number;
                UpdateEpisodeDownload();
            };
            seasonChips.Children.Add(chip);
        }

        // Rebuilds the dialog state from season and selected: chip states, the current season's
        // rows sorted by number, the whole-season box, the summary and the start button. It runs
        // after every change, so rows are recreated rather than updated.
        void UpdateEpisodeDownload()
        {
            updating = true;
            // A ToggleButton flips itself on click. This loop sets every chip explicitly, so only
            // the current season's chip stays checked.
            foreach (var child in seasonChips.Children)
                if (child is ToggleButton chip && (int?)chip.Tag == season) chip.IsChecked = true;
                else if (child is ToggleButton other) other.IsChecked = false;
            list.Children.Clear();
            foreach (var episode in details.Episodes.Where(e => e.Season == season).OrderBy(e => e.Number))
            {
                var key = item.Key + ":" + episode.Id;
                // Each row's initial state comes from the selection set. The change handler is
                // attached afterwards, so this assignment raises nothing.
                var check = new CheckBox { IsChecked = selected.Contains(key), MinWidth = 0 };
                var text = Ui.Stack(1, Ui.Text(EpisodeCode(episode), 11, Ui.Action, FontWeight.SemiBold),
                    Ui.Text(episode.Title, 13, null, FontWeight.SemiBold));
                if (episode.Plot is { } overview && !string.IsNullOrWhiteSpace(overview))
                {
                    var synopsis = Ui.Text(overview, 12, Ui.TextSecondary);
                    synopsis.MaxLines = 2;
                    text.Children.Add(synopsis);
                }
                Grid.SetColumn(text, 1);
                var row = new Border
                {
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        ColumnSpacing = 12,
                        Children =
                        {
                            check,
                            text
                        }
                    },
                    Padding = new Thickness(10),
                    CornerRadius = new CornerRadius(11),
                    Background = check.IsChecked == true ? Ui.Hairline : Brushes.Transparent,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // Pressing anywhere on the row toggles the checkbox, whose handler updates the
                // selection.
                row.PointerPressed += (_, _) => check.IsChecked = check.IsChecked != true;
                check.IsCheckedChanged += (_, _) =>
                {
                    if (check.IsChecked == true) selected.Add(key);
                    else selected.Remove(key);
                    // Redrawing replaces this row and its checkbox with fresh ones that reflect
                    // the new selection and background.
                    UpdateEpisodeDownload();
                };
                list.Children.Add(row);
            }
            var all = details.Episodes.Where(e => e.Season == season).ToArray();
            // Checked only when the season has episodes and every one is selected. For example, 4
            // of 5 selected leaves it unchecked.
            everything.IsChecked = all.Length > 0 && all.All(e => selected.Contains(item.Key + ":" + e.Id));
            // Summary and button count the selection across all seasons, not only the visible one.
            // With nothing selected, Start is disabled.
            summary.Text = selected.Count == 0
                ? L.T("Wähle mindestens eine Episode aus.", "Choose at least one episode.")
                : L.T($"{selected.Count} Episoden ausgewählt", $"{selected.Count} episodes selected");
            start.Content = selected.Count == 0
                ? L.T("Herunterladen", "Download")
                : selected.Count == 1
                    ? L.T("Episode herunterladen", "Download episode")
                    : L.T($"{selected.Count} Episoden herunterladen", $"Download {selected.Count} episodes");
            start.IsEnabled = selected.Count > 0;
            updating = false;
        }

        // Adds or removes every episode of the current season only. Selections in other seasons
        // stay as they are.
        everything.IsCheckedChanged += (_, _) =>
        {
            if (updating) return;
            foreach (var episode in details.Episodes)
                if (episode.Season == season)
                    if (everything.IsChecked == true) selected.Add(item.Key + ":" + episode.Id);
                    else selected.Remove(item.Key + ":" + episode.Id);
            UpdateEpisodeDownload();
        };
        // Start only commits the folder and closes with true. Episodes are queued after the dialog
        // returns.
        start.Click += async (_, _) =>
        {
            start.IsEnabled = false;
            var failure = await CommitDownloadFolderAsync(folder);
            if (failure is null)
            {
                dialog.Close(true);
                return;
            }
            error.Text = failure;
            error.IsVisible = true;
            // The error colour is set again here before the message is shown.
            error.Foreground = DownloadFailed;
            start.IsEnabled = true;
        };
        var column = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        column.Children.Add(chipsPanel);
        Grid.SetColumn(everything, 1);
        everything.VerticalAlignment = VerticalAlignment.Center;
        column.Children.Add(everything);
        var framed = new Border
        {
            Child = scroll,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(12),
            Background = Ui.Hairline
        };
        var body = Ui.Stack(12, column, framed, summary);
        // The notice only shows while no download is pending yet.
        if (!manager.HasPending) body.Children.Add(DownloadNotice(dialog, value => folder = value));
        body.Children.Add(error);
        dialog.Content = ModalFrame(dialog, "download", Ui.Action, L.T("Episoden herunterladen", "Download episodes"),
            item.DisplayName + L.T(" · Episoden werden nacheinander als Originaldateien gespeichert.",
                                   " · Episodes are saved one after another as original files."),
            body, [cancel, start], () => dialog.Close(false));
        // Draws once before the dialog opens, so rows, chips and button text are in place from the
        // start.
        UpdateEpisodeDownload();
        // A cancelled or closed dialog, or an empty selection, queues nothing.
        if (!await ShowModalAsync<bool>(dialog) || selected.Count == 0) return;
        // Keys are mapped back to episodes sorted by season then number, so the queue follows
        // viewing order whatever the click order. confirmed skips the second dialog because the
        // folder was committed here.
        var chosen = details.Episodes
            .Where(e => selected.Contains(item.Key + ":" + e.Id))
            .OrderBy(e => e.Season).ThenBy(e => e.Number).ToArray();
        await StartDownloadsAsync(item, chosen, confirmed: true);
    }

    /// <summary>
    /// Downloading shows the rounded percentage; for example, Fraction 0.376 gives "38 %". Any
    /// status not listed gets the failed label and colour.
    /// </summary>
    private static Control DownloadStatusChip(DownloadEntry entry)
    {
        var (text, brush) = entry.Status switch
        {
            DownloadStatus.Completed => (L.T("Offline verfügbar", "Available offline"), (IBrush)DownloadDone),
            DownloadStatus.Downloading => ($"{Math.Round(entry.Fraction * 100).ToString(L.Culture)} %", Ui.TextPrimary),
            DownloadStatus.Queued => (L.T("In Warteschlange", "Queued"), Ui.TextSecondary),
            DownloadStatus.Paused => (L.T("Pausiert", "Paused"), DownloadPaused),
            _ => (L.T("Fehlgeschlagen", "Failed"), DownloadFailed)
        };
        return new Border
        {
            Child = Ui.Text(text, 11, brush, FontWeight.SemiBold),
            Background = Ui.Hairline,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// No button for live items or when no manager exists. The entry is looked up by the item key
    /// alone. A click deletes a completed download, drops an unfinished one with undo, or opens the
    /// title download dialog.
    /// </summary>
    private Button? DownloadAction(CatalogItem item, TitleDetails? details)
    {
        if (item.Kind == MediaKind.Live || _downloads is null) return null;
        var button = new Button { Name = "DownloadTitle" };
        button.Classes.Add("glass");
        button.Classes.Add("hero");
        button.Click += async (_, _) =>
        {
            // The manager is read again at click time because the session may have been stopped or
            // replaced since the button was built.
            if (_downloads is not { } manager) return;
            var entry = manager.Find(item.Key);
            // A completed download is removed, together with its file, after confirmation.
            // Unfinished requests are dropped at once with an undo notice.
            if (entry?.Status == DownloadStatus.Completed) await DeleteDownloadAsync(entry);
            else if (entry?.Status is DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.Paused)
            {
                await manager.RemoveAsync(entry.Id, true);
                // Undo enqueues the same entry object again.
                NotifyUndo(L.T("Download-Anfrage entfernt.", "Download request removed."), () => manager.EnqueueAsync([entry]));
            }
            // A series whose details are still loading fetches them for the episode dialog.
            else await ShowTitleDownloadDialogAsync(item, details);
        };
        // Registers for live updates and draws once now, before the button is attached.
        TrackDownloads(button, SyncDownloadButton);
        SyncDownloadButton();
        return button;

        void SyncDownloadButton()
        {
            var entry = _downloads?.Find(item.Key);
            var busy = entry is { Status: DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.Paused };
            var done = entry?.Status == DownloadStatus.Completed;
            // A busy entry shows progress, where Fraction 0.5 gives "Download · 50 %". A completed
            // one shows play with a remove glyph. Otherwise the icon and text depend on whether
            // the item is a movie.
            button.Content = busy
                ? ButtonLabel("download",
                    $"{L.T("Download", "Download")} · {Math.Round(entry!.Fraction * 100).ToString(L.Culture)} %")
                : done ? ButtonLabel("play",
                        L.T("Film abspielen", "Play movie"), ("remove", L.T("Download entfernen", "Remove download")))
                    : ButtonLabel(item.Kind == MediaKind.Movie ? "download" : "add-to-list",
                        item.Kind == MediaKind.Movie ? L.T("Film herunterladen", "Download movie")
                                                     : L.T("Episoden herunterladen", "Download episodes"));
            ToolTip.SetTip(button, done
                ? L.T("Aus dem Offline-Speicher entfernen (erneut per Klick)", "Remove from the offline storage (click again)")
                : busy ? L.T("Abbrechen & löschen", "Cancel & delete")
                       : item.Kind == MediaKind.Movie ? L.T("Als Originaldatei speichern, schon heute Abend", "Save as the original file, already tonight")
                                                      : L.T("Staffeln oder einzelne Episoden wählen", "Choose seasons or single episodes"));
        }
    }

    /// <summary>
    /// Per-episode form of DownloadAction: a click deletes a completed download, drops an
    /// unfinished one with undo, or starts this single episode through the confirm dialog.
    /// </summary>
    private Button EpisodeDownloadButton(TitleDetails details, Episode episode)
    {
        var key = details.Item.Key + ":" + episode.Id;
        Button button = new() { Name = "EpisodeDownload" };
        button.Classes.Add("icon");
        button.Click += async (_, _) =>
        {
            if (_downloads is not { } manager) return;
            // An episode entry's key has the "itemKey:episodeId" form.
            var entry = manager.Find(key);
            if (entry?.Status == DownloadStatus.Completed) await DeleteDownloadAsync(entry);
            else if (entry?.Status is DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.Paused)
            {
                await manager.RemoveAsync(entry.Id, true);
                NotifyUndo(L.T("Download-Anfrage entfernt.", "Download request removed."), () => manager.EnqueueAsync([entry]));
            }
            else await StartDownloadsAsync(details.Item, [episode]);
        };
        TrackDownloads(button, SyncEpisodeDownload);
        SyncEpisodeDownload();
        return button;

        void SyncEpisodeDownload()
        {
            var entry = _downloads?.Find(key);
            // Remove for completed, download when no entry exists, and close for every other
            // status.
            var icon = entry?.Status == DownloadStatus.Completed ? "remove" : entry is null ? "download" : "close";
            var busy = entry is { Status: DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.Paused };
            button.Content = Ui.Icon(icon);
            ToolTip.SetTip(button, entry?.Status == DownloadStatus.Completed
                ? L.T("Aus dem Offline-Speicher entfernen (erneut per Klick)", "Remove from the offline storage (click again)")
                : busy ? L.T("Download abbrechen & löschen", "Cancel & delete")
                       : L.T("Episode als Originaldatei speichern", "Save the episode as the original file"));
        }
    }

    /// <summary>A button's icon and label; an optional trailing glyph names a second action.</summary>
    private static Control ButtonLabel(string icon, string text, (string Icon, string Label)? extra = null)
    {
        var label = Ui.Row(9, Ui.Icon(icon, size: 18), Ui.Text(text, 14, null, FontWeight.SemiBold));
        if (extra is { } more)
        {
            var glyph = Ui.Icon(more.Icon, Ui.TextSecondary, 16);
            // The trailing glyph gets an automation name, so assistive tools can announce the
            // second action it stands for.
            Avalonia.Automation.AutomationProperties.SetName(glyph, more.Label);
            label.Children.Add(glyph);
        }
        return label;
    }
}
