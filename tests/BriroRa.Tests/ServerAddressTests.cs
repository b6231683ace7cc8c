/*
 * Tests how AppConfig turns its server, secure server and mirror settings into an ordered endpoint
 * list, which combinations it refuses, and how a typed server address is normalised.
 */
namespace BriroRa.Tests;

public class ServerAddressTests
{
    /// <summary>
    /// A null secure server leaves a trailing space after the id and server.
    /// </summary>
    static string[] Describe(AppConfig config) =>
        config.Endpoints().Select(e => $"{e.Id} {e.Server} {e.SecureServer}").ToArray();

    [Fact]
    public void BuiltInHostGetsItsSecureAddressAndMirrorsTriedSecureFirst()
    {
        var endpoints = new AppConfig().Endpoints();
        // The built-in host gets a secure address on port 443 and one mirror, and the mirror gets
        // a secure address of its own.
        Assert.Equal(["main http://stream-provider.example:8080 https://stream-provider.example:443",
            "mirror-1 http://mirror-cdn.example:8080 https://mirror-cdn.example:443"], Describe(new AppConfig()));
        // The secure address is tried before the plain one.
        Assert.Equal(["https://stream-provider.example:443", "http://stream-provider.example:8080"], endpoints[0].Addresses);
        Assert.Single(new AppConfig { Mirrors = [] }.Endpoints());
    }

    [Fact]
    public void OtherHostsGetNoBuiltInSecureAddressOrMirrors()
    {
        var endpoint = Assert.Single(new AppConfig { Server = "http://tv.example.org:8080/" }.Endpoints());
        // Another host keeps its plain address with the trailing slash trimmed, and no secure
        // address is made up for it.
        Assert.Equal(("http://tv.example.org:8080", null), (endpoint.Server, endpoint.SecureServer));
        Assert.Equal(["http://tv.example.org:8080"], endpoint.Addresses);
        // An https server is itself the secure server.
        Assert.Equal("https://tv.example.org", new AppConfig { Server = "https://tv.example.org/" }.SecureServer);
    }

    [Fact]
    public void MirrorsOnAListedHostAreSkippedAndIdsLeaveNoGaps()
    {
        // A2 shares the main host on another port and B2 shares B's host in other case, so both
        // are skipped. Ids count only the mirrors kept, so C becomes mirror-2.
        var config = new AppConfig
        {
            Server = "http://a.example.org",
            Mirrors = [new("A2", "http://a.example.org:8080"), new("B", "http://b.example.org/", "https://b.example.org:8443/"),
                new("B2", "http://B.EXAMPLE.org:81"), new("C", "http://c.example.org")],
        };
        Assert.Equal(["main http://a.example.org ", "mirror-1 http://b.example.org https://b.example.org:8443",
            "mirror-2 http://c.example.org "], Describe(config));
    }

    [Fact]
    public void InvalidSecureOrMirrorAddressesAreRefusedAtLoad()
    {
        // Refused: a secure server on another host, a secure server given as http, a mirror with a
        // query, and a mirror whose secure address names another host.
        Assert.Throws<InvalidOperationException>(() => new AppConfig { Server = "http://a.example.org", HttpsServer = "https://b.example.org" }.Endpoints());
        Assert.Throws<InvalidOperationException>(() => new AppConfig { Server = "http://a.example.org", HttpsServer = "http://a.example.org:8443" }.Endpoints());
        Assert.Throws<InvalidOperationException>(() => new AppConfig { Server = "http://a.example.org", Mirrors = [new("B", "http://b.example.org/?x=1")] }.Endpoints());
        Assert.Throws<InvalidOperationException>(() => new AppConfig { Server = "http://a.example.org", Mirrors = [new("B", "http://b.example.org", "https://c.example.org")] }.Endpoints());
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Load reads appsettings.local.json from the folder and refuses a server that carries user
        // info.
        File.WriteAllText(Path.Combine(dir, "appsettings.local.json"), """{"server":"http://user:pw@a.example.org"}""");
        Assert.Throws<InvalidOperationException>(() => AppConfig.Load(dir));
    }

    [Fact]
    public void TypedServerIsNormalized()
    {
        string Normalized(string input) => AppConfig.TryNormalizeServer(input, out var server) ? server : "refused";
        // A bare host gets http, and player_api.php, get.php and queries are cut off while the sub
        // path stays.
        Assert.Equal("http://tv.example.org:8080", Normalized(" tv.example.org:8080/player_api.php "));
        Assert.Equal("https://tv.example.org/sub", Normalized("https://tv.example.org/sub/get.php?username=a"));
        // User info, spaces and schemes other than http or https are refused.
        Assert.Equal("refused", Normalized("http://user:pw@tv.example.org"));
        Assert.Equal("refused", Normalized("tv example.org"));
        Assert.Equal("refused", Normalized("ftp://tv.example.org"));
    }
}
