using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>
/// When a stream that failed, stalled or ended too early is opened again: up to three reconnects
/// per playback, each later than the one before. Every switch starts a new generation, so events
/// and reconnects of an older one are dropped.
/// </summary>
internal sealed class PlaybackRecoveryPolicy
{
    public const int MaxAttempts = 3;
    static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(15);
    static readonly TimeSpan SteadyPlay = TimeSpan.FromSeconds(30);

    long _lastTime = -1;
    DateTimeOffset _lastProgress, _begun;

    public long Generation { get; private set; }
    public int Attempts { get; private set; }
    /// <summary>A reconnect waits for its delay.</summary>
    public bool Scheduled { get; private set; }
    /// <summary>Recovery was given up or stopped by the viewer; only a new switch clears it.</summary>
    public bool Cancelled { get; private set; }

    public bool IsCurrent(long generation) => generation == Generation;

    /// <summary>Starts a new generation; a switch by the viewer also starts counting attempts afresh.</summary>
    public long BeginGeneration(bool automatic)
    {
        Scheduled = Cancelled = false;
        if (!automatic) Attempts = 0;
        _lastTime = -1;
        return ++Generation;
    }

    public void Cancel()
    {
        Cancelled = Scheduled || Attempts > 0;
        Scheduled = false;
        Attempts = 0;
    }

    /// <summary>Books the next reconnect of this generation and its delay: 2, 4, then 8 seconds.</summary>
    public bool TrySchedule(long generation, out TimeSpan delay)
    {
        delay = TimeSpan.Zero;
        if (!IsCurrent(generation) || Scheduled || Attempts >= MaxAttempts) return false;
        Attempts++;
        Scheduled = true;
        delay = TimeSpan.FromSeconds(1 << Attempts);
        return true;
    }

    /// <summary>Takes the booked reconnect when it is due; false when it was cancelled or superseded.</summary>
    public bool Begin(long generation, out int attempt)
    {
        attempt = Attempts;
        if (!IsCurrent(generation) || !Scheduled) return false;
        Scheduled = false;
        _lastTime = -1;
        _begun = DateTimeOffset.UtcNow;
        return true;
    }

    /// <summary>
    /// Fed on every tick: true once the position has not moved for 15 seconds while the stream
    /// should be running. Thirty seconds of steady play after a reconnect count its attempts off.
    /// </summary>
    public bool Observe(long generation, DateTimeOffset now, bool playing, bool buffering, bool paused, long timeMs)
    {
        var running = IsCurrent(generation) && !Scheduled && !Cancelled && !paused && (playing || buffering);
        if (!running || timeMs != _lastTime)
        {
            if (running && Attempts > 0 && now - _begun >= SteadyPlay) Attempts = 0;
            _lastTime = timeMs;
            _lastProgress = now;
            return false;
        }
        return now - _lastProgress >= StallTimeout;
    }

    /// <summary>A live stream never ends by itself; a title ending more than 30 seconds before its length broke off.</summary>
    public static bool IsUnexpectedEnd(bool live, long position, long duration) =>
        live || (duration > 0 && position < duration - 30_000);

    /// <summary>A downloaded file cannot be fetched again.</summary>
    public static bool MayRecover(PlaybackRequest request) => !request.Url.IsFile;

    /// <summary>The same stream from a position: catch-up rebuilds its archive address at that minute,
    /// other seekable titles resume there, live streams start at the live edge.</summary>
    public static PlaybackRequest ResumeAt(PlaybackRequest request, long position)
    {
        if (request.Archive is { } archive)
        {
            var (url, offset) = archive.At(position);
            return request with { Url = url, ArchiveOffsetMs = offset, ResumeMs = Math.Max(0, position - offset) };
        }
        return request with { ResumeMs = request.Seekable ? Math.Max(0, position) : 0 };
    }
}
