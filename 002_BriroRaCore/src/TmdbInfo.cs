namespace BriroRa.Core;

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
