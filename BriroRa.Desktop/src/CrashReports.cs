/*
 * Uploads anonymous desktop error logs to a panel over HTTPS, one bundle per call: the newest
 * unsent crash log plus earlier logs from the seven days before it. SendAsync lists the log folder
 * with Logs and loads the JSON ledger with LoadLedger. It then checks consent, age, attempt,
 * back-off and daily limits. Bundle and Entry build a size-bounded body, which is posted through
 * PanelClient. Each decision is written back with SaveLedger, and a static semaphore keeps passes
 * one at a time so two callers never consume the same logs. SendPending and SendWhile wrap one
 * time-limited pass, the latter running beside a blocking dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>Sends anonymous desktop crash logs to the configured panel. Progress is kept
/// in a JSON <see cref="Ledger"/> so restart, network failure and panel failure all
/// converge without duplicating a bounded bundle.</summary>
internal sealed partial class CrashReports
{
    /// <summary>
    /// Per bundle: at most 20 entries and 60000 serialized bytes, with each log text capped at 8000
    /// chars. Per UTC day: at most 5 upload tries. Per crash: 3 failed attempts before it is given
    /// up. Window limits both how old a crash may be and how far before it the bundled logs may
    /// reach.
    /// </summary>
    internal const int MaxReports = 20;
    internal const int MaxText = 8000;
    internal const int MaxBody = 60000;
    internal const int MaxPerDay = 5;
    internal const int MaxAttempts = 3;
    internal static readonly TimeSpan Window = TimeSpan.FromDays(7);

    private const string Truncated = "\n… [truncated]";
    /// <summary>
    /// Static, so the gate is shared by every instance in the process, not just by one sender.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    private readonly string _folder;
    private readonly string _panelUrl;
    private readonly string _version;
    /// <summary>
    /// Tri-state consent: true sends, false discards pending crashes, null means consent could not
    /// be read and the pass ends as Busy.
    /// </summary>
    private readonly Func<bool?> _enabled;
    private readonly HttpMessageHandler? _handler;
    private readonly Func<DateTimeOffset> _clock;

    internal CrashReports(string folder, string panelUrl, string version,
        Func<bool?> enabled, HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? clock = null)
    {
        _folder = folder;
        _panelUrl = panelUrl;
        _version = version;
        _enabled = enabled;
        _handler = handler;
        // Injectable so the window, day-rollover and back-off arithmetic can run against a fixed
        // time.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    internal string LedgerPath => Path.Combine(_folder, "crash-upload.json");

    /// <summary>Send the newest pending crash together with the logs that preceded it.
    /// Attempts are bounded per log and per day; Retry-After is persisted; an
    /// acknowledged or rejected slice is recorded as done.</summary>
    public async Task<Outcome> SendAsync(CancellationToken cancellationToken)
    {
        // Checked before taking the gate, so a misconfigured sender never touches the disk. The
        // version must be three dot-separated numbers without leading zeros.
        if (_panelUrl is null || !ReleaseVersions.IsHttps(_panelUrl) ||
            !VersionPattern().IsMatch(_version))
            return Outcome.NotConfigured;
        // Boot can invoke SendPending and the crash dialog can invoke SendWhile at the same
        // time; only one may consume a batch, or the same logs would be transmitted twice.
        try { await Gate.WaitAsync(cancellationToken); }
        catch (OperationCanceledException) { return Outcome.Busy; }
        try
        {
            List<Log> logs = Logs();
            if (logs.Count == 0) return Outcome.Nothing;
            DateTimeOffset now = _clock();
            Ledger ledger = LoadLedger();
            // Forget ledger entries whose log files no longer exist.
            ledger.Done.RemoveAll(name => logs.All(log => log.Name != name));
            foreach (string orphan in ledger.Attempts.Keys.Where(
                         name => logs.All(log => log.Name != name)).ToArray())
                ledger.Attempts.Remove(orphan);
            // Newest first, so crashes[0] below is the most recent crash not yet done.
            var crashes = logs.Where(log => log.IsCrash && !ledger.Done.Contains(log.Name))
                .OrderByDescending(log => log.At).ToList();
            bool? allowed = _enabled();
            // Returns without saving, so the pruning above is redone on the next pass.
            if (allowed is null) return Outcome.Busy;
            if (allowed == false)
            {
                // A customer opt-out is deliberate, not a failed upload. Discard this batch
                // so a later opt-in starts fresh.
                ledger.Done.AddRange(crashes.Select(l => l.Name));
                SaveLedger(ledger);
                return Outcome.Disabled;
            }

            // Crashes that are too old or have used up their attempts are given up.
            foreach (Log stale in crashes.Where(log => now - log.At > Window ||
                         ledger.Attempts.GetValueOrDefault(log.Name) >= MaxAttempts).ToArray())
            {
                ledger.Done.Add(stale.Name);
                crashes.Remove(stale);
            }
            if (crashes.Count == 0) { SaveLedger(ledger); return Outcome.Nothing; }
            // NextAttempt holds Unix seconds written by a 429 reply; the default 0 never defers.
            if (ledger.NextAttempt > now.ToUnixTimeSeconds())
            {
                SaveLedger(ledger);
                return Outcome.Deferred;
            }

            string day = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Days are compared as UTC date strings, so the counter resets at UTC midnight rather
            // than local midnight.
            if (ledger.Day != day) { ledger.Day = day; ledger.Today = 0; }
            if (ledger.Today >= MaxPerDay) { SaveLedger(ledger); return Outcome.DailyLimit; }

            Log crash = crashes[0];
            (byte[] body, List<string> included)? bundle = Bundle(ledger, crash, logs, now);
            (byte[] Body, List<string> Included) slice;
            // Null means the crash log was unreadable or empty after cleaning, so it is marked
            // done instead of retried.
            if (bundle is null) { ledger.Done.Add(crash.Name); SaveLedger(ledger); return Outcome.Dropped; }
            slice = bundle.Value;
            // The daily count is raised and saved before sending, so a try that later fails or is
            // cancelled still uses up one of the 5.
            ledger.Today++;
            SaveLedger(ledger);
            CrashUploadResult uploaded;
            try
            {
                using var panel = new PanelClient(_panelUrl, _handler);
                uploaded = await panel.SendCrashReportAsync(slice.Body, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Outcome.Busy;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
            {
                // Only the crash that drove the bundle is charged an attempt; the preceding logs
                // stay eligible for later bundles.
                ledger.Attempts[crash.Name] = ledger.Attempts.GetValueOrDefault(crash.Name) + 1;
                SaveLedger(ledger);
                return Outcome.Failed;
            }

            switch (uploaded.Status)
            {
                // Success marks every included log done, so preceding logs sent here are not
                // bundled again with a later crash.
                case >= 200 and < 300:
                    ledger.Done.AddRange(slice.Included);
                    foreach (string name in slice.Included) ledger.Attempts.Remove(name);
                    SaveLedger(ledger);
                    return Outcome.Sent;
                case 400:
                case 413:
                    // The server rejected this bounded slice permanently. Discard only its
                    // members so the remainder can be tried on the next launch.
                    ledger.Done.AddRange(slice.Included);
                    SaveLedger(ledger);
                    return Outcome.Dropped;
                case 429:
                    // A 429 is not counted as an attempt; it only pushes NextAttempt. Example:
                    // Retry-After of 30 s becomes 1 minute, a missing value becomes 1 hour, 3 days
                    // becomes 2 days.
                    TimeSpan backoff = uploaded.RetryAfter ?? TimeSpan.FromHours(1);
                    if (backoff < TimeSpan.FromMinutes(1)) backoff = TimeSpan.FromMinutes(1);
                    if (backoff > TimeSpan.FromDays(2)) backoff = TimeSpan.FromDays(2);
                    ledger.NextAttempt = (now + backoff).ToUnixTimeSeconds();
                    SaveLedger(ledger);
                    return Outcome.Deferred;
                default:
                    ledger.Attempts[crash.Name] = ledger.Attempts.GetValueOrDefault(crash.Name) + 1;
                    SaveLedger(ledger);
                    return Outcome.Failed;
            }
        }
        finally { Gate.Release(); }
    }

    private (byte[] Body, List<string> Included)? Bundle(Ledger ledger,
        Log crash, IReadOnlyList<Log> logs, DateTimeOffset now)
    {
        CrashReportEntry? first = Entry(crash);
        if (first is null) return null;
        var reports = new List<CrashReportEntry> { first };
        var included = new List<string> { crash.Name };
        byte[] body = Body(ledger, reports);
        // Candidates are logs not yet done that are no newer than the crash, at most 7 days before
        // it and under 30 days old, taken newest first.
        foreach (Log log in logs.Where(log => log.Name != crash.Name &&
                     !ledger.Done.Contains(log.Name) && log.At <= crash.At &&
                     crash.At - log.At <= Window && now - log.At < TimeSpan.FromDays(30))
                 .OrderByDescending(log => log.At))
        {
            if (reports.Count >= MaxReports) break;
            CrashReportEntry? entry = Entry(log);
            if (entry is null) continue;
            reports.Add(entry);
            byte[] next = Body(ledger, reports);
            // An entry that would push the body past MaxBody is dropped and the loop continues, so
            // a smaller, older log may still fit afterwards.
            if (next.Length > MaxBody) { reports.RemoveAt(reports.Count - 1); continue; }
            body = next;
            included.Add(log.Name);
        }
        return (body, included);
    }

    /// <summary>
    /// The bundle is re-serialized on each addition, so the size check measures the exact bytes
    /// that would be sent.
    /// </summary>
    private byte[] Body(Ledger ledger, List<CrashReportEntry> reports) =>
        PanelClient.CrashReportBody(new CrashReportBundle(
            ledger.Install, _version, Diagnostics.OperatingSystemName(), reports));

    private static CrashReportEntry? Entry(Log log)
    {
        string? text;
        try { text = File.ReadAllText(log.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // Control characters are stripped except tab, LF and CR, along with DEL and the C1 range.
        // The remainder then goes through Redaction.Mask and is trimmed.
        text = Redaction.Mask(Controls().Replace(text, "")).Trim();
        if (text.Length == 0) return null;
        if (text.Length > MaxText)
        {
            // With the 14-char marker, cut is 7986. If the char at index 7985 is a high surrogate,
            // cut becomes 7985 and the result is 7999 chars.
            int cut = MaxText - Truncated.Length;
            // Do not ship an isolated high surrogate (half an emoji or rare glyph).
            if (char.IsHighSurrogate(text[cut - 1])) cut--;
            text = text[..cut] + Truncated;
        }
        // An area that fails the lowercase pattern is sent as "unknown" rather than failing the
        // entry.
        return new CrashReportEntry(log.Name, AreaPattern().IsMatch(log.Area) ? log.Area : "unknown",
            log.At.ToUnixTimeSeconds(), text);
    }

    private List<Log> Logs()
    {
        var values = new List<Log>();
        if (!Directory.Exists(_folder)) return values;
        foreach (string path in Directory.EnumerateFiles(_folder, "error-*.txt"))
        {
            string name = Path.GetFileName(path);
            var match = LogName().Match(name);
            // The name must be "error-", eight digits, a dash, nine digits, a dash and a number,
            // then ".txt". The timestamp part is parsed as yyyyMMdd-HHmmssfff in UTC; files that
            // do not parse are ignored.
            if (match.Success && DateTime.TryParseExact(match.Groups["at"].Value,
                "yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime at))
                values.Add(new(name, path, new DateTimeOffset(at, TimeSpan.Zero),
                    Diagnostics.AreaOf(path) ?? "unknown"));
        }
        return values;
    }

    private Ledger LoadLedger()
    {
        Ledger? ledger = null;
        try
        {
            // A missing, unreadable or malformed ledger quietly becomes a fresh one, so earlier
            // progress is lost but the pass continues.
            if (File.Exists(LedgerPath))
                ledger = JsonSerializer.Deserialize<Ledger>(File.ReadAllText(LedgerPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        ledger ??= new Ledger();
        // JSON may carry explicit nulls that overwrite the property defaults, so the collections
        // are restored here.
        ledger.Done ??= [];
        ledger.Attempts ??= [];
        // An install id that is not 32 lowercase hex chars is replaced by 16 random bytes in hex.
        if (!InstallPattern().IsMatch(ledger.Install ?? ""))
            ledger.Install = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        return ledger;
    }

    private void SaveLedger(Ledger ledger)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // Writing to a temp file and then moving it over the ledger means an interrupted write
            // leaves the previous ledger in place. Write errors are swallowed, so that pass's
            // progress is simply not kept.
            File.WriteAllText(LedgerPath + ".tmp", JsonSerializer.Serialize(ledger));
            File.Move(LedgerPath + ".tmp", LedgerPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns null, and so stops all sending, when the update key is missing, the panel URL is not
    /// HTTPS, or setup throws anything but OutOfMemoryException.
    /// </summary>
    internal static CrashReports? ForApp()
    {
        try
        {
            // No panel or missing update key (e.g. a source checkout) ⇒ no sending & no disk
            // writes.
            AppConfig config = AppConfig.Load(AppContext.BaseDirectory);
            ReleaseTrust.Apply(config);
            if (string.IsNullOrWhiteSpace(config.UpdatePublicKey) ||
                !ReleaseVersions.IsHttps(config.PanelUrl)) return null;
            string preferences = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "RALDEZA PLAY", "profiles-v1", "management.json");
            return new CrashReports(Diagnostics.Folder, config.PanelUrl,
                ReleaseTrust.AppVersion, () => Allowed(preferences));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    private static bool? Allowed(string path)
    {
        try
        {
            // No preferences file counts as consent. An existing file allows sending only if
            // SendCrashReports is exactly true.
            return !File.Exists(path) ||
                JsonSerializer.Deserialize<ManagementPreferences>(File.ReadAllText(path))?.SendCrashReports == true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; // A writer owns the file; try the next normal launch.
        }
        catch (JsonException)
        {
            // Unparseable preferences count as opt-out, which makes SendAsync mark the pending
            // crashes done.
            return false;
        }
    }

    /// <summary>One upload pass in the background, limited to 30 seconds.</summary>
    internal static Task SendPending(Func<CrashReports?>? reports = null) =>
        Task.Run(async () =>
        {
            try
            {
                CrashReports? sender = (reports ?? ForApp)();
                if (sender is null) return;
                // The 30-second token covers both the wait on the gate and the HTTP call.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await sender.SendAsync(limit.Token);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        });

    /// <summary>Run while a dialog is awaiting the customer, with a hard wall so
    /// a crash with no network never out-lives the given budget.</summary>
    internal static void SendWhile(Action showMessage, TimeSpan budget,
        Func<CrashReports?>? reports = null)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The upload starts before the dialog is shown, so it runs while the dialog blocks this
        // thread.
        Task upload = Task.Run(async () =>
        {
            try
            {
                CrashReports? sender = (reports ?? ForApp)();
                if (sender is null) return;
                using var limit = new CancellationTokenSource(budget);
                await sender.SendAsync(limit.Token);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        });
        try { showMessage(); }
        finally
        {
            // Give the upload whatever remains of the budget once the dialog has closed.
            TimeSpan grace = budget - stopwatch.Elapsed;
            try { if (grace > TimeSpan.Zero) upload.Wait(grace); }
            catch (AggregateException) { }
        }
    }

    [GeneratedRegex("^error-(?<at>\\d{8}-\\d{9})-\\d{1,10}\\.txt$")]
    private static partial Regex LogName();
    [GeneratedRegex("^[a-z0-9-]{1,40}$")] private static partial Regex AreaPattern();
    [GeneratedRegex("^[a-f0-9]{32}$")] private static partial Regex InstallPattern();
    [GeneratedRegex(@"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$")]
    private static partial Regex VersionPattern();
    [GeneratedRegex(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F]")] private static partial Regex Controls();

    /// <summary>
    /// One error log. Its Name is the ledger key, At comes from the file name, and Area from
    /// Diagnostics.
    /// </summary>
    private sealed record Log(string Name, string Path, DateTimeOffset At, string Area)
    {
        public bool IsCrash => Diagnostics.CrashAreas.Contains(Area);
    }
    /// <summary>
    /// Persisted upload state. Done lists consumed log names, Attempts counts failures per crash,
    /// Day and Today track the UTC daily limit, and NextAttempt is Unix seconds.
    /// </summary>
    internal sealed class Ledger
    {
        public string Install { get; set; } = "";
        public List<string> Done { get; set; } = [];
        public Dictionary<string, int> Attempts { get; set; } = [];
        public string Day { get; set; } = "";
        public int Today { get; set; }
        public long NextAttempt { get; set; }
    }
    internal enum Outcome { NotConfigured, Disabled, Nothing, Deferred, DailyLimit, Busy, Sent, Dropped, Failed }
}
