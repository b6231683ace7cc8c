/*
 * Checks how a catch-up source turns a playback position into a timeshift address plus the offset
 * it starts at, and how much of a programme still on air counts as recorded.
 */
namespace BriroRa.Tests;

public class CatchupTests
{
    static readonly DateTimeOffset Start = new(2026, 3, 10, 19, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The address holds a length in minutes and a start time; the start reads 20-00 against the
    /// 19:00 UTC start, matching the one-hour last argument.
    /// </summary>
    static CatchupSource Programme(DateTimeOffset start) => new(new Uri("http://tv.example.org:8080/timeshift/anna/secret/60/2026-03-10:20-00/42.ts"),
        start, Start.AddHours(1), TimeSpan.FromHours(1));

    [Fact]
    public void AddressStartsAtTheWholeServerMinuteAndRunsToTheEnd()
    {
        // At 17 min 42.5 s the address starts at minute 17 (20-17) with 60 − 17 = 43 minutes left.
        // The returned offset is 17 × 60 000, so the player seeks the remaining 42.5 s itself.
        var (url, offset) = Programme(Start).At(17 * 60_000 + 42_500);
        Assert.Equal("http://tv.example.org:8080/timeshift/anna/secret/43/2026-03-10:20-17/42.ts", url.AbsoluteUri);
        Assert.Equal(17 * 60_000, offset);
    }

    [Fact]
    public void PositionIsHeldInsideTheProgramme()
    {
        // Five hours in is held to the last whole minute, 20-59 with one minute left.
        var (end, endOffset) = Programme(Start).At(5 * 3_600_000);
        Assert.Equal(("http://tv.example.org:8080/timeshift/anna/secret/1/2026-03-10:20-59/42.ts", 59 * 60_000L), (end.AbsoluteUri, endOffset));
        // A negative position is held to the start, with offset 0.
        var (begin, beginOffset) = Programme(Start).At(-5_000);
        Assert.Equal(("http://tv.example.org:8080/timeshift/anna/secret/60/2026-03-10:20-00/42.ts", 0L), (begin.AbsoluteUri, beginOffset));
        // A programme starting mid-minute is never asked for before its start.
        var (late, lateOffset) = Programme(Start.AddSeconds(30)).At(10_000);
        Assert.Equal(("http://tv.example.org:8080/timeshift/anna/secret/60/2026-03-10:20-00/42.ts", 0L), (late.AbsoluteUri, lateOffset));
    }

    [Fact]
    public void RecordedTimeStaysNinetySecondsBehindNow()
    {
        var programme = Programme(Start);
        // Recorded time is elapsed time less 90 s: 600 000 − 90 000 = 510 000. At 60 s the result
        // would be negative and gives 0; two hours on it is capped at the programme's 3 600 000.
        Assert.Equal(510_000, programme.RecordedMs(Start.AddMinutes(10)));
        Assert.Equal(0, programme.RecordedMs(Start.AddSeconds(60)));
        Assert.Equal(3_600_000, programme.RecordedMs(Start.AddHours(2)));
        // It is recording right up to the end time and not at it.
        Assert.True(programme.IsRecording(Start.AddMinutes(59)) && !programme.IsRecording(Start.AddHours(1)));
    }
}
