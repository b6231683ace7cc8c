/*
 * Encodes what to open at launch as "--open <value>" and parses it back. The value is "search", or
 * a kind followed by colon-separated IDs, and malformed input gives null.
 */
using BriroRa.Core;

namespace BriroRa.Desktop;

sealed record LaunchRequest(MediaKind? Kind, string Id = "", string EpisodeId = "")
{
    public const string Switch = "--open";
    public static LaunchRequest Search { get; } = new((MediaKind?)null);

    public string Value => Kind switch
    {
        MediaKind.Live => $"live:{Id}",
        MediaKind.Movie => $"movie:{Id}",
        null => "search",
        _ => EpisodeId.Length > 0 ? $"series:{Id}:{EpisodeId}" : $"series:{Id}"
    };

    public string Arguments => Switch + " " + Value;

    public static LaunchRequest? Parse(IReadOnlyList<string> args)
    {
        // Stopping one short of the end ignores a trailing switch that has no value, and the first
        // match is the one used.
        for (var index = 0; index < args.Count - 1; index++)
            if (args[index] == Switch) return ParseValue(args[index + 1]);
        return null;
    }

    public static LaunchRequest? ParseValue(string value)
    {
        if (value == null || value.Length > 160) return null;
        if (value == "search") return Search;
        var parts = value.Split(':');
        // "series:ab:e1" gives Series with ID ab and episode e1. "live:ab:e1" gives null, because
        // live and movie allow just one ID.
        if (parts.Length is < 2 or > 3 || !parts.Skip(1).All(IsId)) return null;
        return parts[0] switch
        {
            "live" when parts.Length == 2 => new LaunchRequest(MediaKind.Live, parts[1]),
            "movie" when parts.Length == 2 => new LaunchRequest(MediaKind.Movie, parts[1]),
            "series" => new LaunchRequest(MediaKind.Series, parts[1], parts.Length == 3 ? parts[2] : ""),
            _ => null
        };
    }

    /// <summary>
    /// IDs are 1 to 64 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    static bool IsId(string part) => part.Length is > 0 and <= 64 && part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
