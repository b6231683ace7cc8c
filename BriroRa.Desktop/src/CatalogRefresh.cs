using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>
/// Decides when cached catalogues and the programme guide are stale, and trims guide entries the
/// client no longer reads.
/// </summary>
static class CatalogRefresh
{
    public static readonly TimeSpan GuideRefreshAfter = TimeSpan.FromHours(24);
    public static readonly TimeSpan GuideEarliestReload = TimeSpan.FromHours(3);

    // The unread remainder must amount to this share of a region's working set: what that guide read holds now, not what it once held — an off-air archive day has long since ceased to count as upcoming.
    public const double GuideReloadBelow = 0.85;

    public static readonly TimeSpan GuideLookAhead = TimeSpan.FromHours(2);

    public static readonly TimeSpan GuideRetryAfter = TimeSpan.FromHours(1);
    public static TimeSpan RefreshAfter(MediaKind kind) => kind == MediaKind.Live
        ? TimeSpan.FromHours(6)
        : TimeSpan.FromHours(24);

    // How much of a guide holds a programme still ending inside what it was loaded for. The test refetches when that count drops too far.
    public static int GuideCoverage(IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>> guide, DateTimeOffset at)
    {
        int covered = 0;
        foreach (var programmes in guide.Values)
        {
            // Walks from the end because a channel's latest programme ends last; one programme
            // ending after the given time is enough to count the channel.
            for (int i = programmes.Count - 1; i >= 0; i--)
            {
                if (programmes[i].End > at) { covered++; break; }
            }
        }
        return covered;
    }

    public static bool GuideDue(
        IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>> guide,
        int baseline,
        DateTimeOffset? loadedAt,
        DateTimeOffset? attemptedAt,
        DateTimeOffset now)
        => attemptedAt is null || now - attemptedAt.Value >= GuideRetryAfter
           ? guide.Count == 0 || loadedAt is not { } since
             || now - since >= GuideRefreshAfter
             || now - (attemptedAt is { } attempt && attempt > since ? attempt : since) >= GuideEarliestReload
                && GuideCoverage(guide, now + GuideLookAhead) < baseline * GuideReloadBelow
           : false;

    internal static bool PruneGuide { get; set; } = true;

    // What the client would still read: each channel back to its own archive depth, and every channel at least back to the start of yesterday.
    public static IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>> Prune(
        IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>> guide,
        IReadOnlyList<CatalogItem>? channels,
        DateTimeOffset now)
    {
        // With pruning off or no channel list, the guide is returned unchanged.
        if (!PruneGuide || channels is null) return guide;

        var archive = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in channels)
        {
            if (channel.ArchiveDays <= 0) continue;
            var key = channel.EpgId.Length > 0 ? channel.EpgId : channel.Id;
            // Channels sharing a guide key keep the deepest archive among them.
            archive[key] = Math.Max(channel.ArchiveDays, archive.GetValueOrDefault(key));
        }

        var yesterday = now.ToLocalTime().Date.AddDays(-1);
        // The start of yesterday in local time, with the offset that applies on that date rather
        // than today's, so a daylight-saving change between them does not shift the cut by an
        // hour.
        var yesterdayStart = new DateTimeOffset(yesterday, TimeZoneInfo.Local.GetUtcOffset(yesterday));

        var pruned = new Dictionary<string, IReadOnlyList<EpgEntry>>(guide.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (channel, programmes) in guide)
        {
            // A channel's archive depth only widens the window: reach is whichever is earlier of
            // now minus its days and the start of yesterday.
            var reach = archive.TryGetValue(channel, out var days) && now.AddDays(-days) is var back && back < yesterdayStart
                ? back
                : yesterdayStart;
            var cut = 0;
            while (cut < programmes.Count && programmes[cut].End <= reach) cut++;
            // Channels whose programmes have all ended before the reach are dropped entirely; an
            // untrimmed list is reused rather than copied.
            if (cut != programmes.Count) pruned[channel] = cut == 0 ? programmes : programmes.Skip(cut).ToArray();
        }
        return pruned;
    }

    public static void RemoveStoredCatalog(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.Record("catalog-cache-remove", ex); }
    }
}
