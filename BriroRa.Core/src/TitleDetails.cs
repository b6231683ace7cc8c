namespace BriroRa.Core;

/// <summary>
/// Enriched metadata for the movie/series detail page.
/// </summary>
public sealed record TitleDetails(
    CatalogItem Item,
    string Plot,
    string Backdrop,
    string Poster,
    string Year,
    string Rating,
    string Genres,
    string Cast,
    string Director,
    int RuntimeMinutes,
    string TrailerUrl,
    IReadOnlyList<Episode> Episodes,
    string Logo = "");
