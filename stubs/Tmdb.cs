// Stands in for TMDB, the API at api.themoviedb.org/3 and the images at image.tmdb.org/t/p, as TmdbClient calls them:
// search (movie, tv, multi), details with append_to_response (credits, videos, images), images, recommendations,
// similar, trending (day, week), popular and top rated, and the pictures. Every API call needs the bearer token.
// Answers come from data/tmdb.json and the request.
record TmdbTitle(int Id, string Type, string Title, string Date, double Vote, double Popularity, int Runtime,
    string[] Genres, string[] Cast, string Director, string Trailer, string Overview);
record TmdbData(string Token, TmdbTitle[] Titles);

static class Tmdb
{
    public static string Token = "";

    public static WebApplication Build(string root, string cache, int port)
    {
        var data = Stub.Load<TmdbData>(root, "tmdb.json");
        Token = data.Token;
        var app = Stub.App(port);
        app.Use(async (ctx, next) =>
        {
            // Only the bearer header is checked here. TMDB also accepts the key as an api_key
            // query parameter, which this stub answers with a 401.
            if (ctx.Request.Path.StartsWithSegments("/3") && ctx.Request.Headers.Authorization != $"Bearer {data.Token}")
                await Results.Json(new { success = false, status_code = 7, status_message = "Invalid API key: You must be granted a valid key." }, statusCode: 401).ExecuteAsync(ctx);
            else await next();
        });

        string Key(string text) => new([.. text.ToLowerInvariant().Where(char.IsLetterOrDigit)]);
        Dictionary<string, object?> Entry(TmdbTitle t)
        {
            var tv = t.Type == "tv";
            return new()
            {
                ["id"] = t.Id, ["media_type"] = t.Type, [tv ? "name" : "title"] = t.Title, [tv ? "original_name" : "original_title"] = t.Title,
                [tv ? "first_air_date" : "release_date"] = t.Date, ["overview"] = t.Overview, ["poster_path"] = $"/p{t.Id}.png",
                ["backdrop_path"] = $"/b{t.Id}.png", ["vote_average"] = t.Vote, ["popularity"] = t.Popularity, ["adult"] = false, ["original_language"] = "en",
            };
        }
        object Page(IEnumerable<TmdbTitle> titles)
        {
            var results = titles.Select(Entry).ToList();
            // This is always a single page holding every match, and any page query is ignored.
            // TMDB splits lists into pages of twenty results.
            return new { page = 1, results, total_pages = 1, total_results = results.Count };
        }
        IResult Missing() => Results.Json(new { success = false, status_code = 34, status_message = "The resource you requested could not be found." }, statusCode: 404);
        IEnumerable<TmdbTitle> Kind(string type) => data.Titles.Where(t => type is "all" or "multi" || t.Type == type);

        // What append_to_response or a sub-path names; the images keep to include_image_language when it is given.
        object? Part(TmdbTitle t, string part, HttpRequest r)
        {
            var languages = r.Query["include_image_language"].ToString() is { Length: > 0 } list ? list.Split(',') : null;
            object[] Images(string kind, string? language, int width, int height) => languages is null || languages.Contains(language ?? "null")
                ? [new { file_path = $"/{kind}{t.Id}.png", iso_639_1 = language, width, height, aspect_ratio = (double)width / height, vote_average = 5.3, vote_count = 4 }] : [];
            return part switch
            {
                "credits" => new
                {
                    id = t.Id,
                    cast = t.Cast.Select((name, i) => new { id = t.Id * 10 + i, name, character = $"Role {i + 1}", order = i, profile_path = (string?)null }),
                    crew = new[] { new { id = t.Id * 10 + 9, name = t.Director, job = "Director", department = "Directing" } },
                },
                "videos" => new { id = t.Id, results = t.Trailer.Length == 0 ? [] : new[] { new { iso_639_1 = "en", key = t.Trailer, name = $"{t.Title} | Official Trailer", site = "YouTube", type = "Trailer", official = true } } },
                "images" => new { id = t.Id, backdrops = Images("b", null, 1280, 720), posters = Images("p", "en", 500, 750), logos = Images("l", "en", 800, 200) },
                "recommendations" => Page(Kind(t.Type).Where(o => o.Id != t.Id && o.Genres.Intersect(t.Genres).Any()).OrderByDescending(o => o.Popularity)),
                "similar" => Page(Kind(t.Type).Where(o => o.Id != t.Id).OrderByDescending(o => o.Vote)),
                _ => null,
            };
        }

        app.MapGet("/3/search/{type}", (string type, string? query) =>
            type is not ("movie" or "tv" or "multi") ? Missing()
                : Results.Json(Page(Kind(type).Where(t => Key(query ?? "") is { Length: > 0 } key && Key(t.Title).Contains(key)).OrderByDescending(t => t.Popularity))));
        app.MapGet("/3/trending/{type}/{window}", (string type, string window) =>
            type is not ("all" or "movie" or "tv") || window is not ("day" or "week") ? Missing()
                : Results.Json(Page(Kind(type).OrderByDescending(t => window == "day" ? t.Popularity : t.Vote * t.Popularity))));
        app.MapGet("/3/{type}/{id}", (HttpRequest r, string type, string id, string? append_to_response) =>
        {
            if (type is not ("movie" or "tv")) return Missing();
            if (id is "popular" or "top_rated")
                return Results.Json(Page(Kind(type).OrderByDescending(t => id == "popular" ? t.Popularity : t.Vote)));
            if (data.Titles.FirstOrDefault(t => t.Type == type && t.Id.ToString() == id) is not { } title) return Missing();
            var details = Entry(title);
            details.Remove("media_type");
            // The genre ids here are derived from the name, whereas TMDB uses its own fixed genre
            // ids.
            details["genres"] = title.Genres.Select(name => new { id = Key(name).Length * 100 + name[0], name });
            details["status"] = "Released";
            details[type == "tv" ? "episode_run_time" : "runtime"] = type == "tv" ? new[] { title.Runtime } : title.Runtime;
            foreach (var part in (append_to_response ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (Part(title, part, r) is { } value) details[part] = value;
            return Results.Json(details);
        });
        app.MapGet("/3/{type}/{id:int}/{part}", (HttpRequest r, string type, int id, string part) =>
            data.Titles.FirstOrDefault(t => t.Type == type && t.Id == id) is { } title && Part(title, part, r) is { } value ? Results.Json(value) : Missing());

        // The pictures: p (poster, 2:3), b (backdrop, 16:9), l (logo, 4:1, transparent), as wide as the size asks.
        app.MapGet("/t/p/{size}/{file}", async (string size, string file) =>
        {
            if (file.Length < 6 || !file.EndsWith(".png") || !int.TryParse(file[1..^4], out var id) || data.Titles.FirstOrDefault(t => t.Id == id) is not { } title)
                return Results.NotFound();
            // Any wN size is drawn at that width, capped at 1280, and every other size, original
            // included, comes out 780 wide. TMDB serves only its listed sizes, and original at the
            // source resolution.
            var width = size.StartsWith('w') && int.TryParse(size[1..], out var w) ? Math.Min(w, 1280) : 780;
            int? height = file[0] switch { 'p' => width * 3 / 2, 'b' => width * 9 / 16, 'l' => width / 4, _ => null };
            return height is null ? Results.NotFound()
                : Results.File(await Stub.Picture(cache, $"tmdb-{file[..^4]}-{width}", width, height.Value, title.Title, file[0] == 'l'), "image/png");
        });
        return app;
    }
}
