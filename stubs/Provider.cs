// Stands in for the IPTV provider, an Xtream-codes style panel (plain HTTP): player_api.php (sign-in and account,
// categories, streams, movie and series info, the guide), xmltv.php, the posters and channel logos, and the streams
// /live (MPEG-TS looped by ffmpeg, or HLS), /movie, /series and /timeshift (or timeshift.php), with HTTP ranges.
// Answers come from data/provider.json and the request; the guide is laid out around the current time.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

record Category(string Id, string Name, bool Adult);
record Channel(int Id, string Name, string Category, string Epg, int Archive, int Slot, string[][] Shows);
record Movie(int Id, string Name, string Category, string Ext, string Year, string Rating, string Tmdb, int Minutes,
    string Genre, string Cast, string Director, string Plot, bool Adult);
record Show(int Id, string Name, string Category, string Year, string Rating, string Tmdb, string Genre, string Cast,
    string Director, string Plot, string[][] Seasons);
record ProviderData(string Username, string Password, string Status, int DaysLeft, int MaxConnections, string Timezone,
    Dictionary<string, Category[]> Categories, Channel[] Channels, Movie[] Movies, Show[] Series);

static class Provider
{
    public static string Username = "", Password = "";
    static int _active;

    public static WebApplication Build(string root, string cache, int port)
    {
        var data = Stub.Load<ProviderData>(root, "provider.json");
        (Username, Password) = (data.Username, data.Password);
        var zone = TimeZoneInfo.FindSystemTimeZoneById(data.Timezone);
        // The account expiry is set anew at each start to DaysLeft days after today's UTC
        // midnight, unlike a real account whose expiry date stays fixed; with DaysLeft 0 it
        // already lies in the past, so Allowed refuses every request.
        var expires = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero).AddDays(data.DaysLeft);
        var adult = data.Categories.Values.SelectMany(c => c).Where(c => c.Adult).Select(c => c.Id).ToHashSet();
        var episodes = data.Series.SelectMany(s => s.Seasons.SelectMany((titles, k) => titles.Select((title, n) =>
            (Id: s.Id * 100 + (k + 1) * 10 + n + 1, Show: s, Season: k + 1, Number: n + 1, Title: title)))).ToDictionary(e => e.Id);
        var segments = Directory.GetFiles(Path.Combine(cache, "hls"), "*.ts").Length;
        var app = Stub.App(port);

        bool Allowed(string? user, string? pass) => user == data.Username && pass == data.Password && expires > DateTimeOffset.UtcNow;
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        string Image(HttpRequest r, string kind, int id) => $"{Base(r)}/images/{kind}-{id}.png";
        DateTimeOffset Local(long unix) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(unix), zone);
        // Added dates are made up from list position, where a real provider reports when each item
        // was added: index 0 gives today's UTC midnight and each later index one day earlier;
        // episodes use Season * 10 - Number as the index.
        long Added(int index) => expires.AddDays(-data.DaysLeft - index).ToUnixTimeSeconds();
        string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        string Rating5(string rating) => (double.Parse(rating, CultureInfo.InvariantCulture) / 2).ToString("0.0", CultureInfo.InvariantCulture);
        bool InCategory(HttpRequest r, string category) => r.Query["category_id"].ToString() is "" or "*" || r.Query["category_id"] == category;
        Channel? FindChannel(string? id) => data.Channels.FirstOrDefault(c => c.Id.ToString() == id);

        // The guide: programmes follow each other in the channel's slot length, from the shows of its data set.
        IEnumerable<(long Key, long Start, long Stop, string Title, string Text)> Programmes(Channel c, long from, long to)
        {
            long slot = c.Slot * 60L;
            for (long k = from / slot; c.Shows.Length > 0 && k * slot < to; k++)
                yield return (k, k * slot, k * slot + slot, c.Shows[k % c.Shows.Length][0], c.Shows[k % c.Shows.Length][1]);
        }
        object Listings(Channel c, long from, long to, int limit)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new
            {
                epg_listings = Programmes(c, from, to).Take(limit).Select(p => new
                {
                    id = $"{c.Id}{p.Key}", epg_id = c.Id.ToString(), title = B64(p.Title), lang = "de",
                    start = Local(p.Start).ToString("yyyy-MM-dd HH:mm:ss"), end = Local(p.Stop).ToString("yyyy-MM-dd HH:mm:ss"),
                    description = B64(p.Text), channel_id = c.Epg, start_timestamp = p.Start.ToString(), stop_timestamp = p.Stop.ToString(),
                    now_playing = p.Start <= now && now < p.Stop ? 1 : 0,
                    has_archive = c.Archive > 0 && p.Stop <= now && p.Start >= now - c.Archive * 86400L ? 1 : 0,
                })
            };
        }

        app.MapGet("/player_api.php", (HttpRequest r) =>
        {
            var q = r.Query;
            if (!Allowed(q["username"], q["password"])) return Results.Json(new { user_info = new { auth = 0 } });
            var now = DateTimeOffset.UtcNow;
            object Categories(string kind) => data.Categories[kind].Select(c => new { category_id = c.Id, category_name = c.Name, parent_id = 0, is_adult = c.Adult ? 1 : 0 });
            object? answer = q["action"].ToString() switch
            {
                "" => new
                {
                    user_info = new
                    {
                        username = data.Username, password = data.Password, message = "RALDEZA stand-in provider", auth = 1, status = data.Status,
                        exp_date = expires.ToUnixTimeSeconds().ToString(), is_trial = "0", active_cons = _active.ToString(),
                        created_at = expires.AddYears(-1).ToUnixTimeSeconds().ToString(), max_connections = data.MaxConnections.ToString(),
                        allowed_output_formats = new[] { "m3u8", "ts" },
                    },
                    server_info = new
                    {
                        url = r.Host.Host, port = r.Host.Port?.ToString() ?? "80", https_port = "", server_protocol = r.Scheme, rtmp_port = "",
                        timezone = data.Timezone, timestamp_now = now.ToUnixTimeSeconds(), time_now = TimeZoneInfo.ConvertTime(now, zone).ToString("yyyy-MM-dd HH:mm:ss"),
                    },
                },
                "get_live_categories" => Categories("live"),
                "get_vod_categories" => Categories("vod"),
                "get_series_categories" => Categories("series"),
                "get_live_streams" => data.Channels.Select((c, i) => (c, i)).Where(x => InCategory(r, x.c.Category)).Select(x => new
                {
                    num = x.i + 1, name = x.c.Name, stream_type = "live", stream_id = x.c.Id, stream_icon = Image(r, "live", x.c.Id),
                    epg_channel_id = x.c.Epg, added = Added(x.i).ToString(), category_id = x.c.Category, custom_sid = "",
                    tv_archive = x.c.Archive > 0 ? 1 : 0, direct_source = "", tv_archive_duration = x.c.Archive, is_adult = adult.Contains(x.c.Category) ? 1 : 0,
                }),
                "get_vod_streams" => data.Movies.Select((m, i) => (m, i)).Where(x => InCategory(r, x.m.Category)).Select(x => new
                {
                    num = x.i + 1, name = x.m.Name, stream_type = "movie", stream_id = x.m.Id, stream_icon = Image(r, "movie", x.m.Id),
                    rating = x.m.Rating, rating_5based = Rating5(x.m.Rating), added = Added(x.i).ToString(), category_id = x.m.Category,
                    container_extension = x.m.Ext, custom_sid = "", direct_source = "", tmdb = x.m.Tmdb, year = x.m.Year, plot = x.m.Plot,
                    is_adult = x.m.Adult || adult.Contains(x.m.Category) ? 1 : 0,
                }),
                "get_series" => data.Series.Select((s, i) => (s, i)).Where(x => InCategory(r, x.s.Category)).Select(x => new
                {
                    num = x.i + 1, name = x.s.Name, series_id = x.s.Id, cover = Image(r, "series", x.s.Id), plot = x.s.Plot, cast = x.s.Cast,
                    director = x.s.Director, genre = x.s.Genre, releaseDate = $"{x.s.Year}-01-01", last_modified = Added(x.i).ToString(),
                    rating = x.s.Rating, rating_5based = Rating5(x.s.Rating), backdrop_path = new[] { Image(r, "backdrop", x.s.Id) },
                    youtube_trailer = "", episode_run_time = "45", category_id = x.s.Category, tmdb = x.s.Tmdb,
                }),
                "get_vod_info" => data.Movies.FirstOrDefault(m => m.Id.ToString() == q["vod_id"]) is { } m ? new
                {
                    info = new
                    {
                        tmdb_id = m.Tmdb, name = m.Name, o_name = m.Name, cover_big = Image(r, "movie", m.Id), movie_image = Image(r, "movie", m.Id),
                        releasedate = $"{m.Year}-01-01", youtube_trailer = "", director = m.Director, actors = m.Cast, cast = m.Cast,
                        description = m.Plot, plot = m.Plot, country = "DE", genre = m.Genre, backdrop_path = new[] { Image(r, "backdrop", m.Id) },
                        duration_secs = m.Minutes * 60, duration = TimeSpan.FromMinutes(m.Minutes).ToString(@"hh\:mm\:ss"), rating = m.Rating,
                    },
                    movie_data = new { stream_id = m.Id, name = m.Name, added = Added(Array.IndexOf(data.Movies, m)).ToString(), category_id = m.Category, container_extension = m.Ext, custom_sid = "", direct_source = "" },
                } : null,
                "get_series_info" => data.Series.FirstOrDefault(s => s.Id.ToString() == q["series_id"]) is { } s ? new
                {
                    seasons = s.Seasons.Select((e, k) => new { season_number = k + 1, name = $"Staffel {k + 1}", episode_count = e.Length, cover = Image(r, "series", s.Id), air_date = $"{int.Parse(s.Year) + k}-01-01" }),
                    info = new
                    {
                        name = s.Name, cover = Image(r, "series", s.Id), plot = s.Plot, cast = s.Cast, director = s.Director, genre = s.Genre,
                        releaseDate = $"{s.Year}-01-01", rating = s.Rating, rating_5based = Rating5(s.Rating), backdrop_path = new[] { Image(r, "backdrop", s.Id) },
                        youtube_trailer = "", episode_run_time = "45", category_id = s.Category, tmdb = s.Tmdb,
                    },
                    episodes = episodes.Values.Where(e => e.Show == s).GroupBy(e => e.Season.ToString()).ToDictionary(g => g.Key, g => g.Select(e => new
                    {
                        id = e.Id.ToString(), episode_num = e.Number, title = $"{s.Name} - S{e.Season:00}E{e.Number:00} - {e.Title}", container_extension = "mp4",
                        info = new { plot = $"{e.Title}: {s.Plot}", movie_image = Image(r, "episode", e.Id), duration_secs = 2700, duration = "00:45:00", rating = s.Rating },
                        season = e.Season, added = Added(e.Season * 10 - e.Number).ToString(),
                    })),
                } : null,
                "get_short_epg" => FindChannel(q["stream_id"]) is { } c
                    ? Listings(c, now.ToUnixTimeSeconds(), long.MaxValue, int.TryParse(q["limit"], out var limit) ? limit : 4) : null,
                "get_simple_data_table" => FindChannel(q["stream_id"]) is { } c
                    ? Listings(c, now.ToUnixTimeSeconds() - Math.Max(1, c.Archive) * 86400L, now.ToUnixTimeSeconds() + 86400, int.MaxValue) : null,
                _ => null,
            };
            return Results.Json(answer ?? Array.Empty<object>());
        });

        app.MapGet("/xmltv.php", (HttpRequest r) =>
        {
            if (!Allowed(r.Query["username"], r.Query["password"])) return Results.Unauthorized();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string Time(long unix) { var t = Local(unix); return $"{t:yyyyMMddHHmmss} {(t.Offset < TimeSpan.Zero ? '-' : '+')}{t.Offset:hhmm}"; }
            var guide = data.Channels.Where(c => c.Epg.Length > 0).ToArray();
            var tv = new XElement("tv", new XAttribute("generator-info-name", "RALDEZA stand-in provider"),
                guide.Select(c => new XElement("channel", new XAttribute("id", c.Epg), new XElement("display-name", c.Name), new XElement("icon", new XAttribute("src", Image(r, "live", c.Id))))),
                guide.SelectMany(c => Programmes(c, now - Math.Max(1, c.Archive) * 86400L, now + 86400).Select(p => new XElement("programme",
                    new XAttribute("start", Time(p.Start)), new XAttribute("stop", Time(p.Stop)), new XAttribute("channel", c.Epg),
                    new XElement("title", new XAttribute("lang", "de"), p.Title), new XElement("desc", new XAttribute("lang", "de"), p.Text)))));
            return Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + tv, "application/xml", Encoding.UTF8);
        });

        // Pictures are drawn on request from the item's name rather than served as real artwork,
        // so two items with the same kind and id always share one cached file.
        app.MapGet("/images/{kind}-{id:int}.png", async (string kind, int id) =>
        {
            (string, int, int)? picture = kind switch
            {
                "live" => data.Channels.FirstOrDefault(c => c.Id == id) is { } c ? (c.Name, 256, 256) : null,
                "movie" => data.Movies.FirstOrDefault(m => m.Id == id) is { } m ? (m.Name, 400, 600) : null,
                "series" => data.Series.FirstOrDefault(s => s.Id == id) is { } s ? (s.Name, 400, 600) : null,
                "backdrop" => data.Movies.Select(m => (m.Id, m.Name)).Concat(data.Series.Select(s => (s.Id, s.Name))).FirstOrDefault(t => t.Id == id) is { Name: not null } t ? (t.Name, 1280, 720) : null,
                "episode" => episodes.TryGetValue(id, out var e) ? ($"S{e.Season:00}E{e.Number:00} {e.Title}", 640, 360) : null,
                _ => null,
            };
            return picture is var (text, width, height)
                ? Results.File(await Stub.Picture(cache, $"{kind}-{id}", width, height, text), "image/png") : Results.NotFound();
        });

        IResult Media(string file, string ext) => Results.File(Path.Combine(cache, file),
            ext switch { "ts" => "video/mp2t", "mkv" => "video/x-matroska", _ => "video/mp4" }, enableRangeProcessing: true);

        // Live: MPEG-TS looped for as long as the player reads it, or HLS whose playlist slides along with the clock and
        // whose segments are the clip's, shifted in time so that they follow on.
        var started = DateTimeOffset.UtcNow;
        long Sequence() => (long)(DateTimeOffset.UtcNow - started).TotalSeconds / 2;
        async Task Pipe(HttpContext ctx, string[] args)
        {
            ctx.Response.ContentType = "video/mp2t";
            using var ffmpeg = Stub.Ffmpeg(cache, [.. args, "-c", "copy", "-f", "mpegts", "pipe:1"], output: true);
            try { await ffmpeg.StandardOutput.BaseStream.CopyToAsync(ctx.Response.Body, ctx.RequestAborted); }
            catch (Exception ex) when (ex is OperationCanceledException or IOException) { }
            finally { if (!ffmpeg.HasExited) ffmpeg.Kill(); }
        }
        app.MapGet("/live/{user}/{pass}/{id}.{ext}", async (HttpContext ctx, string user, string pass, string id, string ext) =>
        {
            if (!Allowed(user, pass)) { ctx.Response.StatusCode = 401; return; }
            if (FindChannel(id) is null || ext is not ("ts" or "m3u8")) { ctx.Response.StatusCode = 404; return; }
            if (ext == "m3u8")
            {
                long sequence = Sequence();
                var list = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:2\n#EXT-X-MEDIA-SEQUENCE:{sequence}\n");
                // Every channel's playlist names the same three segments of the one clip, so all
                // channels show identical pictures, unlike a real provider's separate feeds.
                for (long s = sequence; s < sequence + 3; s++) list.Append($"#EXTINF:2.0,\n{id}/{s}.ts\n");
                ctx.Response.ContentType = "application/vnd.apple.mpegurl";
                await ctx.Response.WriteAsync(list.ToString());
                return;
            }
            Interlocked.Increment(ref _active);
            // Every channel gets the same looped clip, whatever the id, where a real provider
            // streams each channel's own feed.
            try { await Pipe(ctx, ["-re", "-stream_loop", "-1", "-i", "live.ts"]); }
            finally { Interlocked.Decrement(ref _active); }
        });
        app.MapGet("/live/{user}/{pass}/{id}/{segment:long}.ts", async (HttpContext ctx, string user, string pass, string id, long segment) =>
        {
            if (!Allowed(user, pass)) ctx.Response.StatusCode = 401;
            else if (FindChannel(id) is null || segment > Sequence() + 3) ctx.Response.StatusCode = 404;
            else await Pipe(ctx, ["-i", $"hls/{segment % segments}.ts", "-output_ts_offset", $"{segment / segments * segments * 2}"]);
        });
        // Every movie with a matching extension streams the same vod file and every episode the
        // same vod.mp4, whatever the id; a real provider serves each title's own file.
        app.MapGet("/movie/{user}/{pass}/{id:int}.{ext}", (string user, string pass, int id, string ext) =>
            !Allowed(user, pass) ? Results.Unauthorized() : data.Movies.Any(m => m.Id == id && m.Ext == ext) ? Media($"vod.{ext}", ext) : Results.NotFound());
        app.MapGet("/series/{user}/{pass}/{id:int}.{ext}", (string user, string pass, int id, string ext) =>
            !Allowed(user, pass) ? Results.Unauthorized() : episodes.ContainsKey(id) && ext == "mp4" ? Media("vod.mp4", ext) : Results.NotFound());

        // Catch-up: a start (server time, yyyy-MM-dd:HH-mm) inside the channel's archive, in the path form or timeshift.php.
        IResult Timeshift(string? user, string? pass, string? minutes, string? start, string? id)
        {
            if (!Allowed(user, pass)) return Results.Unauthorized();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (FindChannel(id) is not { Archive: > 0 } c || !int.TryParse(minutes, out var length) || length <= 0 ||
                !DateTime.TryParseExact(start, "yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
                return Results.NotFound();
            var from = new DateTimeOffset(at, zone.GetUtcOffset(at)).ToUnixTimeSeconds();
            // Any start inside the archive window gets the whole live.ts clip from its beginning,
            // and the requested minutes only have to be a positive number; a real catch-up serves
            // the recorded programme from that start for that length.
            return from < now - c.Archive * 86400L || from >= now ? Results.NotFound() : Media("live.ts", "ts");
        }
        app.MapGet("/timeshift/{user}/{pass}/{minutes}/{start}/{id}.ts", (string user, string pass, string minutes, string start, string id) =>
            Timeshift(user, pass, minutes, start, id));
        app.MapGet("/timeshift.php", (HttpRequest r) => Timeshift(r.Query["username"], r.Query["password"], r.Query["duration"], r.Query["start"], r.Query["stream"]));
        return app;
    }
}
