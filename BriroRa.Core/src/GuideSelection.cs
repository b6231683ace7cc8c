/*
 * Splits guide entries around a moment: ended entries come newest first by end then start, and
 * entries not yet ended, including the current one, come by start.
 */
namespace BriroRa.Core;

public static class GuideSelection
{
    public static IReadOnlyList<EpgEntry> Previous(IEnumerable<EpgEntry> entries, DateTimeOffset now)
        => entries.Where(e => e.End <= now).OrderByDescending(e => e.End).ThenByDescending(e => e.Start).ToArray();

    public static IReadOnlyList<EpgEntry> Upcoming(IEnumerable<EpgEntry> entries, DateTimeOffset now)
        => entries.Where(e => e.End > now).OrderBy(e => e.Start).ToArray();
}
