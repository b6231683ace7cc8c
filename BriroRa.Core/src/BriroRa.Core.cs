/*
 * Defines the data passed into playback and stored per profile, along with the rules attached to
 * it. CatchupSource turns a position inside an archived programme into a minute-aligned archive
 * URL and reports where that stream begins. WatchProgress works out completion from position and
 * duration. ContentFilter flags adult items through their own flag, title patterns and
 * category-name patterns.
 */
using System.Text.RegularExpressions;

namespace BriroRa.Core;

public sealed record PlaybackRequest(
    CatalogItem Item,
    Uri Url,
    string Title,
    string ProgressKey,
    bool Seekable,
    long ResumeMs = 0L,
    Episode? Episode = null,
    CatchupSource? Archive = null,
    long ArchiveOffsetMs = 0L);

public sealed record CatchupSource(Uri BaseUrl, DateTimeOffset Start, DateTimeOffset End, TimeSpan ServerOffset)
{
    public static readonly TimeSpan LiveEdgeMargin = TimeSpan.FromSeconds(90L);

    public long DurationMs => (long)(End - Start).TotalMilliseconds;

    public bool IsRecording(DateTimeOffset now) => End > now;

    /// <summary>
    /// Keeps the playable span 90 seconds behind the live edge; for example, Start 20:00 and now
    /// 20:10 give 510000 ms, clamped to 0..DurationMs.
    /// </summary>
    public long RecordedMs(DateTimeOffset now)
        => Math.Clamp((long)(now - Start - LiveEdgeMargin).TotalMilliseconds, 0L, DurationMs);

    public (Uri Url, long Offset) At(long positionMs)
    {
        // Stops at least a second before End, and Math.Max keeps the upper bound non-negative for
        // programmes shorter than one second.
        var clamped = Math.Clamp(positionMs, 0L, Math.Max(0L, DurationMs - 1000L));
        var serverTime = Start.AddMilliseconds(clamped).ToOffset(ServerOffset);
        // Drops seconds and sub-second ticks in server time, so 20:13:42.5 becomes 20:13:00.
        var minuteStart = serverTime.AddSeconds(-serverTime.Second).AddTicks(-(serverTime.Ticks % TimeSpan.TicksPerSecond));
        if (minuteStart < Start)
        {
            minuteStart = Start.ToOffset(ServerOffset);
        }
        // Where the returned stream begins within the programme, e.g. 780000 ms for a 20:13 start
        // after 20:00.
        var offsetMs = Math.Max(0L, (long)(minuteStart - Start).TotalMilliseconds);
        // Minutes from minuteStart to End, rounded up and at least 1; 20:13 to 21:00 gives 47.
        var minutes = Math.Max(1, (int)Math.Ceiling((End - minuteStart).TotalMinutes));
        var root = BaseUrl.AbsoluteUri.Substring(0, BaseUrl.AbsoluteUri.LastIndexOf('/'));
        root = root.Substring(0, root.LastIndexOf('/'));
        root = root.Substring(0, root.LastIndexOf('/'));
        var streamFile = BaseUrl.Segments.Last();
        // Builds root/minutes/start/file with the start formatted in server time.
        return (new Uri($"{root}/{minutes}/{minuteStart:yyyy-MM-dd:HH-mm}/{streamFile}"), offsetMs);
    }
}

public sealed record WatchProgress(
    CatalogItem Item,
    string Title,
    long PositionMs,
    long DurationMs,
    DateTimeOffset Updated,
    Episode? Episode = null)
{
    public double Fraction
    {
        get
        {
            if (DurationMs <= 0L)
            {
                return 0d;
            }
            // The guard above returns 0 when the duration is unknown, and the clamp caps positions
            // past the end at 1.
            return Math.Clamp((double)PositionMs / DurationMs, 0d, 1d);
        }
    }

    public bool Finished => Fraction >= 0.95;
}

public sealed partial class ProfileData
{
    public bool ShowAdultContent { get; set; }
    public AdultPinCredential? AdultPin { get; set; }
    public double LiveSidebarWidth { get; set; }
    public ExpiryReminder? ExpiryReminder { get; set; }
    public List<CatalogItem> Favorites { get; set; } = [];
    public List<MediaList> Lists { get; set; } = [];
    public List<ChannelList> ChannelLists { get; set; } = [];
    public Dictionary<string, WatchProgress> Progress { get; set; } = [];
    public HashSet<string> HiddenContinueWatching { get; set; } = [];
    public List<string> RecentLiveChannelKeys { get; set; } = [];
    public string LastLiveChannelKey { get; set; } = "";
    public List<string> PinnedLiveCategories { get; set; } = [];
    public List<string> RecentLiveCategories { get; set; } = [];

    public Dictionary<string, TrackPreference> TrackPreferences { get; set; } = [];
    public int Volume { get; set; } = 80;
    public List<string> RecentSearches { get; set; } = [];
}

public static partial class ContentFilter
{
    /// <summary>
    /// The non-letter, non-digit guards require whole words, so "adultery" does not match while
    /// "Adults" does.
    /// </summary>
    [GeneratedRegex("(?:^|[^\\p{L}\\p{N}])(?:adults?|xxx|porn(?:o|ography)?|eroti[ck](?:a)?|hustler|penthouse|playboy)(?:$|[^\\p{L}\\p{N}])", RegexOptions.IgnoreCase)]
    private static partial Regex AdultLabel();

    /// <summary>
    /// The digit guards stop "118+" from matching; the pattern also accepts "FSK-18" and "rated
    /// 18".
    /// </summary>
    [GeneratedRegex("(?:^|[^\\d])(?:18\\s*\\+|\\+\\s*18)(?:$|[^\\d])|(?:^|[^\\p{L}\\p{N}])(?:FSK\\s*[-:]?\\s*18|rated\\s*18)(?:$|[^\\p{L}\\p{N}])", RegexOptions.IgnoreCase)]
    private static partial Regex AdultAge();

    public static bool IsAdultCategory(Category category)
    {
        return category.IsAdult || AdultLabel().IsMatch(category.Name) || AdultAge().IsMatch(category.Name);
    }

    /// <summary>
    /// Unlike AdultLabel, "adult" only counts as a tag at the start or after [ or |, followed by ],
    /// : or |; "[Adult] X" matches but "Adult Swim" does not.
    /// </summary>
    [GeneratedRegex("(?:^|[^\\p{L}\\p{N}])(?:xxx|porn(?:o|ography)?|eroti[ck](?:a)?|hustler|penthouse|playboy)(?:$|[^\\p{L}\\p{N}])|(?:^|[\\[|])\\s*adults?\\s*[\\]:|]", RegexOptions.IgnoreCase)]
    private static partial Regex AdultTitle();

    public static bool IsAdult(CatalogItem item, IEnumerable<Category> categories)
    {
        // The item's own category name is wrapped with IsAdult false, so only its name patterns
        // count; an empty name skips that check.
        if (!item.IsAdult && !AdultTitle().IsMatch(item.Name) && !AdultAge().IsMatch(item.Name) && (item.CategoryName.Length <= 0 || !IsAdultCategory(new Category(item.CategoryId, item.CategoryName, IsAdult: false))))
        {
            // Falls back to the known categories, matched by id, using their flag as well as their
            // name.
            return categories.Any(c => c.Id == item.CategoryId && IsAdultCategory(c));
        }
        return true;
    }
}
