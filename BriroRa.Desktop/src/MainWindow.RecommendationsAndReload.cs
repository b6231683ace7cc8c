using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Animation.Animators;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using LibVLCSharp.Shared;
using LibVLCSharp.Avalonia;
using Microsoft.Win32;
using SkiaSharp;
using System.Text.RegularExpressions;
using BriroRa.Core;
using BriroRa;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task<IReadOnlyList<CatalogItem>> BuildRecommendationsAsync(
        CatalogItem item,
        TitleDetails? details,
        CancellationToken ct)
    {
        // Live items, a disabled lookup service, an empty catalog for this kind or no active
        // profile all yield no suggestions.
        if (!_tmdb.Enabled || item.Kind == MediaKind.Live
            || _catalog.GetValueOrDefault(item.Kind) is not { Count: > 0 } movies || _profile is not { } profile)
            return [];
        // A lookup id from the details, when non-empty, takes precedence over the item's own, and
        // the same applies to the year.
        var tmdbId = details?.Item.TmdbId is { Length: > 0 } detailId ? item with { TmdbId = detailId } : item;
        var source = await _tmdb.FindIdAsync(
            tmdbId,
            details?.Year is { Length: > 0 } year ? year : item.Year,
            ct);
        if (source.Length == 0) return [];
        var recommended = await _tmdb.RecommendationsAsync(item.Kind, source, ct);
        var index = await TmdbIndex(movies);
        // Cancellation is checked after the last await so a stale page does not receive results.
        ct.ThrowIfCancellationRequested();
        var started = profile.Data.Progress.Values.Select(p => p.Item.Key).ToHashSet(StringComparer.Ordinal);
        // Titles already favourited or with saved progress are dropped, then duplicates by key
        // are removed and at most 18 are kept.
        return recommended.Select(index.Match).OfType<CatalogItem>()
            .Where(i => !profile.IsFavorite(i) && !started.Contains(i.Key))
            .DistinctBy(i => i.Key).Take(18).ToArray();
    }

    private async Task RefreshCatalogAsync()
    {
        // Only one reload runs at a time, and none while the connection changes, during shutdown
        // or without an account.
        if (_refreshingCatalog || _changingConnection || _shuttingDown || _xc.Account is null) return;
        _refreshingCatalog = true;
        var oldProfile = _profile;
        var route = _route;
        // The collections are copied into arrays before being cleared, so the rollback in the
        // catch block restores the previous lists rather than empty ones.
        var catalog = _catalog.ToArray();
        var categories = _categories.ToArray();
        var details = _details.ToArray();
        var guide = _guide.ToArray();
        var trends = _trends;
        var cancellation = NextPage();
        BeginCatalogSession();
        try
        {
            await (_player?.ClosePlaybackAsync() ?? Task.CompletedTask);
            // The client keeps provider answers for two minutes; a manual refresh must fetch anew.
            await _xc.ClearRequestCacheAsync();
            cancellation.ThrowIfCancellationRequested();
            _catalog.Clear();
            _categories.Clear();
            _details.Clear();
            _adultKeys = null;
            await PreloadAsync(cancellation);
            cancellation.ThrowIfCancellationRequested();
            ObserveBackground(SaveStartupWallAsync());
            if (!_shuttingDown)
            {
                ShowShell();
                await NavigateAsync(route);
                RevealShell();
                Notify(L.T("Senderliste aktualisiert.", "Channel list refreshed."));
            }
        }
        catch (Exception error)
        {
            // A failure after the active profile changed, or during shutdown, must not overwrite
            // the new session's state with the old snapshot, so it is rethrown untouched.
            if (_shuttingDown || oldProfile != _profile) throw;
            // A fresh catalog session is begun before restoring, so work tied to the failed reload
            // does not write into the restored lists.
            BeginCatalogSession();
            _catalog.Clear();
            foreach (var group in catalog) _catalog[group.Key] = group.Value;
            _categories.Clear();
            foreach (var group in categories) _categories[group.Key] = group.Value;
            _details.Clear();
            foreach (var group in details) _details[group.Key] = group.Value;
            _guide.Clear();
            foreach (var group in guide) _guide[group.Key] = group.Value;
            _trends = trends;
            _adultKeys = null;
            // A manual line update must not leave the user stranded on a blank window.
            // The previous catalog is restored above; keep that fallback live and foreground.
            if (!_shuttingDown && _xc.Account is not null)
            {
                ShowShell();
                // Navigation during the failed reload may have moved the route; the current route
                // wins over the one captured at the start.
                await NavigateAsync(_route == route ? route : _route);
            }
            throw;
        }
        finally
        {
            _refreshingCatalog = false;
            // The guide timer and background loading only resume when this reload still owns the
            // same profile; a connection switch leaves them to the new session.
            if (!_shuttingDown && _xc.Account is not null && oldProfile == _profile)
            {
                _guideTimer.Start();
                // Resume loading in the background if any catalogue is still incomplete.
                var incomplete = Enumerable.Any(Enum.GetValues<MediaKind>(), k => !_catalog.ContainsKey(k) || !_categories.ContainsKey(k));
                if (incomplete) StartBackgroundCatalogLoad();
                RenderCatalogStatus();
            }
        }
    }

    private async Task RememberLineAsync(string username, string password)
    {
        var builtIn = !IsCustomProvider;
        var host = builtIn ? "" : HostOf(_config.Server);
        var pending = _pendingLine;
        _pendingLine = null;
        // A pending line is reused only when its provider kind matches, and for custom providers
        // also its host compared case-insensitively; otherwise the stored line for this host and
        // user is looked up.
        var existing = pending is not null && pending.BuiltIn == builtIn
            && (builtIn || string.Equals(pending.Host, host, StringComparison.OrdinalIgnoreCase))
            ? pending
            : _lines.Find(builtIn, host, username);
        // The profile is copied before editing so the stored line is not changed until the save.
        var profile = existing?.Copy() ?? new ProviderProfile
        {
            Name = builtIn ? "RALDEZA" : ProviderProfiles.DefaultName(host),
            Hue = _lines.NextHue()
        };
        profile.BuiltIn = builtIn;
        profile.Host = host;
        profile.Username = username.Trim();
        profile.Password = password;
        // UseHttps is the protocol the user actually chose, not a guess made
        // from the provider URL — a bundled URL is https:// regardless of which
        // protocol the user picked.
        profile.UseHttps = builtIn
            ? _connectionPreferences.UseHttps
            : _config.Server.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        profile.Expires = _xc.Account?.Expires;
        profile.LastUsed = DateTimeOffset.UtcNow;
        // The channel count is only updated when the live catalog holds items, so an empty load
        // keeps the previous count.
        if (_catalog.GetValueOrDefault(MediaKind.Live) is { Count: > 0 } live) profile.Channels = live.Count;
        try
        {
            // IOException is filesystem failure; UnauthorizedAccess/Win32/CryptographicException
            // cover encryption failure — all are caught so a failed profile write can never
            // turn into an unhandled exception.
            await _lines.SaveAsync(profile, true);
        }
        catch (Exception error) when (
            error is IOException || error is UnauthorizedAccessException
            || error is System.ComponentModel.Win32Exception
            || error is System.Security.Cryptography.CryptographicException)
        {
            // Connecting must never fail because a profile file could not be written.
            // Recorded in the diagnostics log so a profile that silently does not persist
            // is discoverable.
            Diagnostics.Record("profiles-save", error);
        }
    }
}
