/*
 * Keeps a saved list of download entries and runs at most one background loop, which takes the
 * first Queued entry, streams it into a ".part" file beside its target and renames that file when
 * the body is complete. The public methods change entry statuses under one shared lock, then save
 * the list, raise Changed and start the loop through EnsureWorker; the loop picks up those
 * statuses each time it looks for work. A transfer resumes from the partial file's length with an
 * HTTP Range request, follows redirects itself and, after the configured delays, retries failures
 * that IsTransient accepts. StopAsync cancels the running transfer, waits for the loop and saves.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BriroRa.Core;

/// <summary>
/// Downloads im Hintergrund: eine Warteschlange, ein Übertragungs-Arbeiter, stets nur ein Download zur Zeit. Kurz-Abbrüche werden nach einer Pause ab der Teil-Datei wiederholt.
/// </summary>
public sealed class DownloadManager : IDisposable
{
    /// <summary>
    /// Holds one wait per retry, so the defaults allow six attempts in all: after attempts 0 to 4
    /// the loop waits 2, 5, 10, 20 and 30 s, and a failure on attempt 5 is final.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
         TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30)];

    /// <summary>
    /// Headroom of 64 MiB that must stay free on the drive beyond the bytes still to come, checked
    /// in TransferAsync.
    /// </summary>
    private const long SpaceReserve = 64L * 1024 * 1024;

    /// <summary>
    /// Guards _entries, the fields of every entry, and _current, _transfer, _transferDone, _worker
    /// and _disposed.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _stateFile;
    /// <summary>
    /// Called at the start of every attempt, so each retry asks for the URL again.
    /// </summary>
    private readonly Func<DownloadEntry, Uri?> _resolveUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// Serializes only the taking and serializing of snapshots in SaveAsync; the file write itself
    /// happens after release.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    private readonly List<DownloadEntry> _entries = [];
    private readonly TimeSpan _stallTimeout;
    private readonly TimeSpan[] _retryDelays;
    /// <summary>
    /// Non-null while the loop runs; the loop clears it itself, under _gate, once no Queued entry
    /// is left, which lets EnsureWorker start a new one.
    /// </summary>
    private Task? _worker;
    private DownloadEntry? _current;
    private CancellationTokenSource? _transfer;
    /// <summary>
    /// Completes after the loop has closed the partial file and cleared the transfer fields, so
    /// RemoveAsync can wait on it before deleting.
    /// </summary>
    private TaskCompletionSource? _transferDone;
    private bool _disposed;

    public DownloadManager(string stateFile, Func<DownloadEntry, Uri?> resolveUrl,
        HttpMessageHandler? handler = null, TimeSpan? stallTimeout = null,
        TimeSpan[]? retryDelays = null)
    {
        _stateFile = stateFile;
        _resolveUrl = resolveUrl;
        // Longest time allowed with no incoming data, reset before every read and first used for
        // the response headers.
        _stallTimeout = stallTimeout ?? TimeSpan.FromSeconds(45);
        _retryDelays = retryDelays ?? RetryDelays;
        // Automatic redirects are off because SendFollowingRedirectsAsync follows them and sends
        // the Range header on each hop.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = 1, // der Anbieter läßt nur eine Leitung zu
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(1)
        };
        // No overall timeout, because large bodies may take long; stalls are caught by
        // _stallTimeout on a linked token instead.
        _http = AppIdentity.Identify(new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan });
    }

    /// <summary>Änderungen kommen auch von der Arbeiter-Aufgabe aus; Empfänger schwenken selbst auf ihren Ablauf um.</summary>
    public event Action? Changed;

    public IReadOnlyList<DownloadEntry> Entries
    {
        // Returns a copy of the list, but the entries are the same objects, which the loop keeps
        // changing.
        get { lock (_gate) { return [.. _entries]; } }
    }

    /// <summary>Läuft ein Bytestrom gerade?</summary>
    public bool IsTransferring
    {
        get { lock (_gate) { return _current is not null; } }
    }

    public bool HasPending
    {
        get { lock (_gate) { return _entries.Any(e => e.IsPending); } }
    }

    public DownloadEntry? Find(string key)
    {
        lock (_gate) { return _entries.FirstOrDefault(e => e.Key == key); }
    }

    /// <summary>Fertige Datei am Zielort — sonst null, auch wenn ein Eintrag auf Vorrat steht.</summary>
    public string? LocalFile(string key)
    {
        var entry = Find(key);
        // Needs both: a Completed entry whose file was deleted from disk still yields null.
        return entry is { Status: DownloadStatus.Completed } && File.Exists(entry.FilePath)
            ? entry.FilePath : null;
    }

    public async Task LoadAsync()
    {
        // A missing state file, or one over 10 MiB, leaves the list as it is.
        if (!File.Exists(_stateFile) || new FileInfo(_stateFile).Length > 10 * 1024 * 1024) return;
        List<DownloadEntry>? store;
        try
        {
            var json = await File.ReadAllTextAsync(_stateFile);
            store = JsonSerializer.Deserialize<List<DownloadEntry>>(json);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A read or parse error is ignored and no entries are added.
            return;
        }
        lock (_gate)
        {
            // An entry still marked Downloading was cut off mid-transfer; putting it back to
            // Queued lets the loop resume from its partial file.
            foreach (var e in (store ?? []).Where(e => e.Status == DownloadStatus.Downloading))
                e.Status = DownloadStatus.Queued;
            // Saved entries are appended without checking for keys already in the list, and those
            // with a null Item are dropped.
            _entries.AddRange((store ?? []).Where(e => e.Item is not null));
        }
        EnsureWorker();
    }

    /// <summary>Fügt Einträge ein; fertige Einträge, deren Datei noch da ist, werden nicht doppelt geholt.</summary>
    public async Task<int> EnqueueAsync(IEnumerable<DownloadEntry> requests, bool hold = false)
    {
        int added = 0;
        lock (_gate)
        {
            foreach (var request in requests)
            {
                // Matches by Key, so a second request with the same key in one call finds the
                // first one, now Queued, and is neither added nor counted.
                var existing = _entries.FirstOrDefault(e => e.Key == request.Key);
                if (existing is { Status: DownloadStatus.Completed } &&
                    File.Exists(existing.FilePath))
                    continue;
                if (existing is not null)
                {
                    // Queued or Downloading entries are left alone and not counted in the result.
                    if (existing.Status is DownloadStatus.Paused or DownloadStatus.Completed
                        or DownloadStatus.Failed)
                    {
                        // A Completed entry whose file is gone is downloaded again; with hold it
                        // only waits as Paused with Suspended set.
                        existing.Status = hold ? DownloadStatus.Paused : DownloadStatus.Queued;
                        existing.Error = "";
                        existing.Suspended = hold;
                        added++;
                    }
                    continue;
                }
                request.Status = hold ? DownloadStatus.Paused : DownloadStatus.Queued;
                request.Suspended = hold;
                _entries.Add(request);
                added++;
            }
        }
        // With hold nothing becomes Queued, so EnsureWorker starts no loop.
        await SaveAsync();
        Raise();
        EnsureWorker();
        return added;
    }

    public void Pause(string id)
    {
        lock (_gate)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            // Only entries for which IsPending holds are paused.
            if (entry is null || !entry.IsPending) return;
            entry.Status = DownloadStatus.Paused;
            // Cleared so that ResumeSuspended leaves a pause made by hand alone.
            entry.Suspended = false;
            entry.BytesPerSecond = 0;
            // Status is set before cancelling, so the loop's catch sees Paused and does not
            // overwrite it with Failed or Completed.
            if (ReferenceEquals(entry, _current))
                _transfer?.Cancel();
        }
        // The save runs without being awaited; SaveAsync ignores write errors itself.
        _ = SaveAsync();
        Raise();
    }

    public void Resume(string id)
    {
        lock (_gate)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            // Only Paused or Failed entries can be resumed; others are left unchanged.
            if (entry is not { Status: DownloadStatus.Paused or DownloadStatus.Failed })
                return;
            entry.Status = DownloadStatus.Queued;
            entry.Error = "";
            entry.Suspended = false;
        }
        _ = SaveAsync();
        Raise();
        EnsureWorker();
    }

    public void PauseAll()
    {
        // Iterates over a copy, so each Pause takes the lock on its own and saves and raises once
        // per entry.
        foreach (var e in Entries.Where(e => e.IsPending)) Pause(e.Id);
    }

    /// <summary>Markiert angehaltene und fehlgeschlagene Einträge so, daß ResumeSuspended sie später wieder aufnimmt.</summary>
    public void DeferAll()
    {
        lock (_gate)
        {
            foreach (var entry in _entries.Where(e =>
                         e.Status is DownloadStatus.Paused or DownloadStatus.Failed))
            {
                // Failed entries become Paused too and lose their error text, so ResumeSuspended
                // picks them up later.
                entry.Status = DownloadStatus.Paused;
                entry.Error = "";
                entry.Suspended = true;
            }
        }
        _ = SaveAsync();
        Raise();
    }

    public void ResumeAll()
    {
        // Also takes entries marked Suspended and clears that mark.
        lock (_gate)
            foreach (var e in _entries.Where(e =>
                         e.Status is DownloadStatus.Paused or DownloadStatus.Failed))
            { e.Status = DownloadStatus.Queued; e.Error = ""; e.Suspended = false; }
        _ = SaveAsync();
        Raise();
        EnsureWorker();
    }

    /// <summary>
    /// Hält alle anstehenden Einträge an und markiert sie, damit ResumeSuspended sie später wieder aufnimmt; wartet auf den Arbeiter, der laufende Download bleibt Teil-Datei. Rückgabe: ob überhaupt etwas anstand.
    /// </summary>
    public async Task<bool> SuspendAsync()
    {
        bool suspended = false;
        Task? worker;
        lock (_gate)
        {
            // As in Pause, statuses are set before the cancel so the loop keeps them.
            foreach (var entry in _entries.Where(e => e.IsPending))
            {
                entry.Status = DownloadStatus.Paused;
                entry.Suspended = true;
                entry.BytesPerSecond = 0;
                suspended = true;
            }
            _transfer?.Cancel();
            worker = _worker;
        }
        if (worker is not null)
        {
            // The loop returns once it finds no Queued entry; its exceptions are ignored here.
            try { await worker.ConfigureAwait(false); }
            catch (Exception) { }
        }
        // Saves and raises only when at least one entry was pending.
        if (suspended)
        {
            await SaveAsync();
            Raise();
        }
        return suspended;
    }

    /// <summary>Was Suspend abgelegt hat, läuft ab der Teil-Datei weiter; von Hand Angehaltenes bleibt liegen.</summary>
    public void ResumeSuspended()
    {
        bool changed = false;
        lock (_gate)
            foreach (var entry in _entries.Where(e =>
                         e.Suspended && e.Status == DownloadStatus.Paused))
            {
                entry.Status = DownloadStatus.Queued;
                entry.Suspended = false;
                changed = true;
            }
        // Nothing to do when no entry was both Suspended and Paused.
        if (!changed) return;
        _ = SaveAsync();
        Raise();
        EnsureWorker();
    }

    /// <summary>Entfernt den Eintrag: eine laufende Übertragung wird vorher gestoppt, die Teil-Datei geht immer, die fertige Datei nur bei Bedarf.</summary>
    public async Task RemoveAsync(string id, bool deleteFile)
    {
        Task? transferDone = null;
        DownloadEntry? entry;
        lock (_gate)
        {
            entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry is null) return;
            // Removed first so the loop cannot take this entry again.
            _entries.Remove(entry);
            if (ReferenceEquals(entry, _current))
            {
                _transfer?.Cancel();
                transferDone = _transferDone?.Task;
            }
        }
        // Waiting for the current transfer to end ensures the partial file is no longer open for
        // writing before it is deleted.
        if (transferDone is not null)
        {
            try { await transferDone.ConfigureAwait(false); }
            catch (Exception) { }
        }
        // The partial file goes in every case; the finished file only with deleteFile and a
        // Completed status.
        TryDelete(entry.FilePath + ".part");
        if (deleteFile && entry.Status == DownloadStatus.Completed)
            TryDelete(entry.FilePath);
        await SaveAsync();
        Raise();
    }

    private static void TryDelete(string path)
    {
        // IO and permission errors are ignored, so a locked file simply stays.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    private void EnsureWorker()
    {
        lock (_gate)
        {
            // _disposed blocks any new loop after StopAsync or Dispose, and so does a list without
            // any Queued entry.
            if (_disposed || _worker is not null ||
                !_entries.Any(e => e.Status == DownloadStatus.Queued)) return;
            _worker = Task.Run(RunAsync);
        }
    }

    private async Task RunAsync()
    {
        while (true)
        {
            DownloadEntry entry;
            CancellationTokenSource transfer;
            TaskCompletionSource done;
            lock (_gate)
            {
                // Pause/Entfernen des letzten Eintrags dürfen den Arbeiter ohne Aufgabe lassen
                var next = _disposed ? null :
                    _entries.FirstOrDefault(e => e.Status == DownloadStatus.Queued);
                // Clearing _worker under the same lock as the check in EnsureWorker means an entry
                // queued at any moment is either found here or causes a new loop to start.
                if (next is null) { _worker = null; _current = null; return; }
                entry = next;
                // Takes the first Queued entry in list order, so entries run in the order they
                // were added.
                entry.Status = DownloadStatus.Downloading;
                entry.Error = "";
                _current = entry;
                _transfer = transfer = new CancellationTokenSource();
                // Continuations run asynchronously, so a waiting RemoveAsync does not carry on
                // inside this loop's finally block.
                _transferDone = done =
                    new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            Raise();
            try
            {
                await TransferWithRetriesAsync(entry, transfer.Token).ConfigureAwait(false);
                // Only a Downloading entry becomes Completed; a pause or remove that came first
                // keeps its status.
                lock (_gate)
                    if (entry.Status == DownloadStatus.Downloading)
                    {
                        entry.Status = DownloadStatus.Completed;
                        entry.Finished = DateTimeOffset.UtcNow;
                    }
            }
            catch (OperationCanceledException) when (transfer.IsCancellationRequested)
            {
                // Pause/Entfernen/Beenden setzt vorher den Statuswert; hier keine rückwirkende Änderung
            }
            catch (Exception ex)
            {
                // Same guard as above: a status set by Pause, Suspend or Stop is kept.
                lock (_gate)
                    if (entry.Status == DownloadStatus.Downloading)
                    {
                        entry.Status = DownloadStatus.Failed;
                        entry.Error = Describe(ex);
                    }
            }
            finally
            {
                lock (_gate)
                {
                    entry.BytesPerSecond = 0;
                    _current = null;
                    _transfer = null;
                    _transferDone = null;
                }
                // The source is disposed before waiters are released, and by then _transfer no
                // longer refers to it.
                transfer.Dispose();
                done.TrySetResult();
            }
            // Saves after every entry, whatever the outcome.
            await SaveAsync().ConfigureAwait(false);
            Raise();
        }
    }

    /// <summary>
    /// Picks the message pair for the final error; anything not matched, including transient errors
    /// after the last retry, gets the dropped-connection text. The text or json page that
    /// TransferAsync reports as 403 ends up as the refusal message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        DownloadSpaceException => Localization.T("Nicht genug freier Speicherplatz am Speicherort.",
            "Not enough free space at the download location."),
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
            Localization.T("Der Anbieter hat den Download abgelehnt. Läuft dein Zugang gerade auf einem anderen Gerät?",
                "The provider refused the download. Is your account in use on another device?"),
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
            Localization.T("Die Datei ist beim Anbieter nicht mehr verfügbar.",
                "The file is no longer available from the provider."),
        UnauthorizedAccessException =>
            Localization.T("Keine Schreibrechte am Speicherort.", "No permission to write to the download location."),
        _ => Localization.T("Die Verbindung wurde mehrfach unterbrochen. Du kannst den Download fortsetzen.",
            "The connection dropped repeatedly. You can resume the download.")
    };

    private async Task TransferWithRetriesAsync(DownloadEntry entry, CancellationToken ct)
    {
        // Example with the default delays: a timeout on attempt 2 waits 10 s and then tries again
        // from the current partial file.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await TransferAsync(entry, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested &&
                attempt < _retryDelays.Length && IsTransient(ex))
            {
                // Shows zero speed while waiting for the next attempt.
                lock (_gate) entry.BytesPerSecond = 0;
                Raise();
                // A cancel during the wait throws OperationCanceledException, which RunAsync
                // treats as a pause or removal.
                await Task.Delay(_retryDelays[attempt], ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Only 404 and 410 are excluded among HTTP errors, so 401 and 403 are retried. A cancellation
    /// counts as transient, but the caller's filter lets it through only when the outer token was
    /// not cancelled, which means a timeout.
    /// </summary>
    private static bool IsTransient(Exception ex) => ex switch
    {
        DownloadSpaceException or UnauthorizedAccessException => false,
        HttpRequestException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone } => false,
        HttpRequestException or IOException or TimeoutException or OperationCanceledException => true,
        _ => false
    };

    private async Task TransferAsync(DownloadEntry entry, CancellationToken ct)
    {
        var part = entry.FilePath + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(entry.FilePath)!);
        // The length of the partial file is where the request resumes; without it the range starts
        // at 0 and no Range header is sent.
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;

        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This stall timer also limits the wait for headers across every redirect hop.
        transfer.CancelAfter(_stallTimeout);
        using var response = await SendFollowingRedirectsAsync(
            _resolveUrl(entry)!, offset, transfer.Token).ConfigureAwait(false);
        // A 416 answer while the partial file already holds the whole recorded Total means nothing
        // is left to fetch. With other lengths, EnsureSuccessStatusCode throws.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0 &&
            offset == entry.Total)
        {
            // Nichts mehr übrig: die Teil-Datei ist bereits vollständig
            Complete(entry, part);
            return;
        }
        response.EnsureSuccessStatusCode();
        var media = response.Content.Headers.ContentType?.MediaType;
        // A text or json body is treated as a refusal, not stored as the file.
        if (media is not null && (media.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
                                  media.Contains("json", StringComparison.OrdinalIgnoreCase)))
            throw new HttpRequestException("The provider returned a page instead of the file.",
                null, HttpStatusCode.Forbidden);
        // A server that ignores Range answers 200 with the whole body, so the offset drops to 0
        // and the file is created anew below.
        bool resuming = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!resuming) offset = 0;
        var remoteLength = response.Content.Headers.ContentLength;
        lock (_gate)
        {
            // Example: a partial file of 300 MB and a 206 reply with Content-Length 700 MB give
            // Total 1000 MB; an unknown length gives 0.
            entry.Total = remoteLength is > 0 ? offset + remoteLength.Value : 0;
            entry.Received = offset;
        }
        // Platz vorher prüfen, damit eine volle Platte nicht erst mitten im Lauf auffällt
        var needed = remoteLength.GetValueOrDefault();
        // Only the bytes still to come are counted: 700 MB left needs 700 MB plus 64 MiB free on
        // that drive.
        var disk = Path.GetPathRoot(Path.GetFullPath(entry.FilePath));
        if (needed > 0 && !string.IsNullOrEmpty(disk) &&
            new DriveInfo(disk).AvailableFreeSpace < needed + SpaceReserve)
            throw new DownloadSpaceException();
        Raise();

        // Appends when resuming and otherwise truncates; readers may open the partial file
        // meanwhile.
        await using (var file = new FileStream(part, resuming ? FileMode.Append : FileMode.Create,
                         FileAccess.Write, FileShare.Read, 64 * 1024, true))
        await using (var stream = await response.Content.ReadAsStreamAsync(transfer.Token)
                         .ConfigureAwait(false))
        {
            var buffer = new byte[256 * 1024];
            long position = offset;
            long sinceReport = 0;
            var clock = Stopwatch.StartNew();
            var lastSave = Stopwatch.StartNew();
            while (true)
            {
                // Re-arms the stall timer before each read; if a read outlasts it while the outer
                // token is not cancelled, that becomes a TimeoutException, which is retried.
                transfer.CancelAfter(_stallTimeout);
                int read;
                try { read = await stream.ReadAsync(buffer, transfer.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new TimeoutException("The download stalled."); }
                if (read == 0) break;
                // Writes use the outer token, so a pause or removal also stops a write.
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                position += read;
                sinceReport += read;
                // Reports about every half second: 6 MB read in 0.5 s gives 12 MB/s.
                if (clock.ElapsedMilliseconds >= 500)
                {
                    lock (_gate)
                    {
                        entry.Received = position;
                        entry.BytesPerSecond = sinceReport / clock.Elapsed.TotalSeconds;
                    }
                    sinceReport = 0;
                    clock.Restart();
                    Raise();
                    // Checked only at report times, so saving happens at most about every 5 s.
                    if (lastSave.Elapsed > TimeSpan.FromSeconds(5))
                    {
                        lastSave.Restart();
                        _ = SaveAsync(); // damit der Fortschritt einen Absturz übersteht
                    }
                }
            }
            lock (_gate) entry.Received = position;
            // A body shorter than expected throws an IOException, which is retried and resumes
            // from the partial file.
            if (entry.Total > 0 && position < entry.Total)
                throw new IOException("The transfer ended early.");
            // Without a known length, whatever arrived becomes the total.
            if (entry.Total == 0) lock (_gate) entry.Total = position;
        }
        // Runs after both streams are closed, so the partial file is no longer held open when it
        // is moved.
        Complete(entry, part);
    }

    /// <summary>Folgt Weiterleitungen des Anbieters selbst, höchstens fünf und nur auf http/https.</summary>
    private async Task<HttpResponseMessage> SendFollowingRedirectsAsync(
        Uri url, long offset, CancellationToken ct)
    {
        // Redirects on hops 0 to 4 are followed; a redirect on hop 5 throws, so at most six
        // requests are sent.
        for (int hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Asks for the connection to be closed after each request.
            request.Headers.ConnectionClose = true;
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            int code = (int)response.StatusCode;
            // Any other status, errors included, goes back to the caller as it is.
            if (code is not (301 or 302 or 303 or 307 or 308))
                return response;
            var next = response.Headers.Location;
            response.Dispose();
            if (next is null || hop >= 5)
                throw new HttpRequestException("The provider redirect could not be followed.");
            // A relative Location is resolved against the URL just requested.
            url = next.IsAbsoluteUri ? next : new Uri(url, next);
            if (url.Scheme is not ("http" or "https"))
                throw new HttpRequestException("Unsupported redirect.");
        }
    }

    /// <summary>Die Datei bekommt erst nach Abschluss ihren endgültigen Namen; Kollisionen mit fremden Dateien ergeben einen freien Namen mit (2), (3) usw.</summary>
    private void Complete(DownloadEntry entry, string part)
    {
        var target = entry.FilePath;
        if (File.Exists(target))
        {
            var dir = Path.GetDirectoryName(target)!;
            var stem = Path.GetFileNameWithoutExtension(target);
            var ext = Path.GetExtension(target);
            // Example: if "a.mp3" exists, "a (2).mp3" is tried, then "a (3).mp3" and so on.
            for (int n = 2; File.Exists(target); n++)
                target = Path.Combine(dir, $"{stem} ({n}){ext}");
        }
        File.Move(part, target);
        lock (_gate)
        {
            // Stores the name actually used, so LocalFile and RemoveAsync refer to the file on
            // disk.
            entry.FilePath = target;
            // Both counters take the real file length, which also covers the 416 case above.
            entry.Received = entry.Total = new FileInfo(target).Length;
        }
    }

    private async Task SaveAsync()
    {
        string snapshot;
        await _saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            List<DownloadEntry> copy;
            lock (_gate) copy = [.. _entries];
            // The lock covers only the copy and its serialization.
            snapshot = JsonSerializer.Serialize(copy);
        }
        finally { _saveLock.Release(); }
        // IO and permission errors while writing are ignored.
        try { await File.WriteAllTextAsync(_stateFile, snapshot).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    private void Raise()
    {
        // Handler exceptions are swallowed; a handler that throws stops the handlers after it in
        // the invocation list.
        try { Changed?.Invoke(); }
        catch (Exception) { }
    }

    /// <summary>Vor dem Abbau: Arbeiter stoppen, Fortschritt ablegen.</summary>
    public async Task StopAsync()
    {
        Task? worker;
        lock (_gate)
        {
            // Stops any new loop and makes the running one return at its next check. Pending
            // entries become Paused with their Suspended mark unchanged, so after a reload
            // ResumeSuspended brings back only those marked earlier.
            _disposed = true;
            foreach (var entry in _entries.Where(e => e.IsPending))
                entry.Status = DownloadStatus.Paused;
            _transfer?.Cancel();
            worker = _worker;
        }
        if (worker is not null)
        {
            try { await worker.ConfigureAwait(false); }
            catch (Exception) { }
        }
        await SaveAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancels without waiting for the loop, unlike StopAsync.
        lock (_gate) { _disposed = true; _transfer?.Cancel(); }
        _http.Dispose();
    }
}
