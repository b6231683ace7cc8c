namespace BriroRa.Core;

/// <summary>One TMDB title of a trending, recommendation or similar list.</summary>
public sealed record TmdbTitle(string Id, MediaKind Kind, string Name, string OriginalName, string Backdrop,
    string Poster, string Overview, string Year, string Rating);

/// <summary>One title's TMDB metadata, resolved on demand.</summary>
public sealed record TmdbInfo(
    string Id,
    string Plot,
    string Backdrop,
    string Poster,
    string Year,
    string Rating,
    int RuntimeMinutes,
    string Genres,
    string Cast,
    string Director,
    string TrailerUrl,
    string Logo);
