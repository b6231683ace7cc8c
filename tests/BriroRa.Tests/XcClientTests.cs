using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriroRa.Tests;

public class XcClientTests
{
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>An Xtream-style provider on 127.0.0.1: user "anna", password "pw", server time Europe/Berlin.</summary>
    sealed class Provider : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Server { get; } = "http://127.0.0.1:" + FreePort();

        public Provider()
        {
            _listener.Prefixes.Add(Server + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(Answer(context.Request.QueryString));
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        static string Answer(System.Collections.Specialized.NameValueCollection q) =>
            q["password"] != "pw" ? """{"user_info":{"auth":0}}""" : q["action"] switch
            {
                null => """{"user_info":{"username":"anna","auth":1,"status":"Active","exp_date":"1900000000","max_connections":"2"},"server_info":{"timezone":"Europe/Berlin"}}""",
                "get_live_streams" => """[{"stream_id":1,"name":"ARD","category_id":"5","epg_channel_id":"ard.de","tv_archive":1,"tv_archive_duration":7},{"stream_id":2,"name":"ZDF","category_id":"5"}]""",
                "get_series_info" => """{"info":{"name":"Dark","plot":"Time"},"episodes":{"2":[{"id":"22","episode_num":1,"title":"S2E1","container_extension":"mkv"}],"1":[{"id":"12","episode_num":2,"title":"S1E2"},{"id":"11","episode_num":1,"title":"S1E1"}]}}""",
                "get_simple_data_table" => $$"""{"epg_listings":[{"id":"9","title":"{{B64("Tagesschau")}}","description":"{{B64("Nachrichten")}}","start_timestamp":"1700000000","stop_timestamp":"1700000900","has_archive":1}]}""",
                _ => "[]",
            };

        public void Dispose() => _listener.Close();
    }

    static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    static async Task<XcClient> SignedIn(Provider provider)
    {
        var client = new XcClient(provider.Server);
        await client.LoginAsync("anna", "pw");
        return client;
    }

    [Fact]
    public async Task LoginAcceptsTheLineAndRefusesWrongCredentials()
    {
        using var provider = new Provider();
        using var client = new XcClient(provider.Server);
        var account = await client.LoginAsync("anna", "pw");
        Assert.Equal(("anna", DateTimeOffset.FromUnixTimeSeconds(1900000000), 2), (account.Username, account.Expires, account.MaxConnections));

        var refused = await Assert.ThrowsAsync<ServiceException>(() => new XcClient(provider.Server).LoginAsync("anna", "wrong"));
        Assert.Equal(ServiceFailure.Unauthorized, refused.Failure);
    }

    [Fact]
    public async Task LoginFailsOverFromADeadEndpoint()
    {
        using var provider = new Provider();
        using var client = new XcClient(provider.Server);
        var dead = "https://127.0.0.1:" + FreePort();
        var moves = new List<string>();
        var route = await client.LoginWithFailoverAsync("anna", "pw", [dead, provider.Server], CancellationToken.None, moves.Add);
        Assert.Equal(new LoginRoute(provider.Server, true, 2), route);
        Assert.Equal([provider.Server], moves);
        Assert.Equal(provider.Server, client.Server);

        var unreachable = await Assert.ThrowsAsync<ServiceException>(() => client.LoginWithFailoverAsync("anna", "pw", [dead], CancellationToken.None));
        Assert.Equal(ServiceFailure.CouldNotConnect, unreachable.Failure);
    }

    [Fact]
    public async Task CatalogueLoads()
    {
        using var provider = new Provider();
        using var client = await SignedIn(provider);
        var channels = await client.CatalogAsync(MediaKind.Live);
        Assert.Equal(["ARD", "ZDF"], channels.Select(c => c.Name));
        Assert.Equal(("5", "ard.de", 7), (channels[0].CategoryId, channels[0].EpgId, channels[0].ArchiveDays));
    }

    [Fact]
    public async Task SeriesDetailsHoldEpisodesInOrderAndPlayThem()
    {
        using var provider = new Provider();
        using var client = await SignedIn(provider);
        var series = new CatalogItem("77", MediaKind.Series, "Dark", "1", "");
        var details = await client.DetailsAsync(series);
        Assert.Equal("Time", details.Plot);
        Assert.Equal(["11", "12", "22"], details.Episodes.Select(e => e.Id));
        Assert.Equal((1, 1, "mp4"), (details.Episodes[0].Season, details.Episodes[0].Number, details.Episodes[0].Extension));
        var request = client.Playback(series, details.Episodes[2], 5000);
        Assert.Equal(provider.Server + "/series/anna/pw/22.mkv", request.Url.AbsoluteUri);
        Assert.Equal(("Series:77:22", 5000L, true), (request.ProgressKey, request.ResumeMs, request.Seekable));
    }

    [Fact]
    public async Task ChannelGuideIsDecoded()
    {
        using var provider = new Provider();
        using var client = await SignedIn(provider);
        var channel = (await client.CatalogAsync(MediaKind.Live))[0];
        var entry = Assert.Single(await client.EpgAsync(channel));
        Assert.Equal(("Tagesschau", "Nachrichten", true), (entry.Title, entry.Description, entry.HasArchive));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000900), entry.End);
    }

    [Fact]
    public async Task CatchupAndStartOverAddressTheArchiveInServerTime()
    {
        using var provider = new Provider();
        using var client = await SignedIn(provider);
        var channel = new CatalogItem("1", MediaKind.Live, "ARD", "5", "", ArchiveDays: 7);
        var now = new DateTimeOffset(2024, 1, 10, 12, 0, 0, TimeSpan.Zero);
        // 19:15 UTC is 20:15 in Berlin in winter.
        var past = new EpgEntry("1", "Tatort", "", new(2024, 1, 9, 19, 15, 0, TimeSpan.Zero), new(2024, 1, 9, 20, 45, 0, TimeSpan.Zero), true);
        var replay = client.Catchup(channel, past, now);
        Assert.Equal(provider.Server + "/timeshift/anna/pw/90/2024-01-09:20-15/1.ts", replay.Url.AbsoluteUri);
        Assert.Equal(("Tatort", true, false), (replay.Title, replay.Seekable, replay.Archive!.IsRecording(now)));

        var onAir = new EpgEntry("2", "Mittagsmagazin", "", now.AddMinutes(-20), now.AddMinutes(40), true);
        var startOver = client.StartOver(channel, onAir, now);
        Assert.Equal(provider.Server + "/timeshift/anna/pw/60/2024-01-10:12-40/1.ts", startOver.Url.AbsoluteUri);
        Assert.True(startOver.Archive!.IsRecording(now));
    }
}
