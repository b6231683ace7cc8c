/*
 * Builds the downloads part of the main window: a header button that shows either a progress ring
 * or a download icon, and a downloads page that shows the target folder and its free space and
 * offers buttons to open or change that folder. Both views pass a local Refresh callback to
 * TrackDownloads and then call it once at once, so they are filled as soon as they are built. The
 * page body is redrawn through FillDownloads, which keeps a progress-callback dictionary and a
 * layout string from one redraw to the next. The remaining helpers format sizes and times, reveal
 * paths in the platform file manager, confirm deletions, and capture a bitmap of the content
 * column to use as the settings backdrop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using BriroRa.Core;
using Path = System.IO.Path;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Draws a grey track circle with an arc over it that starts at -90 degrees. The fraction is
    /// clamped to 0..1 and the sweep is at least 4 degrees, so 0.25 gives 90 degrees, 0 still shows
    /// a 4-degree dot, and 1.7 gives a full circle.
    /// </summary>
    private static Control ProgressRing(double fraction, double size)
    {
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Ellipse
        {
            Stroke = Ui.ProgressTrack, StrokeThickness = 2.5,
        });
        grid.Children.Add(new Arc
        {
            Stroke = Ui.ProgressFill, StrokeThickness = 2.5,
            StartAngle = -90, SweepAngle = Math.Max(4, 360 * Math.Clamp(fraction, 0, 1)),
            StrokeLineCap = PenLineCap.Round,
        });
        return grid;
    }

    /// <summary>
    /// Downloads-Button der Kopfleiste — immer erreichbar, kein Sonderweg je Seite.
    /// </summary>
    private Control HeaderDownloadsButton()
    {
        Button button = new() { Name = "HeaderDownloads" };
        button.Classes.Add("icon");
        button.Click += async (_, _) => await NavigateAsync("Downloads");
        TrackDownloads(button, Refresh);
        Refresh();
        return button;

        void Refresh()
        {
            DownloadManager? manager = _downloads;
            // Leaves the button unchanged while no manager exists or while the button is not
            // attached to a visual root.
            if (manager is null || button.GetVisualRoot() is null) return;
            IReadOnlyList<DownloadEntry> all = manager.Entries;
            bool running = all.Any(entry =>
                entry.Status is DownloadStatus.Downloading or DownloadStatus.Queued);
            Control glyph;
            if (running)
            {
                // Unbestimmt bis zur ersten Fortschrittsmeldung.
                double fraction = all.Where(entry => entry.Status == DownloadStatus.Downloading)
                    .Aggregate(0d, (acc, entry) => acc + (entry.Total == 0
                        ? 0 : (double)entry.Received / entry.Total));
                // The fractions are summed, not averaged. Two downloads that are each half done
                // give 1.0 and a full ring. ProgressRing clamps any sum above 1.
                glyph = ProgressRing(fraction, 15);
                glyph.VerticalAlignment = VerticalAlignment.Center;
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
                button.Foreground = Ui.TextSecondary;
            }
            else
            {
                // Das Glyph aus dem Icon-Bestand: die Darstellung einer Geste gehört
                // auch hier in `Icons`, sonst driftet derselbe Pfeil über zwei Dateien.
                glyph = Ui.Icon("download", size: 15);
                glyph.HorizontalAlignment = HorizontalAlignment.Center;
            }
            button.Content = glyph;
            // The button is highlighted only while the downloads route is showing.
            button.Opacity = ShowingDownloads ? 1 : 0.85;
            button.Background = ShowingDownloads ? Ui.Hairline : Brushes.Transparent;
            // While anything runs, the accessible name counts both downloading and queued entries,
            // for example "Downloads · 3×". Passing null clears the name again once all entries
            // are idle.
            AutomationProperties.SetName(button, running
                ? L.T("Downloads", "Downloads") + " · " +
                  all.Count(entry => entry.Status is DownloadStatus.Downloading or DownloadStatus.Queued) + "×"
                : null);
        }
    }

    /// <summary>
    /// Values below 1 GiB are shown in binary megabytes with a floor of 0.1, so 0 bytes reads "0.1
    /// MB" and 500,000 bytes reads "0.5 MB". A size of 1.5 GiB reads "1.5 GB". L.Culture picks the
    /// decimal separator.
    /// </summary>
    private static string Size(long bytes) => bytes < 1L << 30
        ? Math.Max(0.1, bytes / 1048576.0).ToString("0.0", L.Culture) + " MB"
        : (bytes / (double)(1L << 30)).ToString("0.0", L.Culture) + " GB";

    /// <summary>
    /// „1,2 GB von 3,4 GB · 3,1 MB/s · noch 4 Min."
    /// </summary>
    private static string TransferText(DownloadEntry entry) => entry.Status switch
    {
        DownloadStatus.Downloading when entry.Total > 0 =>
            Size(entry.Received) + L.T(" von ", " of ") + Size(entry.Total) +
            (entry.BytesPerSecond <= 0 ? "" : " · " + Size((long)entry.BytesPerSecond) + "/s · " +
                TimeLeft((entry.Total - entry.Received) / entry.BytesPerSecond)),
        DownloadStatus.Downloading => L.T("Verbindung wird aufgebaut …", "Connecting …"),
        DownloadStatus.Queued => L.T("In Warteschlange", "Queued"),
        DownloadStatus.Paused => (entry.Suspended
                ? L.T("Pausiert während der Wiedergabe", "Paused during playback")
                : L.T("Pausiert", "Paused")) +
            (entry.Total > 0 ? " · " + Size(entry.Received) + L.T(" von ", " of ") + Size(entry.Total) : ""),
        DownloadStatus.Failed => entry.Error,
        _ => Size(entry.Total) +
            (entry.Finished is { } finished ? " · " + finished.ToLocalTime()
                .ToString("d", L.Culture) : ""),
    };

    /// <summary>
    /// TransferText passes the remaining seconds, computed as (Total - Received) / BytesPerSecond,
    /// and only when the rate is positive. For example, 600 MiB left at 5 MiB/s gives 120 s, which
    /// reads "2 min left". 5400 s reads "1.5 h left". Minutes round up, so 61 s becomes 2. Anything
    /// under 60 s reads "almost done".
    /// </summary>
    private static string TimeLeft(double left) =>
        left >= 3600
            ? L.T($"noch {left / 3600:0.0} Std.", $"{left / 3600:0.0} h left")
            : left >= 60 ? L.T($"noch {Math.Ceiling(left / 60)} Min.",
                               $"{Math.Ceiling(left / 60)} min left")
            : L.T("gleich fertig", "almost done");

    /// <summary>Zeigt eine Datei im Dateimanager (macOS Finder / Explorer).</summary>
    private void RevealFile(string path)
    {
        // Only a Win32Exception or InvalidOperationException from Process.Start is turned into a
        // notification. Any other exception propagates.
        try
        {
            // On macOS, open -R selects a file in Finder. For a directory, "--" ends option
            // parsing and the folder itself is opened.
            if (OperatingSystem.IsMacOS() && (File.Exists(path) || Directory.Exists(path)))
            {
                Process.Start(new ProcessStartInfo("/usr/bin/open")
                {
                    ArgumentList = { File.Exists(path) ? "-R" : "--", path },
                });
            }
            else if (OperatingSystem.IsLinux() && (File.Exists(path) || Directory.Exists(path)))
            {
                // The desktop's file manager opens the folder; a file's own folder is shown.
                Process.Start(new ProcessStartInfo("xdg-open")
                {
                    ArgumentList = { Directory.Exists(path) ? path : Path.GetDirectoryName(path)! },
                });
            }
            else if (File.Exists(path))
            {
                // The explorer.exe branches are reached only on platforms other than macOS and
                // Linux, because an existing path on those two is handled above. /select
                // highlights the file inside its folder.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                {
                    UseShellExecute = true,
                });
            }
            else if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"")
                {
                    UseShellExecute = true,
                });
            }
            else
            {
                // A path that exists as neither a file nor a directory only produces a
                // notification, on every platform.
                Notify(L.T("Der Ordner existiert noch nicht.",
                           "The folder does not exist yet."));
            }
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Notify(L.T("Der Ordner konnte nicht geöffnet werden.",
                       "The folder could not be opened."));
        }
    }

    private async Task ChangeDownloadFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L.T("Speicherort für Downloads", "Download location"),
            AllowMultiple = false,
        });
        // A cancelled picker, or a choice without a local path, returns without changing anything.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { Length: > 0 } chosen)
            return;
        // Immer ein Unterordner — sonst läge jede andere Datei im Download-Ordner.
        string folder = Path.GetFileName(chosen.TrimEnd('\\', '/'))
                            .Equals("RALDEZA-Downloads", StringComparison.OrdinalIgnoreCase)
            ? chosen : Path.Combine(chosen, "RALDEZA-Downloads");

        // Because of the subfolder rule, choosing "/Users/a/Movies" stores
        // "/Users/a/Movies/RALDEZA-Downloads", while choosing an existing "raldeza-downloads/"
        // keeps that folder as it is instead of nesting a second one. A non-null result from the
        // commit is a failure message and leaves the page untouched.
        if (await CommitDownloadFolderAsync(folder) is { } failure)
        {
            Notify(failure);
            return;
        }
        Notify(L.T($"Neue Downloads werden in „{folder}“ gespeichert.",
                   $"New downloads are saved in “{folder}”."));
        // Rebuilds whichever view shows the folder, so the new path and its free space appear.
        if (_route == "Downloads") ShowDownloads();
        else if (SettingsOpen) ShowSettings();
    }

    /// <summary>
    /// Freier Platz am Ziellaufwerk, etwa „342 GB frei“.
    /// </summary>
    private static string FreeSpace(string folder)
    {
        try
        {
            // The relative path is made absolute first so that a root can be found, for example
            // "/" on Unix or "D:\" on Windows.
            string? root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (root is not { Length: > 0 }) return "";
            return $"{Size(new DriveInfo(root).AvailableFreeSpace)} " +
                   L.T("frei", "free");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                               or ArgumentException)
        {
            // An empty result makes ShowDownloads omit the free-space suffix.
            return "";
        }
    }

    private bool ShowingDownloads => _route == "Downloads";

    private void ShowDownloads()
    {
        StackPanel stack = Ui.Stack(28);
        stack.Margin = new Thickness(40, 28, 40, 48);
        string folder = DownloadSettings.Folder;
        TextBlock title = Ui.Text(L.T("Downloads", "Downloads"), 36, Ui.TextPrimary, FontWeight.Bold);
        // The separator and free space are appended only when FreeSpace returned text.
        TextBlock place = Ui.Text(
            folder + (FreeSpace(folder) is { Length: > 0 } free ? "  ·  " + free : ""), 13, Ui.TextSecondary);
        place.MaxLines = 1;
        // Long paths are shortened in their middle segments. The tooltip set below keeps the full
        // path readable.
        place.TextTrimming = TextTrimming.PathSegmentEllipsis;
        place.TextWrapping = TextWrapping.NoWrap;
        ToolTip.SetTip(place, folder);
        Grid location = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        location.Children.Add(Ui.Icon("folder", Ui.TextSecondary, 15));
        Grid.SetColumn(place, 1);
        location.Children.Add(place);
        Button open = ActionButton(
            L.T("Ordner öffnen", "Open folder"), "folder", "glass",
            async () => RevealFile(DownloadSettings.Folder));
        open.Name = "OpenDownloadFolder";
        Button change = ActionButton(L.T("Speicherort ändern", "Change location"), null, "glass",
                                     ChangeDownloadFolderAsync);
        change.Name = "ChangeDownloadLocation";
        // Die Schaltflächen stehen bewusst getrennt vom Pfad: ein Icon versteckt in der
        // Pfadkarte lesen hier nur wenige als „ändern".
        Grid top = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 24 };
        top.Children.Add(Ui.Stack(8, title, location));
        StackPanel buttons = Ui.Row(10, open, change);
        buttons.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(buttons, 1);
        top.Children.Add(buttons);
        stack.Children.Add(top);

        // Only this control is refilled by Refresh. The header with its path and free space is
        // built once, which is why a folder change calls ShowDownloads again.
        ContentControl body = new() { Name = "DownloadsBody" };
        stack.Children.Add(body);

        // Both values live in Refresh's closure. They persist across redraws of this page instance
        // and start fresh each time ShowDownloads runs.
        Dictionary<string, Action<DownloadEntry>> progress = [];
        string? layout = null;
        // The nearly zero-weight second column takes the space beyond the 1280 cap, so wide
        // windows keep the content left-aligned instead of stretching it.
        Grid surface = new() { ColumnDefinitions = { new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 1280 },
                                                     new ColumnDefinition(0.001, GridUnitType.Star) } };
        surface.Children.Add(stack);
        ScrollViewer scroll = Ui.Scroll(surface);
        scroll.Name = "DownloadsScroll";
        // The scroll viewer is the control registered with TrackDownloads, and the immediate call
        // fills the body before the page is shown.
        TrackDownloads(scroll, Refresh);
        Refresh();
        _body.Content = scroll;

        // The captured layout is passed by ref, so the value left by one render becomes the input
        // to the next.
        void Refresh() => FillDownloads(body, progress, ref layout);
    }

    /// <summary>
    /// Fills the page body; a redraw that changes no entry's state only updates the progress.
    /// </summary>
    private void FillDownloads(ContentControl body, Dictionary<string, Action<DownloadEntry>> progress, ref string? layout)
    {
        // A new DownloadsScope is made for each redraw. Only the shared progress dictionary and
        // the layout string carry state between redraws, and layout is still null on the first
        // one.
        var view = new DownloadsScope { owner = this, body = body, progress = progress, layout = layout!, folder = DownloadSettings.Folder };
        view.Render();
        // Copies the scope's layout back so the caller's captured variable is updated.
        layout = view.layout;
    }

    private static Control DownloadSection(string title, Button? action, IEnumerable<Control> rows)
    {
        // The title takes the star column and the optional action is placed in the Auto column on
        // the right. Rows follow below in the order given.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(Quiet.RowTitle(title));
        if (action is not null)
        {
            Grid.SetColumn(action, 1);
            header.Children.Add(action);
        }
        var section = Ui.Stack(12, header);
        foreach (var row in rows) section.Children.Add(row);
        return section;
    }

    private static Button RowAction(string icon, string label, string? style, Action action, string name)
    {
        // A null style yields an icon-only button. Any other style yields a labelled button in
        // that style.
        var button = style is null ? Ui.IconButton(icon, label, action) : Ui.Button(label, icon, style, action);
        button.Name = name;
        return button;
    }

    /// <summary>
    /// Löschbestätigung eines Titels.
    /// </summary>
    private async Task DeleteDownloadAsync(DownloadEntry entry)
    {
        var dialog = ModalWindow(L.T("Download löschen", "Delete download"), 460);
        Button keep = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
        // Cancel is both the cancel and the default button, so Enter and Escape each keep the
        // download. Deleting needs an explicit click on Delete.
        keep.IsCancel = true;
        keep.IsDefault = true;
        Button delete = ModalButton(L.T("Löschen", "Delete"), "remove", "primary", () => dialog.Close(true));
        delete.Name = "ConfirmDeleteDownload";
        // Episode entries add their episode code, so the dialog names the exact episode.
        string label = entry.Episode is { } episode
            ? entry.Item.DisplayName + " · " + EpisodeCode(episode)
            : entry.Item.DisplayName;
        dialog.Content = ModalFrame(dialog, "remove", DownloadFailed,
                                    L.T("Download löschen?", "Delete download?"),
                                    L.T($"„{label}“ wird von diesem PC gelöscht. Du kannst den Titel jederzeit erneut herunterladen.",
                                        $"“{label}” is deleted from this PC. You can download it again at any time."),
                                    null, [keep, delete], () => dialog.Close(false), false);
        // The entry is removed and its file deleted only on a true result, and only while a
        // download manager exists.
        if (await this.ShowModalAsync<bool>(dialog) && _downloads is { } downloads)
            await downloads.RemoveAsync(entry.Id, deleteFile: true);
    }

    private void CaptureSettingsBackdrop()
    {
        // Prefers the content column and falls back to the whole body.
        Control? column = _contentColumn ?? (Control)_body;
        // A column that has not been laid out yet, with a width or height under 1, is skipped and
        // leaves the previous frame in place.
        if (column is null || column.Bounds.Width < 1 || column.Bounds.Height < 1) return;
        // Ladeplatzhalter und die Einstellungsseite selbst taugen nicht als Hintergrund.
        if (_body.Content is Control { Name: "LoadingSkeleton" }
            || _body.Content is ScrollViewer { Content: Control { Name: "SettingsPage" } })
            return;
        try
        {
            // The bitmap uses physical pixels. An 800×600 column at scale 2 becomes 1600×1200
            // pixels at 192 DPI, which maps back to 800×600 layout units.
            double scale = RenderScaling;
            PixelSize size = new(Math.Max(1, (int)(column.Bounds.Width * scale)),
                                 Math.Max(1, (int)(column.Bounds.Height * scale)));
            RenderTargetBitmap image = new(size, new Vector(96 * scale, 96 * scale));
            image.Render(column);
            // The old frame is disposed only after the new render succeeds. If rendering throws,
            // the previous frame stays.
            _settingsBackdropFrame?.Dispose();
            _settingsBackdropFrame = image;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Every failure except OutOfMemoryException is recorded and swallowed.
            // OutOfMemoryException propagates.
            Diagnostics.Record("settings-backdrop", error);
        }
    }
}
