/*
 * Opens downloads for a catalog title and draws both the header downloads button and the downloads
 * page from the entries held by _downloads. ShowTitleDownloadDialogAsync sends a series to the
 * episode picker. For other titles it either navigates to the Downloads page, when a usable
 * download already exists, or starts a new one. DownloadsIndicator rebuilds its button face on
 * each Refresh. DownloadsScope.Render compares a layout key with the previous one: when they
 * match, it only hands fresh entries to the callbacks kept in progress; otherwise it clears those
 * callbacks and rebuilds the whole page.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task ShowTitleDownloadDialogAsync(CatalogItem item, TitleDetails? details)
    {
        // Without a download manager there is nothing to open, so the call returns silently.
        if (_downloads is null) return;
        if (item.Kind == MediaKind.Series)
        {
            // Series details are fetched when the caller passed none or the page still shows its
            // first sketch without episodes; an empty episode list ends with a notice and no dialog.
            var d = details is { Episodes.Count: > 0 } ? details : await DetailsAsync(item, _pageCts.Token);
            if (d.Episodes.Count == 0) { Notify(L.T("Für diese Serie sind noch keine Episoden verfügbar.", "No episodes are available for this series yet.")); return; }
            await ShowEpisodeDownloadDialogAsync(d);
            return;
        }
        var existing = _downloads.Find(item.Key);
        // An entry only counts as existing when it has not failed and, if completed, LocalFile
        // still finds its file. For example, a completed entry whose file is gone falls through
        // and downloads again.
        if (existing is not null && existing.Status != DownloadStatus.Failed && (existing.Status != DownloadStatus.Completed || _downloads.LocalFile(item.Key) is not null)) { await NavigateAsync("Downloads"); return; }
        // The item from details is preferred when details exist; the single null element and false
        // are passed as they stand.
        await StartDownloadsAsync(details?.Item ?? item, [null], false);
    }

    private sealed class DownloadsIndicator
    {
        public MainWindow owner;
        public Button button;
        internal void Refresh()
        {
            // A missing manager is treated as an empty list, which hides the button.
            var entries = owner._downloads?.Entries ?? Array.Empty<DownloadEntry>();
            button.IsVisible = entries.Count > 0;
            // Only the first downloading entry drives the ring and the percentage, even when
            // several are running.
            var active = entries.FirstOrDefault(e => e.Status == DownloadStatus.Downloading);
            var panel = new Grid { Width = 26, Height = 26 };
            if (active is not null) panel.Children.Add(ProgressRing(active.Fraction, 26));
            // The icon shrinks from 20 to 13 so it fits inside the 26-pixel ring.
            panel.Children.Add(Ui.Icon("download", Brushes.White, active is null ? 20 : 13));
            bool hasError = entries.Any(e => e.Status == DownloadStatus.Failed), paused = entries.Any(e => e.Status == DownloadStatus.Paused);
            // The dot appears only while nothing is downloading, and a failure outranks a pause
            // for its colour.
            if (active is null && (hasError || paused)) panel.Children.Add(new Ellipse
            {
                Width = 8, Height = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Fill = hasError ? DownloadFailed : DownloadPaused
            });
            button.Content = panel;
            // For example, a Fraction of 0.427 becomes 42.7, which rounds to 43 and gives
            // "Downloads · 43 %".
            var tooltip = active is not null ? L.T("Downloads · ", "Downloads · ") + Math.Round(active.Fraction * 100).ToString(L.Culture) + " %" : hasError ? L.T("Downloads · Fehler", "Downloads · error") : paused ? L.T("Downloads · pausiert", "Downloads · paused") : L.T("Downloads", "Downloads");
            // The same text serves screen readers and the tooltip.
            AutomationProperties.SetName(button, tooltip); ToolTip.SetTip(button, tooltip);
        }
        internal void OnClick(object? sender, RoutedEventArgs e) => owner.Run(OpenAsync);
        internal Task OpenAsync() => owner.NavigateAsync("Downloads");
    }

    private sealed partial class DownloadsScope
    {
        public MainWindow owner;
        public string folder;
        public string layout;
        public Dictionary<string, Action<DownloadEntry>> progress;
        public ContentControl body;
        internal Task RevealFolder()
        {
            owner.RevealFile(folder);
            return Task.CompletedTask;
        }
        internal void Render()
        {
            var entries = owner._downloads?.Entries ?? Array.Empty<DownloadEntry>();
            // The key holds each id, status and Suspended flag, plus the error text for failed
            // entries. Fraction is left out, so progress alone never forces a rebuild.
            var layout = string.Join('|', entries.Select(e => e.Id + e.Status + e.Suspended + (e.Status == DownloadStatus.Failed ? e.Error : "")));
            if (layout == this.layout)
            {
                // This is the fast path: entries without a registered callback are skipped.
                foreach (var e in entries) if (progress.TryGetValue(e.Id, out var act)) act(e);
                return;
            }
            this.layout = layout;
            // Callbacks are cleared before rebuilding, so rows from the old layout stop receiving
            // updates.
            progress.Clear();
            var root = Ui.Stack(28);
            if (owner.ConnectionLimited)
            {
                // The notice is shown only while at least one entry is not yet completed.
                if (entries.Any(e => e.Status != DownloadStatus.Completed))
                    root.Children.Add(AmberNotice("DownloadConnectionNotice",
                        Ui.Text(L.T("Dein Zugang erlaubt eine Verbindung. Downloads pausieren automatisch, wenn du etwas streamst, und laufen danach weiter. Nutze deinen Zugang währenddessen nicht auf einem anderen Gerät.",
                                    "Your account allows one connection. Downloads pause automatically while you stream and continue afterwards. Don't use your account on another device meanwhile."), 13, Ui.TextPrimary),
                        new Thickness(16, 13), 14));
            }
            // Entries are ordered downloading, then queued, then paused, then every other status
            // such as failed. Within each group the oldest Added comes first.
            var active = entries.Where(e => e.Status != DownloadStatus.Completed).OrderBy(e => e.Status switch { DownloadStatus.Downloading => 0, DownloadStatus.Queued => 1, DownloadStatus.Paused => 2, _ => 3 }).ThenBy(e => e.Added).ToArray();
            // The most recently finished download is listed first.
            var done = entries.Where(e => e.Status == DownloadStatus.Completed).OrderByDescending(e => e.Finished).ToArray();
            if (entries.Count == 0)
            {
                var icon = new Border { Width = 104, Height = 104, CornerRadius = new(52), Background = Ui.Surface, Child = Ui.Icon("download", Ui.TextSecondary, 42) };
                var empty = Ui.Stack(16, icon,
                    Ui.Text(L.T("Noch keine Downloads", "No downloads yet"), 24, Ui.TextPrimary, FontWeight.Bold),
                    Ui.Text(L.T("Lade Filme und Serien-Episoden über ihre Detailseite herunter. Sie werden als Originaldatei mit allen Tonspuren gespeichert und lassen sich ohne Stream ansehen.", "Download movies and series episodes from their detail page. They are saved as the original file with every audio track and play without a stream."), 15, Ui.TextSecondary));
                empty.MaxWidth = 560; empty.HorizontalAlignment = HorizontalAlignment.Left; empty.Margin = new(0, 24, 0, 0); empty.Name = "DownloadsEmpty";
                root.Children.Add(empty);
            }
            if (active.Length > 0)
            {
                bool anyPending = active.Any(e => e.IsPending);
                // The label and action are fixed at render time: pause when anything is pending,
                // resume otherwise.
                var toggle = owner.ActionButton(anyPending ? L.T("Alle pausieren", "Pause all") : L.T("Alle fortsetzen", "Resume all"), anyPending ? "pause" : "play", null,
                    new DownloadsToggleScope { anyPending = anyPending, downloads = this }.ToggleAllAsync);
                toggle.Name = "ToggleAllDownloads";
                root.Children.Add(DownloadSection(L.T("Wird geladen", "Downloading"), toggle, active.Select(BuildRow)));
            }
            if (done.Length > 0)
                root.Children.Add(DownloadSection(L.T("Offline verfügbar", "Available offline"), null, done.Select(BuildRow)));
            // Assigning the new root replaces the whole previous page.
            body.Content = root;
        }
    }
}
