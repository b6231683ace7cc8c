/*
 * Helpers of the main window that fill content rows and keep connection and dialog state in step
 * with what the user sees. Server addresses are ordered by cached probe results. The connection
 * selector switches between HTTPS and HTTP and then resyncs itself to the scheme actually in use.
 * Background loads for the similar-titles shelf and the new-episodes row drop service and HTTP
 * failures, so a failed fetch leaves that part out. The new-episodes feed fetches details one
 * candidate at a time, stops once it is no longer current, and redraws only when the unseen
 * episodes change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Commands come first, followed by the awaited index entries.
    /// </summary>
    private async Task<PaletteEntry[]> PaletteSourceAsync() =>
        PaletteCommands().Concat(await PaletteIndex()).ToArray();

    /// <summary>Unreachable servers go last, the pinned endpoint first, then by health and original order.</summary>
    private IEnumerable<string> RankedAddresses(IReadOnlyList<ProviderEndpoint> endpoints, string? pinned,
        Func<ProviderEndpoint, string?> pick) =>
        endpoints.Select((endpoint, index) => (Endpoint: endpoint, Index: index, Address: pick(endpoint)))
            .Where(x => x.Address is not null)
            .OrderBy(x => HealthRank(x.Address!) == 2)
            .ThenBy(x => x.Endpoint.Id == pinned ? 0 : 1)
            .ThenBy(x => HealthRank(x.Address!))
            .ThenBy(x => x.Index)
            .Select(x => x.Address!);

    /// <summary>
    /// Returns 0 for reachable, 1 for not yet probed and 2 for unreachable. Because RankedAddresses
    /// sorts on rank 2 before the pinned check, a pinned unreachable endpoint lands after an
    /// unprobed unpinned one.
    /// </summary>
    private int HealthRank(string address)
    {
        var probe = Health(address);
        if (probe is null) return 1;
        return probe.Reachable ? 0 : 2;
    }

    private void BindConnectionSelector(ComboBox selector, TextBlock feedback, List<Category> options,
        bool activeHttps, CancellationToken token)
    {
        // Keeps the handler from reacting to its own programmatic reselection in the finally
        // block.
        var syncing = false;
        selector.SelectedItem = options.First(o => o.Id == (activeHttps ? "https" : "http"));
        selector.SelectionChanged += (_, _) => Run(async () =>
        {
            // Reselecting the active scheme is ignored unless the HTTP fallback flag is set, in
            // which case the switch runs again.
            if (syncing || selector.SelectedItem is not Category choice ||
                (choice.Id == "https") == activeHttps && !_usingHttpFallback) return;
            // Disabled while switching so a second selection cannot start another change.
            selector.IsEnabled = false;
            feedback.IsVisible = true;
            feedback.Foreground = Ui.TextSecondary;
            feedback.Text = L.T("Verbindung wird geprüft …", "Checking connection …");
            try
            {
                await ChangeConnectionAsync(choice.Id == "https", token);
                // Read back from the server address so the selector shows the scheme actually in
                // use after the change.
                activeHttps = new Uri(_xc.Server).Scheme == Uri.UriSchemeHttps;
                feedback.Text = L.T("Verbindung gespeichert.", "Connection saved.");
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is ServiceException or IOException or UnauthorizedAccessException)
            {
                // Service errors show their own message; IO and permission errors mean the setting
                // could not be saved.
                feedback.Text = L.T("Wechsel fehlgeschlagen. Deine bisherige Verbindung bleibt aktiv. ",
                        "Could not switch. Your previous connection is still active. ") +
                    (error is ServiceException ? error.Message
                        : L.T("Einstellung konnte nicht gespeichert werden.", "Could not save this setting."));
                feedback.Foreground = Quiet.Error;
            }
            finally
            {
                // Restores the selector to the real scheme after success, failure or cancellation;
                // syncing stops this from re-entering the handler.
                syncing = true;
                selector.SelectedItem = options.First(o => o.Id == (activeHttps ? "https" : "http"));
                syncing = false;
                // With a single option the selector stays disabled.
                selector.IsEnabled = options.Count > 1;
            }
        });
    }

    /// <summary>Keeps the blurred snapshot aligned with the main window while the dialog moves or resizes.</summary>
    private static void TrackBackdrop(Window dialog, Grid frame, Control root, Image backdrop,
        RenderTargetBitmap snapshot)
    {
        void Align()
        {
            // Skipped while either control is detached, since screen positions are then not
            // meaningful.
            if (!frame.IsAttachedToVisualTree() || !root.IsAttachedToVisualTree()) return;
            var framePosition = frame.PointToScreen(default);
            var rootPosition = root.PointToScreen(default);
            var scaling = dialog.RenderScaling;
            // Screen offsets are in device pixels, so dividing by RenderScaling gives layout
            // units. Example: frame 300 px right of root at scaling 1.5 sets Left to -200,
            // shifting the snapshot back under the main window.
            Canvas.SetLeft(backdrop, -(framePosition.X - rootPosition.X) / scaling);
            Canvas.SetTop(backdrop, -(framePosition.Y - rootPosition.Y) / scaling);
        }

        dialog.Opened += (_, _) => Align();
        dialog.PositionChanged += (_, _) => Align();
        dialog.SizeChanged += (_, _) => Align();
        dialog.Closed += (_, _) =>
        {
            // The image lets go of the bitmap before it is disposed.
            backdrop.Source = null;
            snapshot.Dispose();
        };
    }

    /// <summary>
    /// Cancellation is dropped silently; any other exception is recorded under the given area
    /// instead of propagating.
    /// </summary>
    private static async Task GuardedAsync(Func<Task> action, string area)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Diagnostics.Record(area, error);
        }
    }

    /// <summary>
    /// Excludes the current title, titles already started, hidden content and adult content.
    /// </summary>
    private IEnumerable<CatalogItem> NextCandidates(IEnumerable<CatalogItem> pool, CatalogItem item,
        HashSet<string> started) =>
        pool.Where(i => i.Key != item.Key && !started.Contains(i.Key) && IsVisibleContent(i) && !IsAdultContent(i));

    private async Task LoadSimilarTitlesAsync(CatalogItem item, TitleDetails details, ContentControl shelf,
        CatalogItem[] sameCategory, CancellationToken ct)
    {
        IReadOnlyList<CatalogItem> recommended;
        try
        {
            // Cached details for the key are preferred over the passed ones.
            recommended = await RecommendedAsync(item, _details.GetValueOrDefault(item.Key) ?? details, ct);
        }
        catch (Exception error) when (error is ServiceException or HttpRequestException)
        {
            return;
        }
        // Fewer than four recommendations leave the shelf as it is, and so does keyboard focus
        // inside it, since replacing the content would remove the focused element.
        if (ct.IsCancellationRequested || recommended.Count < 4 || shelf.IsKeyboardFocusWithin) return;
        // Recommendations first, then same-category titles, keeping the first of each key, at most
        // 18.
        var items = recommended.Concat(sameCategory).DistinctBy(i => i.Key).Take(18).ToArray();
        var row = MediaRow(L.T("Ähnliche Titel", "More like this"), items, () => ShowCategoryAsync(item));
        row.Name = "SimilarTitles";
        row.Margin = new Thickness(-8, 0, -48, 0);
        shelf.Content = row;
    }

    private sealed class NewEpisodesFeed(MainWindow owner, ProfileStore profile, Func<bool> current,
        ContentControl host, IReadOnlyList<(CatalogItem Item, DateTimeOffset Since)> candidates, CancellationToken ct)
    {
        private readonly List<(TitleDetails Details, DateTimeOffset Since)> _loaded = [];
        private string[]? _shown;

        public bool Accepts(CatalogItem item) =>
            owner.IsVisibleContent(item) && !profile.IsContinueWatchingHidden(item);

        public void Apply()
        {
            // Does nothing once the feed is stale or the window has switched to another profile.
            if (!current() || !ReferenceEquals(profile, owner._profile)) return;
            var fresh = _loaded
                .Select(x => (x.Details, Episodes: EpisodeNews.Unseen(x.Details.Episodes, profile.Data.Progress.Values,
                    x.Details.Item.Key, x.Since)))
                .Where(x => x.Episodes.Count > 0 && !profile.IsContinueWatchingHidden(x.Details.Item))
                .ToArray();
            // One key per title with its unseen episode ids, used to tell whether anything
            // changed.
            var keys = fresh
                .Select(x => $"{x.Details.Item.Key}:{string.Join(',', x.Episodes.Select(e => e.Id))}")
                .ToArray();
            // Skips the redraw when the same titles with the same episodes would be shown again.
            if (_shown is not null && Enumerable.SequenceEqual(_shown, keys)) return;
            _shown = keys;
            host.IsVisible = fresh.Length != 0;
            host.Content = fresh.Length != 0
                ? owner.ContentRow(L.T("Neue Folgen", "New episodes"),
                    fresh.Select(x => owner.NewEpisodesCard(x.Details, x.Episodes)), null)
                : null;
        }

        public async Task LoadAsync()
        {
            // Returns control to the caller before the first details request starts.
            await Task.Yield();
            foreach (var (item, since) in candidates)
            {
                try
                {
                    _loaded.Add((await owner.DetailsAsync(item, ct), since));
                }
                catch (Exception error) when (error is ServiceException or HttpRequestException) { }
                // Stops without applying if the feed went stale during the request.
                if (!current()) return;
            }
            Apply();
        }
    }
}
