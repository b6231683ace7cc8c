/*
 * Decides from the current time and a channel's archive days whether a guide event is live,
 * replayable or restartable.
 */
namespace BriroRa.Core;

/// <summary>A programme-guide entry (one event) for a channel.</summary>
public sealed record EpgEntry(
    string Id,
    string Title,
    string Description,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool HasArchive)
{
    public bool IsOnAir(DateTimeOffset now) => Start <= now && now < End;

    /// <summary>
    /// Replay needs a finished event that started within the archive window; with ArchiveDays 3 and
    /// now Friday noon, Start must be Tuesday noon or later.
    /// </summary>
    public bool CanReplay(CatalogItem channel, DateTimeOffset now)
        => channel.ArchiveDays > 0 && HasArchive && End <= now && Start >= now.AddDays(-channel.ArchiveDays) && End > Start;

    /// <summary>
    /// Start-over needs a live event with at least one minute elapsed.
    /// </summary>
    public bool CanStartOver(CatalogItem channel, DateTimeOffset now)
        => channel.ArchiveDays > 0 && IsOnAir(now) && End > Start && now - Start >= TimeSpan.FromMinutes(1);
}
