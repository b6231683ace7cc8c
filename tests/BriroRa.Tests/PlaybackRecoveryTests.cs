/*
 * Tests PlaybackRecoveryPolicy on its own, without a window: reconnect scheduling tied to a
 * generation, stall detection from timed progress samples, and how a broken request is rebuilt to
 * resume. BeginGeneration marks each switch the viewer makes. TrySchedule and Begin are given the
 * generation a reconnect was booked for, so a reconnect from an older switch is refused.
 */
using BriroRa.Desktop;

namespace BriroRa.Tests;

public class PlaybackRecoveryTests
{
    static readonly CatalogItem Channel = new("42", MediaKind.Live, "Sender", "1", "");

    [Fact]
    public void ReconnectsThreeTimesLaterEachTimeAndOnlyForTheCurrentSwitch()
    {
        var policy = new PlaybackRecoveryPolicy();
        var generation = policy.BeginGeneration(false);
        var delays = new List<TimeSpan>();
        // Each round books one reconnect, checks that a second booking is refused until Begin
        // starts it, and then starts it. The loop ends when no more are granted. The delays
        // double, 2, 4 and then 8 seconds, so there are three attempts.
        while (policy.TrySchedule(generation, out var delay))
        {
            delays.Add(delay);
            Assert.False(policy.TrySchedule(generation, out _));
            Assert.True(policy.Begin(generation, out _));
        }
        Assert.Equal([2, 4, 8], delays.Select(d => d.TotalSeconds));
        policy.Cancel();
        Assert.True(policy.Cancelled);
        // A new switch by the viewer starts afresh; a reconnect booked by an older one is dropped.
        var next = policy.BeginGeneration(false);
        Assert.False(policy.Cancelled);
        Assert.False(policy.TrySchedule(generation, out _));
        Assert.True(policy.TrySchedule(next, out _));
        // A newer generation makes Begin refuse the reconnect that was booked under next.
        policy.BeginGeneration(false);
        Assert.False(policy.Begin(next, out _));
    }

    [Fact]
    public void StallIsSeenAfterFifteenSecondsWithoutProgressWhilePlaying()
    {
        var policy = new PlaybackRecoveryPolicy();
        var generation = policy.BeginGeneration(false);
        var now = DateTimeOffset.UtcNow;
        Assert.False(policy.Observe(generation, now, true, false, false, 5_000));
        Assert.False(policy.Observe(generation, now.AddSeconds(14), true, false, false, 5_000));
        // With progress stuck at 5,000 ms, 14 seconds after the first sample is not yet a stall,
        // and 15 seconds is.
        Assert.True(policy.Observe(generation, now.AddSeconds(15), true, false, false, 5_000));
        // A paused stream never stalls.
        Assert.False(policy.Observe(generation, now.AddSeconds(40), false, false, true, 5_000));
    }

    [Fact]
    public void StreamsResumeWhereTheyBrokeOff()
    {
        var start = new DateTimeOffset(2026, 3, 10, 19, 0, 0, TimeSpan.Zero);
        var archive = new CatchupSource(new Uri("http://tv.example.org/timeshift/anna/secret/60/2026-03-10:20-00/42.ts"), start, start.AddHours(1), TimeSpan.FromHours(1));
        var catchup = new PlaybackRequest(Channel, archive.At(0).Url, "Nachrichten", Channel.Key, true, Archive: archive);
        // 1,062,500 ms splits into 17 whole minutes and 42,500 ms. The minutes move into the
        // archive link, which gets a start 17 minutes later and 17 fewer minutes to run, and the
        // 42,500 ms are resumed inside that link.
        var resumed = PlaybackRecoveryPolicy.ResumeAt(catchup, 17 * 60_000 + 42_500);
        Assert.Equal(("http://tv.example.org/timeshift/anna/secret/43/2026-03-10:20-17/42.ts", 17 * 60_000L, 42_500L),
            (resumed.Url.AbsoluteUri, resumed.ArchiveOffsetMs, resumed.ResumeMs));
        var live = new PlaybackRequest(Channel, new Uri("http://tv.example.org/live/anna/secret/42.ts"), "Sender", Channel.Key, false);
        // A live request resumes at 0 even after 90 seconds have played.
        Assert.Equal(0, PlaybackRecoveryPolicy.ResumeAt(live, 90_000).ResumeMs);
        // A request that points at a local file path is not recovered.
        Assert.False(PlaybackRecoveryPolicy.MayRecover(live with { Url = new Uri("/tmp/film.mp4") }));
        // A live stream ending at 90 s counts as unexpected. A file ending at 600,000 of 3,600,000
        // ms also does, but one ending 10 s before its length does not.
        Assert.True(PlaybackRecoveryPolicy.IsUnexpectedEnd(true, 90_000, 0));
        Assert.True(PlaybackRecoveryPolicy.IsUnexpectedEnd(false, 600_000, 3_600_000));
        Assert.False(PlaybackRecoveryPolicy.IsUnexpectedEnd(false, 3_590_000, 3_600_000));
    }
}
