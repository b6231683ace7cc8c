using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BriroRa.Core;

public sealed class TmdbClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string _apiUrl;
    private DateTimeOffset _loginTrendsAt;

    public bool Enabled { get; }

    private IReadOnlyList<TmdbTitle> _loginTrends = [];

    private string _loginLanguage = "";

    /// <summary>Where images are fetched from; a configured TmdbImageUrl replaces it.</summary>
    public static string ImageUrl { get; private set; } = "https://image.tmdb.org/t/p/";

    public TmdbClient(string token, HttpClient? http = null, string? apiUrl = null, string? imageUrl = null)
    {
        _apiUrl = string.IsNullOrWhiteSpace(apiUrl) ? "https://api.themoviedb.org/3/" : apiUrl.TrimEnd('/') + "/";
        if (!string.IsNullOrWhiteSpace(imageUrl)) ImageUrl = imageUrl.TrimEnd('/') + "/";
        // The client disposes only an HttpClient it created itself. An injected one stays owned by
        // the caller, as Dispose reflects.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        AppIdentity.Identify(_http);
        // With a blank token every lookup returns empty or null without making a request, and no
        // Authorization header is set.
        Enabled = !string.IsNullOrWhiteSpace(token);
        if (Enabled)
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        }
    }

    /// <summary>
    /// Only paths that start with "/" are turned into image URLs. For example, "/abc.jpg" with
    /// "w500" becomes ".../t/p/w500/abc.jpg". Anything else, including "", gives "".
    /// </summary>
    public static string Image(string path, string size = "w1280") =>
        path.StartsWith('/') ? $"{ImageUrl}{size}{path}" : "";

    public static string YouTubeUrl(string key)
    {
        // An absolute URL is accepted only over https and on the three YouTube hosts. Any other
        // absolute URL gives "".
        if (Uri.TryCreate(key, UriKind.Absolute, out var url))
        {
            return url.Scheme == Uri.UriSchemeHttps
                && (url.Host is "www.youtube.com" or "youtube.com" or "youtu.be")
                ? url.AbsoluteUri
                : "";
        }
        // A bare key must be exactly 11 characters from letters, digits, "-" and "_". Anything
        // else gives "".
        return key.Length == 11 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? "https://www.youtube.com/watch?v=" + key
            : "";
    }

    /// <summary>The currently trending titles, as this sits in trending/week.</summary>
    public async Task<IReadOnlyList<TmdbTitle>> TrendsAsync(CancellationToken ct = default) =>
        await FetchTrendsAsync("week", ct);

    /// <summary>A handful of today's trending titles for the login backdrop. Cached half an hour so the login screen
    /// isn't forever refetching something shown for seconds; the cache follows the language since the posters' titles
    /// come out in it.</summary>
    public async Task<IReadOnlyList<TmdbTitle>> LoginTrendsAsync(CancellationToken ct = default)
    {
        // The cache is reused only when both the UI culture and the 30-minute window still hold.
        // Changing language refetches at once, because the titles come back in the language that
        // was requested.
        if (_loginLanguage == L.Culture.Name && DateTimeOffset.UtcNow - _loginTrendsAt < TimeSpan.FromMinutes(30))
            return _loginTrends;
        // Titles without a backdrop would leave the login screen with nothing to show, so they are
        // dropped. Titles that share a backdrop image would look like repeats, so only the first
        // of each is kept. At most eight remain.
        _loginTrends = (await FetchTrendsAsync("day", ct))
            .Where(t => t.Backdrop.Length > 0).DistinctBy(t => t.Backdrop).Take(8).ToArray();
        _loginTrendsAt = DateTimeOffset.UtcNow;
        _loginLanguage = L.Culture.Name;
        return _loginTrends;
    }

    private async Task<IReadOnlyList<TmdbTitle>> FetchTrendsAsync(string period, CancellationToken ct)
    {
        if (!Enabled) return [];
        using var doc = await GetAsync($"trending/all/{period}", ct);
        return Titles(JsonFields.Field(doc.RootElement, "results"), null);
    }

    /// <summary>
    /// With a null kind the list is a mixed trending feed, so only "movie" and "tv" entries are
    /// kept and media_type decides the kind. A fixed kind skips that filter. Entries flagged adult
    /// are excluded whether the flag arrives as JSON true or as the number 1.
    /// </summary>
    private static TmdbTitle[] Titles(JsonElement results, MediaKind? kind) =>
        JsonFields.Items(results)
            .Where(e => kind is not null || JsonFields.Str(e, "media_type") is "movie" or "tv")
            .Where(e => JsonFields.Field(e, "adult").ValueKind != JsonValueKind.True
                        && JsonFields.Num(e, "adult") != 1)
            .Select(e => new TmdbTitle(
                JsonFields.Str(e, "id"),
                kind ?? (JsonFields.Str(e, "media_type") == "tv" ? MediaKind.Series : MediaKind.Movie),
                JsonFields.Str(e, "title") is { Length: > 0 } t ? t : JsonFields.Str(e, "name"),
                JsonFields.Str(e, "original_title") is { Length: > 0 } o ? o : JsonFields.Str(e, "original_name"),
                Image(JsonFields.Str(e, "backdrop_path"), "w1280"),
                Image(JsonFields.Str(e, "poster_path"), "w500"),
                JsonFields.Str(e, "overview"),
                Year(JsonFields.Str(e, "release_date") is { Length: > 0 } r ? r : JsonFields.Str(e, "first_air_date")),
                Rating(JsonFields.Field(e, "vote_average"))))
            .ToArray();

    // --- matching TMDB onto the provider catalog ---

    /// <summary>The provider item a trending title plays, or null. Carries the TMDB id when the provider has one (some
    /// VODs do), otherwise a title match within the same kind with a compatible year.</summary>
    public static CatalogItem? MatchAvailable(TmdbTitle trend, IEnumerable<CatalogItem> catalog) => catalog.FirstOrDefault(i =>
        i.Kind == trend.Kind && ((i.TmdbId.Length > 0 && i.TmdbId == trend.Id)
            || (TextTools.MatchKey(i.Name) == TextTools.MatchKey(trend.Name)
                || TextTools.MatchKey(i.Name) == TextTools.MatchKey(trend.OriginalName))
            && CompatibleYear(i.Year.Length == 4 ? i.Year : TextTools.TitleYear(i.Name), trend.Year)));

    /// <summary>A missing year on either side shouldn't keep a title from matching — providers often leave the year
    /// out of name and year both. Two different known years still exclude the match, since that's what tells the title
    /// and its remake apart.</summary>
    public static bool CompatibleYear(string provider, string tmdb) =>
        provider.Length == 0 || tmdb.Length == 0 || provider == tmdb;

    // --- logos, the clean wordmark detail screens put over the backdrop instead of a poster of the title. Cached per
    // language, kind and id in their own dictionary ---

    private readonly ConcurrentDictionary<string, string> _logos = new();

    // --- recommendations ---

    /// <summary>Recommendations and similar titles for an already resolved TMDB id, cached per language, kind and id.</summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<TmdbTitle>> _recommendations = new();

    /// <summary>
    /// The key uses only the two-letter language, so for example de-DE and de-AT share logos. The
    /// recommendations cache instead keys on the full culture name.
    /// </summary>
    private static string LogoKey(MediaKind kind, string id) =>
        $"{L.Culture.TwoLetterISOLanguageName}:{kind}:{id}";

    /// <summary>Which languages logo artwork should come in: the active UI language, English as the
    /// international fallback, and artwork with no language attached at all.</summary>
    private static string ImageLanguages =>
        string.Join(',', new[] { L.Culture.TwoLetterISOLanguageName, "en", "null" }.Distinct());

    /// <summary>A wordmark already fetched this session, or "" — so switching back to a detail screen doesn't flash the
    /// poster back in while the request runs again.</summary>
    public string CachedLogo(MediaKind kind, string id) =>
        _logos.GetValueOrDefault(LogoKey(kind, id), "");

    /// <summary>A wordmark for a title: TMDB logo artwork in the UI language, falling back to English then artwork
    /// without a language. Cached per kind and id, "" when there is none.</summary>
    public async Task<string> LogoAsync(MediaKind kind, string id, CancellationToken ct = default)
    {
        // Live channels and ids that are not positive numbers never reach the API and always yield
        // "".
        if (!Enabled || kind == MediaKind.Live || !long.TryParse(id, out var tmdbId) || tmdbId <= 0) return "";
        if (_logos.TryGetValue(LogoKey(kind, id), out var cached)) return cached;
        using var doc = await GetAsync($"{(kind == MediaKind.Series ? "tv" : "movie")}/{id}/images?include_image_language={ImageLanguages}", ct);
        return RememberLogo(kind, id, PickLogo(JsonFields.Field(doc.RootElement, "logos"), L.Culture.TwoLetterISOLanguageName));
    }

    private string RememberLogo(MediaKind kind, string id, string logo)
    {
        // A search session resolves many titles, one request each; the dictionary is never cleared otherwise, so a long
        // one would just keep growing. Cleared wholesale rather than LRU: a logo costs one request to fetch again.
        if (_logos.Count > 2048) _logos.Clear();
        // The cap check runs before the insert, so the entry just added always survives the clear.
        _logos[LogoKey(kind, id)] = logo;
        return logo;
    }

    /// <summary>The best logo out of an image list: PNGs only, preferring the active language, then English, then
    /// none, then any other. Among those, the best rated, and widest on a tie.</summary>
    public static string PickLogo(JsonElement logos, string language) => JsonFields.Items(logos)
        .Where(e => JsonFields.Str(e, "file_path").EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        .OrderBy(e => JsonFields.Str(e, "iso_639_1") == language ? 0
                    : JsonFields.Str(e, "iso_639_1") == "en" ? 1
                    : JsonFields.Str(e, "iso_639_1") == "" ? 2 : 3)
        .ThenByDescending(e => double.TryParse(JsonFields.Str(e, "vote_average"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : 0)
        .ThenByDescending(e => JsonFields.Num(e, "width"))
        .Select(e => Image(JsonFields.Str(e, "file_path"), "w500"))
        .FirstOrDefault() ?? "";

    /// <summary>Fills an item's detail from TMDB: plot, artwork, year, length, genres, cast, director and trailer.
    /// Unchanged when there is no match; provider details underneath are kept for anything TMDB lacks.</summary>
    public async Task<TitleDetails> EnrichAsync(TitleDetails details, CancellationToken ct = default)
    {
        // When there is no match, the original details object is returned unchanged.
        var meta = await InfoAsync(details.Item, details.Year, ct);
        return meta is null ? details : Apply(details, meta);
    }

    /// <summary>TMDB's description of a title, matched the same way the enrichment matches a detail screen: its stored
    /// id, else a title search. Null if there is no match.</summary>
    public async Task<TmdbInfo?> InfoAsync(CatalogItem item, string year, CancellationToken ct = default)
    {
        if (!Enabled || item.Kind == MediaKind.Live) return null;
        var type = item.Kind == MediaKind.Series ? "tv" : "movie";
        var id = await FindIdAsync(item, year, ct);
        if (id.Length == 0) return null;
        using var doc = await GetAsync($"{type}/{id}?append_to_response=videos,credits,images&include_image_language={ImageLanguages}", ct);
        var root = doc.RootElement;
        // Ordering on a boolean puts entries of type "Trailer" first. The sort is stable, so
        // within each group the API's order is kept. Only YouTube entries are considered.
        var trailer = JsonFields.Items(JsonFields.Field(JsonFields.Field(root, "videos"), "results"))
            .Where(e => JsonFields.Str(e, "site") == "YouTube")
            .OrderByDescending(e => JsonFields.Str(e, "type") == "Trailer")
            .FirstOrDefault();
        // Storing the logo that came with the detail response lets CachedLogo return it
        // immediately later, without a separate images request.
        var logo = RememberLogo(item.Kind, id, PickLogo(JsonFields.Field(JsonFields.Field(root, "images"), "logos"), L.Culture.TwoLetterISOLanguageName));
        return new TmdbInfo(
            id,
            JsonFields.Str(root, "overview"),
            Image(JsonFields.Str(root, "backdrop_path"), "w1280"),
            Image(JsonFields.Str(root, "poster_path"), "w500"),
            Year(JsonFields.Str(root, type == "tv" ? "first_air_date" : "release_date")),
            Rating(JsonFields.Field(root, "vote_average")),
            (int)JsonFields.Num(root, "runtime"),
            string.Join(" · ", JsonFields.Items(JsonFields.Field(root, "genres")).Select(e => JsonFields.Str(e, "name"))),
            string.Join(", ", JsonFields.Items(JsonFields.Field(JsonFields.Field(root, "credits"), "cast")).Take(6).Select(e => JsonFields.Str(e, "name"))),
            string.Join(", ", JsonFields.Items(JsonFields.Field(JsonFields.Field(root, "credits"), "crew"))
                .Where(e => JsonFields.Str(e, "job") == "Director").Select(e => JsonFields.Str(e, "name"))),
            YouTubeUrl(JsonFields.Str(trailer, "key")), logo);
    }

    /// <summary>Overlays freshly fetched TMDB metadata onto provider details, keeping provider values wherever TMDB is empty.</summary>
    public static TitleDetails Apply(TitleDetails details, TmdbInfo info) => details with
    {
        Item = details.Item with { TmdbId = info.Id },
        Plot = Or(info.Plot, details.Plot),
        Backdrop = Or(info.Backdrop, details.Backdrop),
        Poster = Or(info.Poster, details.Poster),
        Year = Or(info.Year, details.Year),
        Rating = Or(info.Rating, details.Rating),
        RuntimeMinutes = info.RuntimeMinutes > 0 ? info.RuntimeMinutes : details.RuntimeMinutes,
        Genres = Or(info.Genres, details.Genres),
        Cast = Or(info.Cast, details.Cast),
        Director = Or(info.Director, details.Director),
        TrailerUrl = Or(info.TrailerUrl, details.TrailerUrl),
        Logo = Or(info.Logo, details.Logo)
    };

    /// <summary>The TMDB id of a movie or series: the provider's tmdb_id when it has one, otherwise a title search
    /// whose result must match the name and have a compatible year. Results are cached per title.</summary>
    public async Task<string> FindIdAsync(CatalogItem item, string year, CancellationToken ct = default)
    {
        // A provider-supplied id is used only if it parses as a positive number. This check comes
        // before the Enabled check, so a stored id is returned even without a token.
        if (long.TryParse(item.TmdbId, out var stored) && stored > 0) return item.TmdbId;
        if (!Enabled || item.Kind == MediaKind.Live) return "";
        // The cache key is kind plus the raw provider name, so the same name as a movie and as a
        // series is looked up separately. The outcome is stored whether or not the search found a
        // hit, so a repeat lookup costs no request.
        var key = $"{item.Kind}:{item.Name}";
        if (_foundIds.TryGetValue(key, out var cached)) return cached;
        var type = item.Kind == MediaKind.Series ? "tv" : "movie";
        using var doc = await GetAsync($"search/{type}?query={Uri.EscapeDataString(item.CleanName)}", ct);
        var hit = JsonFields.Items(JsonFields.Field(doc.RootElement, "results")).FirstOrDefault(e =>
            (TextTools.MatchKey(JsonFields.Str(e, type == "tv" ? "name" : "title")) == TextTools.MatchKey(item.Name)
             || TextTools.MatchKey(JsonFields.Str(e, type == "tv" ? "original_name" : "original_title")) == TextTools.MatchKey(item.Name))
            && CompatibleYear(year.Length == 4 ? year : TextTools.TitleYear(item.Name), Year(JsonFields.Str(e, type == "tv" ? "first_air_date" : "release_date"))));
        // A library that browses provider by provider still searches titles one at a time; the table is never cleared
        // otherwise, so keep the same wholesale cap as the logos for the same reason.
        if (_foundIds.Count > 2048) _foundIds.Clear();
        return _foundIds[key] = JsonFields.Str(hit, "id");
    }

    private readonly ConcurrentDictionary<string, string> _foundIds = new();

    /// <summary>Recommendations for a title: /recommendations first, topped up from /similar when that yields fewer
    /// than twelve titles. The title itself and duplicates are left out.</summary>
    public async Task<IReadOnlyList<TmdbTitle>> RecommendationsAsync(MediaKind kind, string id, CancellationToken ct = default)
    {
        if (!Enabled || kind == MediaKind.Live || !long.TryParse(id, out var tmdbId) || tmdbId <= 0) return [];
        // The UI language is part of the key, since titles and synopses come back in it.
        var key = $"{L.Culture.Name}:{kind}:{id}";
        if (_recommendations.TryGetValue(key, out var cached)) return cached;

        var type = kind == MediaKind.Series ? "tv" : "movie";
        var titles = new List<TmdbTitle>();
        foreach (var path in new[] { "recommendations", "similar" })
        {
            using var doc = await GetAsync($"{type}/{id}/{path}", ct);
            titles.AddRange(Titles(JsonFields.Field(doc.RootElement, "results"), kind));
            // The threshold of twelve is counted before self and duplicate removal, so the final
            // list can hold fewer than twelve. Once twelve are reached, /similar is never
            // requested.
            if (titles.Count >= 12) break;
        }

        // When the cache holds more than 512 entries it is cleared wholesale, the same scheme as
        // the logo and id caches.
        if (_recommendations.Count > 512) _recommendations.Clear();
        // The title itself is removed, and repeats across both endpoints collapse to their first
        // occurrence, so /recommendations entries win over /similar ones.
        return _recommendations[key] = [.. titles.Where(t => t.Id != id).DistinctBy(t => t.Id)];
    }

    // --- values ---

    private static string Or(string value, string fallback) => !string.IsNullOrWhiteSpace(value) ? value : fallback;

    /// <summary>
    /// Dates arrive as "yyyy-MM-dd". For example, "2019-11-01" gives "2019". Anything shorter than
    /// four characters, including "", gives "".
    /// </summary>
    private static string Year(string value) => value.Length >= 4 ? value[..4] : "";

    private static string Rating(JsonElement value)
    {
        // A zero, negative or unparsable rating gives "", which counts as "no rating" in Apply.
        // For example, 7.456 gives "7.5".
        return double.TryParse(JsonFields.Str(value), CultureInfo.InvariantCulture, out var d) && d > 0
            ? d.ToString("0.0", CultureInfo.InvariantCulture) : "";
    }

    private async Task<JsonDocument> GetAsync(string path, CancellationToken ct)
    {
        try
        {
            // Every request carries the active UI culture as its language. The path may already
            // hold a query (search, include_image_language), so the parameter is joined with "&"
            // when a "?" is present and "?" otherwise.
            using var response = await _http.GetAsync(
                $"{_apiUrl}{path}{(path.Contains('?') ? "&" : "?")}language={L.Culture.Name}", ct);
            if (!response.IsSuccessStatusCode)
                throw new ServiceException(L.T("TMDB ist momentan nicht verfügbar. Die Inhalte deines Anbieters bleiben nutzbar.", "TMDB is currently unavailable. Your provider content is still available."), ServiceFailure.Other);
            // The body is read fully as a string before parsing. A malformed body surfaces as the
            // JsonException case below.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        }
        catch (HttpRequestException)
        {
            throw new ServiceException(L.T("TMDB konnte nicht erreicht werden. Bitte später erneut versuchen.", "TMDB could not be reached. Please try again later."), ServiceFailure.Other);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ServiceException(L.T("TMDB antwortet momentan nicht.", "TMDB is not responding right now."), ServiceFailure.Other);
        }
        catch (JsonException)
        {
            throw new ServiceException(L.T("TMDB hat eine ungültige Antwort geliefert.", "TMDB returned an invalid response."), ServiceFailure.Other);
        }
    }

    public void Dispose()
    {
        // Only the client created in the constructor is disposed here.
        if (_ownsHttp) _http.Dispose();
    }
}
