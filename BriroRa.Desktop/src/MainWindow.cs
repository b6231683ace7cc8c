/*
 * Shows the account's expiry state in a header label, dot and tooltip, with a reminder banner for
 * access ending soon, and runs per-profile catalog loading. CheckAccountExpiryAsync refreshes the
 * label, resets the banner flag when the profile or end date changes, asks AccountExpiry.Due
 * whether to remind, then stamps and saves the profile before rendering the banner. Catalog loads
 * are keyed by MediaKind and kept in _catalogLoads so callers share one task. Each load captures
 * _catalogGeneration and the current profile, and drops its result if either changed, so a
 * cancelled session cannot overwrite a newer one.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BriroRa.Core;
using SkiaSharp;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    #region Account expiry

    private readonly DispatcherTimer _accountTimer;
    private TextBlock? _accountExpiryLabel;
    private Border? _accountExpiryStatus;
    private TextBlock? _accountExpiryDate;
    private Avalonia.Controls.Shapes.Ellipse? _accountExpiryDot;

    private Border? _expiryNoticeBox;
    private ProfileStore? _expiryNoticeProfile;
    private DateTimeOffset? _expiryNoticeEnd;
    private bool _expiryWarningVisible;
    private bool _checkingExpiry;

    private void RefreshAccountExpiryLabel(DateTimeOffset now)
    {
        // Does nothing until the header controls exist; the date and dot are optional and checked
        // separately below.
        if (_accountExpiryLabel == null || _accountExpiryStatus == null) return;
        var expires = _xc.Account?.Expires;
        var (status, brush) = LineStatus(expires, now);
        // LineStatus returns Quiet.Good only for an expiry more than 30 calendar days away, so
        // "active" means a known, distant end date.
        var active = ReferenceEquals(brush, Quiet.Good) && expires != null;
        _accountExpiryLabel.Text = active ? L.T("Aktiv bis", "Active until") : status;
        // Active and "no expiry date" states use the secondary text colour; warning and expired
        // states take their status brush.
        _accountExpiryLabel.Foreground = active || ReferenceEquals(brush, Ui.TextTertiary)
            ? Ui.TextSecondary : brush;
        _accountExpiryLabel.FontWeight = active ? FontWeight.Medium : FontWeight.SemiBold;
        if (_accountExpiryDate != null)
        {
            _accountExpiryDate.Text = active ? expires!.Value.ToLocalTime().ToString(L.T("dd.MM.yyyy", "MMM d, yyyy"), L.Culture) : "";
            _accountExpiryDate.IsVisible = active;
        }
        if (_accountExpiryDot != null) _accountExpiryDot.Fill = brush;
        // warn means already ended. soon covers anything within seven days, past dates included.
        // Example: an end date 3 days ahead gives soon true and warn false, so the text reads
        // "Expires soon".
        var warn = expires is { } value && value <= now;
        var soon = expires is { } value2 && value2 - now <= TimeSpan.FromDays(7);
        var detail = expires is { } time
            ? (warn ? L.T("Zugang abgelaufen", "Access expired")
                : soon ? L.T("Läuft bald ab", "Expires soon")
                    : L.T("Zugang gültig bis", "Access valid until")) + ": " + time.ToLocalTime().ToString("f", L.Culture)
            : L.T("Der Anbieter hat kein Ablaufdatum übermittelt.", "The provider has not supplied an expiry date.");
        // Uses the same seven-day window as soon, so the renew hint appears exactly when the
        // tooltip says expired or expiring soon.
        if (Renewable(now)) detail = detail + L.T(" · Im Profilmenü verlängern", " · Renew from the profile menu");
        ToolTip.SetTip(_accountExpiryStatus, detail);
        AutomationProperties.SetName(_accountExpiryStatus, detail);
    }

    private static (string Label, IBrush Brush) LineStatus(DateTimeOffset? expires, DateTimeOffset now)
    {
        if (expires is not { } expiry) return (L.T("Kein Ablaufdatum", "No expiry date"), Ui.TextTertiary);
        if (expiry <= now) return (L.T("Abgelaufen", "Expired"), Quiet.Bad);
        // Counts local calendar days, not elapsed time. At 23:00 with expiry at 01:00 the next
        // day, days is 1 ("Expires tomorrow") though only two hours remain. An expiry later today
        // gives 0.
        var days = (expiry.ToLocalTime().Date - now.ToLocalTime().Date).Days;
        if (days <= 30) return (days <= 0 ? L.T("Läuft heute ab", "Expires today") : days == 1 ? L.T("Läuft morgen ab", "Expires tomorrow") : L.T($"Läuft in {days} Tagen ab", $"Expires in {days} days"), Quiet.Warn);
        return (L.T("Aktiv bis ", "Active until ") + expiry.ToLocalTime().ToString(L.T("dd.MM.yyyy", "MMM d, yyyy"), L.Culture), Quiet.Good);
    }

    /// <summary>The reminder banner under the header: shown once a day while access ends within
    /// seven days, with renew and dismiss; hidden once access has ended.</summary>
    private void RenderExpiryNotice()
    {
        if (_expiryNoticeBox is null) return;
        var now = DateTimeOffset.UtcNow;
        // Hidden unless a reminder was raised, an end date is known and it still lies in the
        // future.
        if (!_expiryWarningVisible || _xc.Account?.Expires is not { } expires || expires <= now)
        {
            _expiryNoticeBox.IsVisible = false;
            // Clearing Child drops the old buttons so a later render builds fresh ones with
            // current text.
            _expiryNoticeBox.Child = null;
            return;
        }
        var (status, brush) = LineStatus(expires, now);
        var text = Ui.Text(status + L.T(" · Verlängere deinen Zugang, damit nichts unterbrochen wird.",
                                        " · Renew your access so nothing is interrupted."), 13, Ui.TextPrimary, FontWeight.SemiBold);
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        var renew = Ui.Button(L.T("Jetzt verlängern", "Renew now"), "chevron-right", "primary", OpenRenewalPage);
        renew.Name = "ExpiryRenew";
        var dismiss = Ui.IconButton("close", L.T("Hinweis schließen", "Dismiss notification"), DismissExpiryWarning);
        var actions = Ui.Row(8, renew, dismiss);
        Grid.SetColumn(actions, 2);
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8, Fill = brush, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        // The dot and the action buttons take only their own width, and the message fills and
        // wraps in the middle column.
        _expiryNoticeBox.Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12, Children = { dot, text, actions } };
        _expiryNoticeBox.IsVisible = true;
    }

    private void OpenRenewalPage() => OpenUrl(AppConfig.RenewUrl);

    private bool Renewable(DateTimeOffset now)
    {
        // A past end date gives a negative difference, so expired accounts also count as
        // renewable.
        return _xc.Account?.Expires is { } expires && expires - now <= TimeSpan.FromDays(7);
    }

    internal async Task CheckAccountExpiryAsync(DateTimeOffset? clock = null)
    {
        // The flag stops overlapping runs while the profile save is awaited. Without a profile or
        // account there is nothing to check.
        if (_checkingExpiry || _shuttingDown || _profile is not { } profile || _xc.Account is not { } account) return;
        _checkingExpiry = true;
        try
        {
            var now = clock ?? DateTimeOffset.UtcNow;
            RefreshAccountExpiryLabel(now);
            // The label is refreshed every time, but the banner is only evaluated while the main
            // shell and stage are on screen.
            if (_shell is not { IsVisible: true } || _chrome is not { IsVisible: true } || !ReferenceEquals(Content, _stage)) return;
            // A new profile or a changed end date hides any banner raised for the previous pair.
            if (!ReferenceEquals(_expiryNoticeProfile, profile) || _expiryNoticeEnd != account.Expires)
            {
                _expiryWarningVisible = false;
                _expiryNoticeProfile = profile;
                _expiryNoticeEnd = account.Expires;
            }
            if (account.Expires is { } ended && ended <= now) _expiryWarningVisible = false;
            // Due compares against the stamp stored in the profile. The new stamp is written
            // before saving so the same reminder is not raised again. A failed save is only
            // recorded and the banner still shows.
            if (AccountExpiry.Due(account.Expires, profile.Data.ExpiryReminder, now, TimeZoneInfo.Local))
            {
                profile.Data.ExpiryReminder = AccountExpiry.Stamp(account.Expires!.Value, now, TimeZoneInfo.Local);
                _expiryWarningVisible = true;
                try { await profile.SaveAsync(); }
                catch (Exception saveEx) when (saveEx is IOException or UnauthorizedAccessException) { Diagnostics.Record("expiry-reminder-save", saveEx); }
            }
            // The profile may have switched during the await; only the profile that started the
            // check gets the banner.
            if (ReferenceEquals(_profile, profile)) RenderExpiryNotice();
        }
        finally
        {
            // Cleared in finally so an exception cannot leave later checks blocked.
            _checkingExpiry = false;
        }
    }
    #endregion

    /// <summary>
    /// Replaced by BeginCatalogSession. Loads carry its token, so cancelling it stops every load of
    /// the session.
    /// </summary>
    private CancellationTokenSource _catalogSessionCts = new();
    /// <summary>
    /// Bumped on each cancel. Loads compare their captured value after every await and discard
    /// stale results.
    /// </summary>
    private int _catalogGeneration;
    private int _metadataGeneration;
    private readonly Dictionary<MediaKind, Task> _catalogLoads = new();
    private readonly Dictionary<string, Task<TitleDetails>> _detailLoads = new();
    private readonly Dictionary<MediaKind, string> _catalogFailures = new();
    private readonly Dictionary<string, Task<TmdbInfo>> _tmdbLoads = new();
    private readonly Dictionary<string, Task> _enrichments = new();
    private DetailsCache? _detailsCache;
    private readonly Dictionary<MediaKind, DateTimeOffset> _catalogLoadedAt = new();
    private Task _dueRefresh = Task.CompletedTask;
    private readonly Dictionary<string, DateTimeOffset> _detailsLoadedAt = new();
    private Task? _trendsLoad;
    private readonly ContentControl _catalogStatus = new();

    private event Action? CatalogChanged;
    private event Action<TitleDetails>? DetailsUpdated;
    internal Task CatalogReady { get; private set; } = Task.CompletedTask;
    internal Task OptionalContentReady { get; private set; } = Task.CompletedTask;

    private void CancelCatalogLoading()
    {
        // The bump comes first so loads already past their await see the mismatch even if
        // cancellation arrives too late.
        _catalogGeneration++;
        _catalogSessionCts.Cancel();
        _catalogLoads.Clear();
        _detailLoads.Clear();
        _trendsLoad = null;
        _undoNotice = null;
    }

    private void BeginCatalogSession(bool clearCatalogs = true)
    {
        CancelCatalogLoading();
        // The old source is disposed only after it has been cancelled. New loads must use the
        // fresh token.
        _catalogSessionCts.Dispose();
        _catalogSessionCts = new CancellationTokenSource();
        _catalogFailures.Clear();
        if (clearCatalogs)
        {
            _catalog.Clear();
            _categories.Clear();
            _guide.Clear();
            _adultKeys = null;
            _catalogLoadedAt.Clear();
            _guideLoadedAt = null;
            _guideAttemptedAt = default;
            _guideBaseline = 0;
        }
        // The guide load is reset even when catalogs are kept, so it restarts under the new
        // session.
        _guideLoad = Task.CompletedTask;
        ResetMetadataLoads();
    }

    private void ResetMetadataLoads()
    {
        // Lets metadata work started before the reset recognise it is stale.
        _metadataGeneration++;
        _details.Clear();
        _detailLoads.Clear();
        _detailsLoadedAt.Clear();
        _trends = Array.Empty<TmdbTitle>();
        _trendsLoad = null;
        _tmdbLoads.Clear();
        _enrichments.Clear();
    }

    private static void ObserveBackground(Task task)
    {
        // Runs only for faulted tasks and reads Exception so the fault counts as observed. Success
        // and cancellation are ignored.
        _ = task.ContinueWith(t => _ = t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private Task EnsureCatalogKindAsync(MediaKind kind)
    {
        // A kind counts as loaded only when both items and categories are present.
        if (_catalog.ContainsKey(kind) && _categories.ContainsKey(kind))
            return Task.CompletedTask;
        // A running or successfully finished task is shared. A faulted or cancelled one is
        // replaced, which is how failed kinds get retried.
        if (_catalogLoads.TryGetValue(kind, out var existing) && !existing.IsFaulted && !existing.IsCanceled)
            return existing;

        var task = LoadCatalogKindAsync(kind, _catalogGeneration, _catalogSessionCts.Token);
        _catalogLoads[kind] = task;
        ObserveBackground(task);
        return task;
    }

    private async Task LoadCatalogKindAsync(MediaKind kind, int generation, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var profile = _profile!;
        // Remove both clears the old failure for this attempt and reports whether one existed.
        var failedBefore = _catalogFailures.Remove(kind);
        // Items and categories are fetched in parallel on the thread pool, both bound to the
        // session token.
        var itemsTask = Task.Run(() => _xc.CatalogAsync(kind, ct), ct);
        var categoriesTask = Task.Run(() => _xc.CategoriesAsync(kind, ct), ct);
        try
        {
            await Task.WhenAll(itemsTask, categoriesTask);
            ct.ThrowIfCancellationRequested();
            // The session, profile or app may have changed during the fetch. Throwing cancellation
            // keeps this from being recorded as a failure.
            if (generation != _catalogGeneration || !ReferenceEquals(profile, _profile) || _shuttingDown)
                throw new OperationCanceledException();

            var items = itemsTask.Result;
            var categories = categoriesTask.Result;
            // A single & runs both lookups, so both out variables are assigned before the snapshot
            // uses them.
            var cached = _catalog.TryGetValue(kind, out var previousItems) & _categories.TryGetValue(kind, out var previousCategories);
            if (cached)
            {
                // The comparison runs off the UI thread. An unchanged result skips the update and
                // the CatalogChanged event.
                cached = await Task.Run(
                    new CatalogSnapshot { known = previousItems!, items = items, knownCategories = previousCategories!, categories = categories }.IsUnchanged,
                    ct);
            }
            ct.ThrowIfCancellationRequested();
            if (generation != _catalogGeneration || !ReferenceEquals(profile, _profile) || _shuttingDown)
                throw new OperationCanceledException();

            // The load time is updated even when nothing changed, so refresh timing sees a
            // successful fetch.
            _catalogLoadedAt[kind] = DateTimeOffset.UtcNow;
            if (cached) return;
            _categories[kind] = categories;
            _catalog[kind] = items;
            _adultKeys = null;

            CatalogChanged?.Invoke();
            RenderCatalogStatus();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure is only shown when no catalog for this kind is held; a failed refresh
            // keeps the old data silently.
            if (generation == _catalogGeneration && ReferenceEquals(profile, _profile)
                && !_shuttingDown && !_catalog.ContainsKey(kind))
            {
                _catalogFailures[kind] = kind.ToString();
                RenderCatalogStatus();
                // Notify the visible page only on the first failure.
                if (!failedBefore) CatalogChanged?.Invoke();
            }
            // Rethrowing leaves the task faulted, so the next EnsureCatalogKindAsync call starts a
            // new attempt.
            throw;
        }
    }

    private void StartBackgroundCatalogLoad()
    {
        // A cancelled session token means a new session has not begun yet, so nothing is started.
        if (_shuttingDown || _profile == null || _catalogSessionCts.IsCancellationRequested) return;
        var token = _catalogSessionCts.Token;
        CatalogReady = LoadAllCatalogsInBackgroundAsync(token);
        OptionalContentReady = LoadOptionalContentAsync(token);
        ObserveBackground(CatalogReady);
        ObserveBackground(OptionalContentReady);
        ObserveBackground(PlaybackRuntime.WarmAsync(100));
        EnsureGuideTimer();
        RenderCatalogStatus();
    }

    private async Task LoadAllCatalogsInBackgroundAsync(CancellationToken ct)
    {
        // Loads every MediaKind at once. Cancellation is swallowed and other errors are only
        // recorded, so CatalogReady completes without faulting.
        try { await Task.WhenAll(Enum.GetValues<MediaKind>().Select(EnsureCatalogKindAsync)); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Diagnostics.Record("background-catalog", ex); }
        // Refreshes the status once more after all kinds finish, unless the session ended
        // meanwhile.
        if (!ct.IsCancellationRequested && !_shuttingDown) RenderCatalogStatus();
    }
}
