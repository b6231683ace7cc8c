using System;
using System.Linq;
using BriroRa.Core;
using Avalonia.Controls;

namespace BriroRa.Desktop;

internal sealed record MediaDisplay(string Title, string Subtitle, string Artwork);

/// <summary>Hook for the system media controls. This build has no native session:
/// TryCreate returns null and the other members do nothing.</summary>
sealed class MediaSession
{
    /// <summary>What the system shows for a request: the item, its season and
    /// episode, and its poster when there is one.</summary>
    public static MediaDisplay Describe(PlaybackRequest request)
    {
        var item = request.Item;
        var subtitle = item.Kind switch
        {
            MediaKind.Live when request.Archive is not null => L.T("Sendung nachholen · ", "Catch-up · ") + item.DisplayName,
            MediaKind.Live => L.T("Live-TV", "Live TV"),
            MediaKind.Series when request.Episode is { } e => item.DisplayName + L.T($" · Staffel {e.Season}, Folge {e.Number}", $" · Season {e.Season}, episode {e.Number}"),
            _ => item.Year,
        };
        // The first absolute http or https address wins: poster, then episode image, then
        // backdrop. Anything else, null included, is skipped, and with none left the artwork is
        // empty.
        var artwork = new[] { item.Poster, request.Episode?.Image, item.Backdrop }.FirstOrDefault(url =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) ?? "";
        // A subtitle equal to the title is blanked so the system does not show the same text
        // twice.
        return new MediaDisplay(request.Title, subtitle == request.Title ? "" : subtitle, artwork);
    }

    /// <summary>Null where the session is unavailable; playback never depends on it.</summary>
    public static MediaSession? TryCreate(TopLevel window) => null;
    public void Attach(object owner, Action<MediaButton> pressed, Action<TimeSpan> seek) { }
    public void Show(object owner, MediaDisplay display, bool seekable, bool hasNext) { }
    public void SetPlaying(object owner, bool playing) { }
    public void SetTimeline(object owner, TimeSpan position, TimeSpan duration) { }
    public void Detach(object owner) { }
}
