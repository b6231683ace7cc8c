using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BriroRa.Core;

/// <summary>How a live channel is streamed: MPEG-TS (.ts), HLS (.m3u8) or the provider's plain address.</summary>
public enum LiveStreamFormat { MpegTs, Hls, Direct }

/// <summary>
/// The client of an Xtream-style provider: player_api.php for the account, catalogues, details and
/// the short guide, xmltv.php for the whole guide, and /live|movie|series|timeshift/&lt;user&gt;/&lt;pass&gt;/…
/// for streams. Once signed in, a request whose server cannot be reached moves on to the next
/// address of the pool and stays there.
/// </summary>
public sealed class XcClient : IDisposable
{
    /// <summary>
    /// How long an answer is handed out again instead of fetched anew: a sign-in loads every
    /// catalogue twice, moments apart (the startup load, then the pages with their categories).
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(2);

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, object Value)> _cache = new();
    private string[] _endpoints;
    private string? _username, _password;
    private TimeZoneInfo? _zone;

    public XcClient(string server, HttpClient? http = null, TimeSpan? timeout = null)
    {
        Server = server.TrimEnd('/');
        _endpoints = [Server];
        // Only the client made here is disposed and timed here; a lent one keeps its own settings.
        _ownsHttp = http is null;
        _http = AppIdentity.Identify(http ?? new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(15)
        });
    }

    /// <summary>The server requests go to, without a trailing slash.</summary>
    public string Server { get; private set; }

    /// <summary>The signed-in account; null while signed out.</summary>
    public Account? Account { get; private set; }

    /// <summary>Raised with the new server when the pool moved to another address after a failure.</summary>
    public event Action<string>? EndpointChanged;

    /// <summary>The addresses a signed-in session may fall back to, in the order given.</summary>
    public void UseEndpoints(IEnumerable<string> servers)
    {
        var pool = servers.Select(s => s.TrimEnd('/')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _endpoints = pool.Length > 0 ? pool : [Server];
    }

    /// <summary>Points a signed-out client at another provider.</summary>
    public void UseProvider(string server)
    {
        Server = server.TrimEnd('/');
        _endpoints = [Server];
        _cache.Clear();
    }

    public async Task<Account> LoginAsync(string username, string password, CancellationToken ct = default)
        => await SignInAtAsync(Server, username, password, ct).ConfigureAwait(false);

    /// <summary>
    /// Tries the candidates in order until one accepts the sign-in. Wrong credentials end the
    /// attempt at once; any other failure moves on, telling <paramref name="status"/> the next server.
    /// </summary>
    public async Task<LoginRoute> LoginWithFailoverAsync(string username, string password, IReadOnlyList<string> candidates,
        CancellationToken ct, Action<string>? status = null)
    {
        IReadOnlyList<string> servers = candidates.Count > 0 ? candidates : [Server];
        for (var i = 0; ; i++)
        {
            var server = servers[i].TrimEnd('/');
            try
            {
                await SignInAtAsync(server, username, password, ct).ConfigureAwait(false);
                // Downgraded: HTTPS came first and the line was reached over plain HTTP.
                return new LoginRoute(server, IsHttps(servers[0]) && !IsHttps(server), i + 1);
            }
            catch (ServiceException e) when (e.Failure != ServiceFailure.Unauthorized && i + 1 < servers.Count)
            {
                status?.Invoke(servers[i + 1].TrimEnd('/'));
            }
        }
    }

    /// <summary>
    /// Signs in again on <paramref name="server"/> with the current credentials; <paramref name="commit"/>
    /// runs before the switch and may still stop it by throwing. Any failure keeps the old server.
    /// </summary>
    public async Task SwitchServerAsync(string server, CancellationToken ct, Func<Task>? commit = null)
    {
        if (_username is not { } username || _password is not { } password)
            throw new InvalidOperationException("Sign in before switching the server.");
        server = server.TrimEnd('/');
        var (account, zone) = await ReadAtAsync(server, "login", "player_api.php?" + Query(username, password, null), Login(username), ct).ConfigureAwait(false);
        if (commit is not null) await commit().ConfigureAwait(false);
        (Server, Account, _zone) = (server, account, zone);
    }

    public void Logout()
    {
        Account = null;
        _username = _password = null;
        _zone = null;
        _cache.Clear();
    }

    /// <summary>Drops the answers kept for reuse, so the next requests fetch anew.</summary>
    public Task ClearRequestCacheAsync()
    {
        _cache.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// How reachable one address is, told apart the way the connection advice needs it. An address
    /// of the bundled provider must answer as the provider does (JSON or a refusal), so any other
    /// page is a block page; any other address only has to answer.
    /// </summary>
    public static async Task<EndpointProbe> ProbeAsync(HttpClient http, string server, TimeSpan timeout, bool bundled)
    {
        server = server.TrimEnd('/');
        var started = Stopwatch.GetTimestamp();
        using var cts = new CancellationTokenSource(timeout);
        EndpointIssue issue;
        try
        {
            using var response = await http.GetAsync(server + "/player_api.php", cts.Token).ConfigureAwait(false);
            var body = (await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false)).TrimStart();
            issue = !bundled || response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                || body.StartsWith('{') || body.StartsWith('[') ? EndpointIssue.None : EndpointIssue.Blocked;
        }
        catch (HttpRequestException e)
        {
            issue = e.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => EndpointIssue.Unresolvable,
                HttpRequestError.SecureConnectionError => EndpointIssue.Intercepted,
                _ => EndpointIssue.Interrupted,
            };
        }
        catch (OperationCanceledException) { issue = EndpointIssue.Interrupted; }
        return new EndpointProbe(server, issue, Stopwatch.GetElapsedTime(started));
    }

    // --- catalogue, details, guide ---

    /// <summary>The channels, movies or series, optionally of one category.</summary>
    public Task<IReadOnlyList<CatalogItem>> CatalogAsync(MediaKind kind, CancellationToken ct = default, string? categoryId = null)
    {
        var action = kind switch { MediaKind.Live => "get_live_streams", MediaKind.Movie => "get_vod_streams", _ => "get_series" };
        return CachedAsync<IReadOnlyList<CatalogItem>>(action, categoryId is null ? "" : "&category_id=" + Uri.EscapeDataString(categoryId),
            body => CatalogJson.Parse(body.Span, kind), ct);
    }

    public Task<IReadOnlyList<Category>> CategoriesAsync(MediaKind kind, CancellationToken ct = default)
    {
        var action = kind switch { MediaKind.Live => "get_live_categories", MediaKind.Movie => "get_vod_categories", _ => "get_series_categories" };
        return CachedAsync<IReadOnlyList<Category>>(action, "", body =>
        {
            using var document = Document(body);
            return [.. document.RootElement.Items()
                .Select(c => new Category(c.Str("category_id"), c.Str("category_name"), c.Num("is_adult") == 1))
                .Where(c => c.Id.Length > 0)];
        }, ct);
    }

    /// <summary>Loads a catalogue, hands it to <paramref name="deliver"/> and returns how many entries it holds.</summary>
    public async Task<int> LoadAsync(MediaKind kind, Action<IReadOnlyList<CatalogItem>> deliver, CancellationToken ct = default)
    {
        var items = await CatalogAsync(kind, ct).ConfigureAwait(false);
        deliver(items);
        return items.Count;
    }

    /// <summary>A movie's or series' details; a series comes with its episodes in season and episode order.</summary>
    public Task<TitleDetails> DetailsAsync(CatalogItem item, CancellationToken ct = default)
    {
        var series = item.Kind == MediaKind.Series;
        return CachedAsync(series ? "get_series_info" : "get_vod_info", (series ? "&series_id=" : "&vod_id=") + Uri.EscapeDataString(item.Id), body =>
        {
            using var document = Document(body);
            var root = document.RootElement;
            var info = root.Field("info");
            var episodes = new List<Episode>();
            // Episodes come grouped by season, as an object keyed by the season number or as a list of lists.
            var seasons = root.Field("episodes");
            var groups = seasons.ValueKind == JsonValueKind.Object
                ? seasons.EnumerateObject().Select(p => (Season: p.Name, List: p.Value))
                : seasons.Items().Select(list => (Season: "", List: list));
            foreach (var (season, list) in groups)
                foreach (var e in list.Items())
                {
                    var data = e.Field("info");
                    var number = e.Str("season") is { Length: > 0 } s ? s : season;
                    episodes.Add(new Episode(e.Str("id"), e.Str("title"), int.TryParse(number, out var n) ? n : 0, (int)e.Num("episode_num"),
                        e.Str("container_extension") is { Length: > 0 } ext ? ext : "mp4", data.Str("plot"), data.Str("movie_image"),
                        (int)data.Num("duration_secs"), e.Num("added")));
                }
            // The movie's own container is the one its file really has; the catalogue may only guess.
            var extension = root.Field("movie_data").Str("container_extension");
            var minutes = series ? (int)info.Num("episode_run_time") : (int)(info.Num("duration_secs") / 60);
            return new TitleDetails(extension.Length > 0 ? item with { Extension = extension } : item,
                Or(info.Str("plot"), info.Str("description"), item.Plot),
                Or(info.FirstImage("backdrop_path"), item.Backdrop),
                Or(info.Str(series ? "cover" : "movie_image"), item.Poster),
                Or(TextTools.ReleaseYear(info.Str("releasedate"), info.Str("releaseDate"), info.Str("release_date"), info.Str("year")), item.Year),
                Or(Ratings.Normalize(info.Str("rating"), info.Str("rating_5based")), item.Rating),
                info.Str("genre"), Or(info.Str("cast"), info.Str("actors")), info.Str("director"), minutes,
                TmdbClient.YouTubeUrl(info.Str("youtube_trailer")),
                [.. episodes.Where(e => e.Id.Length > 0).OrderBy(e => e.Season).ThenBy(e => e.Number)]);
        }, ct);
    }

    /// <summary>
    /// A channel's guide, titles and descriptions decoded. A channel with an archive gets the whole
    /// table, past programmes included, so they can be replayed.
    /// </summary>
    public Task<IReadOnlyList<EpgEntry>> EpgAsync(CatalogItem channel, CancellationToken ct = default)
        => CachedAsync<IReadOnlyList<EpgEntry>>(channel.ArchiveDays > 0 ? "get_simple_data_table" : "get_short_epg",
            "&stream_id=" + Uri.EscapeDataString(channel.Id), body =>
            {
                using var document = Document(body);
                return [.. document.RootElement.Field("epg_listings").Items()
                    .Select(e => new EpgEntry(e.Str("id"), TextTools.DecodeEpg(e.Str("title")), TextTools.DecodeEpg(e.Str("description")),
                        DateTimeOffset.FromUnixTimeSeconds(e.Num("start_timestamp")), DateTimeOffset.FromUnixTimeSeconds(e.Num("stop_timestamp")),
                        e.Num("has_archive") == 1))
                    .Where(e => e.End > e.Start).OrderBy(e => e.Start)];
            }, ct);

    /// <summary>
    /// The whole guide from xmltv.php, keyed by the channel's epg_channel_id, each list in start
    /// order. XMLTV carries no archive flag, so whether a programme can be replayed is left to the
    /// channel's archive days.
    /// </summary>
    public Task<IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>>> GuideAsync(CancellationToken ct = default)
        => SendAsync("xmltv", "xmltv.php?" + Query(_username ?? "", _password ?? "", null), async (stream, ct) =>
        {
            var guide = new Dictionary<string, List<EpgEntry>>(StringComparer.OrdinalIgnoreCase);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { Async = true, DtdProcessing = DtdProcessing.Ignore });
            await reader.MoveToContentAsync().ConfigureAwait(false);
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element || reader.Name != "programme")
                {
                    await reader.ReadAsync().ConfigureAwait(false);
                    continue;
                }
                // Reading the element moves past it, so the loop must not read again here.
                var programme = (XElement)await XNode.ReadFromAsync(reader, ct).ConfigureAwait(false);
                if (!XmltvTime(programme.Attribute("start")?.Value, out var start) || !XmltvTime(programme.Attribute("stop")?.Value, out var end) || end <= start)
                    continue;
                var channel = programme.Attribute("channel")?.Value ?? "";
                if (!guide.TryGetValue(channel, out var entries)) guide[channel] = entries = [];
                entries.Add(new EpgEntry("", programme.Element("title")?.Value.Trim() ?? "", programme.Element("desc")?.Value.Trim() ?? "", start, end, true));
            }
            return (IReadOnlyDictionary<string, IReadOnlyList<EpgEntry>>)guide.ToDictionary(p => p.Key,
                p => (IReadOnlyList<EpgEntry>)p.Value.OrderBy(e => e.Start).ToArray(), StringComparer.OrdinalIgnoreCase);
        }, ct);

    // --- stream addresses ---

    /// <summary>The stream of a channel, movie or episode; only on-demand streams are seekable and resume.</summary>
    public PlaybackRequest Playback(CatalogItem item, Episode? episode, long resumeMs, LiveStreamFormat format = LiveStreamFormat.MpegTs)
    {
        var url = item.Kind switch
        {
            MediaKind.Live => format switch
            {
                LiveStreamFormat.Hls => StreamUrl("live", item.Id + ".m3u8"),
                LiveStreamFormat.Direct => new Uri($"{Server}/{Uri.EscapeDataString(_username ?? "")}/{Uri.EscapeDataString(_password ?? "")}/{Uri.EscapeDataString(item.Id)}"),
                _ => StreamUrl("live", item.Id + ".ts"),
            },
            MediaKind.Series when episode is not null => StreamUrl("series", $"{episode.Id}.{episode.Extension}"),
            MediaKind.Series => throw new ArgumentNullException(nameof(episode)),
            _ => StreamUrl("movie", $"{item.Id}.{item.Extension}"),
        };
        var live = item.Kind == MediaKind.Live;
        return new PlaybackRequest(item, url, episode?.Title ?? item.DisplayName, episode is null ? item.Key : item.Key + ":" + episode.Id,
            !live, live ? 0 : resumeMs, episode);
    }

    /// <summary>A past programme replayed from the provider's archive.</summary>
    public PlaybackRequest Catchup(CatalogItem channel, EpgEntry entry, DateTimeOffset now)
    {
        // The archive addresses its programmes in the server's local time.
        var offset = _zone?.GetUtcOffset(now) ?? TimeSpan.Zero;
        var minutes = Math.Max(1, (int)Math.Ceiling((entry.End - entry.Start).TotalMinutes));
        var archive = new CatchupSource(StreamUrl("timeshift", $"{minutes}/{entry.Start.ToOffset(offset):yyyy-MM-dd:HH-mm}/{channel.Id}.ts"),
            entry.Start, entry.End, offset);
        var (url, offsetMs) = archive.At(0);
        return new PlaybackRequest(channel, url, entry.Title.Length > 0 ? entry.Title : channel.DisplayName, channel.Key, true,
            Archive: archive, ArchiveOffsetMs: offsetMs);
    }

    /// <summary>The programme on air from its start; the archive source keeps recording until its end.</summary>
    public PlaybackRequest StartOver(CatalogItem channel, EpgEntry entry, DateTimeOffset now) => Catchup(channel, entry, now);

    /// <summary>What a download fetches: the request itself, a movie with the container its details name.</summary>
    public async Task<PlaybackRequest> ResolveMediaAsync(PlaybackRequest request, CancellationToken ct = default)
    {
        if (request.Item.Kind != MediaKind.Movie) return request;
        var item = (await DetailsAsync(request.Item, ct).ConfigureAwait(false)).Item;
        return item == request.Item ? request : Playback(item, null, request.ResumeMs);
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    // --- requests ---

    private async Task<Account> SignInAtAsync(string server, string username, string password, CancellationToken ct)
    {
        Redaction.Register(password);
        var (account, zone) = await ReadAtAsync(server, "login", "player_api.php?" + Query(username, password, null), Login(username), ct).ConfigureAwait(false);
        (Server, Account, _zone, _username, _password) = (server, account, zone, username, password);
        _cache.Clear();
        return account;
    }

    /// <summary>Xtream refuses wrong credentials with user_info.auth 0; an answer without user_info is no provider's.</summary>
    private static Func<Stream, CancellationToken, Task<(Account, TimeZoneInfo?)>> Login(string username) => Json(body =>
    {
        using var document = Document(body);
        var user = document.RootElement.Field("user_info");
        if (user.ValueKind != JsonValueKind.Object) throw new JsonException("The answer holds no user_info.");
        if (user.Num("auth") != 1) throw Failure(ServiceFailure.Unauthorized, "login");
        var expires = user.Num("exp_date");
        var account = new Account(Or(user.Str("username"), username), expires > 0 ? DateTimeOffset.FromUnixTimeSeconds(expires) : null,
            (int)user.Num("max_connections"), user.Str("status"));
        return (account, TimeZoneInfo.TryFindSystemTimeZoneById(document.RootElement.Field("server_info").Str("timezone"), out var zone) ? zone : null);
    });

    private async Task<T> CachedAsync<T>(string action, string arguments, Func<PooledBody, T> parse, CancellationToken ct) where T : class
    {
        var key = action + arguments;
        if (_cache.TryGetValue(key, out var kept) && DateTimeOffset.UtcNow - kept.At < CacheFor) return (T)kept.Value;
        var value = await SendAsync(action, "player_api.php?" + Query(_username ?? "", _password ?? "", action) + arguments, Json(parse), ct).ConfigureAwait(false);
        _cache[key] = (DateTimeOffset.UtcNow, value);
        return value;
    }

    /// <summary>
    /// Sends to the current server; when it cannot be reached, a signed-in session tries the other
    /// addresses of the pool and stays on the first that answers.
    /// </summary>
    private async Task<T> SendAsync<T>(string action, string path, Func<Stream, CancellationToken, Task<T>> read, CancellationToken ct)
    {
        var server = Server;
        try { return await ReadAtAsync(server, action, path, read, ct).ConfigureAwait(false); }
        catch (ServiceException e) when (e.Failure is ServiceFailure.CouldNotConnect or ServiceFailure.TimedOut && Account is not null)
        {
            foreach (var other in _endpoints.Where(a => !string.Equals(a, server, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var value = await ReadAtAsync(other, action, path, read, ct).ConfigureAwait(false);
                    if (Server == server)
                    {
                        Server = other;
                        EndpointChanged?.Invoke(other);
                    }
                    return value;
                }
                catch (ServiceException f) when (f.Failure is ServiceFailure.CouldNotConnect or ServiceFailure.TimedOut) { }
            }
            throw;
        }
    }

    private async Task<T> ReadAtAsync<T>(string server, string action, string path, Func<Stream, CancellationToken, Task<T>> read, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync($"{server}/{path}", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is 401 or 403) throw Failure(ServiceFailure.Unauthorized, action, status);
            if (!response.IsSuccessStatusCode) throw Failure(ServiceFailure.Other, action, status);
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return await read(stream, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException) { throw Failure(ServiceFailure.CouldNotConnect, action, inner: e); }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested) { throw Failure(ServiceFailure.TimedOut, action, inner: e); }
        // An answer that is not what a provider sends (a block page, broken JSON) is not a connection failure: no inner exception.
        catch (Exception e) when (e is JsonException or XmlException) { throw Failure(ServiceFailure.InvalidResponse, action); }
    }

    private static Func<Stream, CancellationToken, Task<T>> Json<T>(Func<PooledBody, T> parse) => async (stream, ct) =>
    {
        using var body = await PooledBody.ReadAsync(stream, ct).ConfigureAwait(false);
        return parse(body);
    };

    private static JsonDocument Document(PooledBody body)
    {
        var json = body.Span;
        if (json.StartsWith("\uFEFF"u8)) json = json[3..];
        var reader = new Utf8JsonReader(json);
        return JsonDocument.ParseValue(ref reader);
    }

    private static ServiceException Failure(ServiceFailure failure, string action, int? status = null, Exception? inner = null) => new(failure switch
    {
        ServiceFailure.Unauthorized => L.T("Benutzername oder Passwort ist falsch.", "The username or password is incorrect."),
        ServiceFailure.CouldNotConnect => L.T("Der Server ist nicht erreichbar. Bitte prüfe deine Internetverbindung.", "The server cannot be reached. Please check your internet connection."),
        ServiceFailure.TimedOut => L.T("Der Server antwortet nicht. Bitte später erneut versuchen.", "The server is not responding. Please try again later."),
        ServiceFailure.InvalidResponse => L.T("Der Server hat keine gültige Antwort gesendet.", "The server did not send a valid answer."),
        _ => L.T($"Der Server meldet einen Fehler (HTTP {status}).", $"The server reported an error (HTTP {status})."),
    }, failure, inner) { StatusCode = status, Action = action };

    private static string Query(string username, string password, string? action)
        => $"username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}" + (action is null ? "" : "&action=" + action);

    private Uri StreamUrl(string kind, string file)
        => new($"{Server}/{kind}/{Uri.EscapeDataString(_username ?? "")}/{Uri.EscapeDataString(_password ?? "")}/{file}");

    private static bool XmltvTime(string? value, out DateTimeOffset time)
        => DateTimeOffset.TryParseExact(value, ["yyyyMMddHHmmss zzz", "yyyyMMddHHmmss"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time);

    private static bool IsHttps(string server) => server.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static string Or(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
