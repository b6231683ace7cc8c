namespace BriroRa.Core;

/// <summary>A configured provider endpoint: an Id/Name/Server connection record.
/// Name is the human-facing title used by provider selection.</summary>
/// <param name="Id">Provider id, e.g. example01.com</param>
/// <param name="Name">Human-facing provider name shown in provider selection</param>
/// <param name="Server">Base URL, e.g. http://example01.com:8080</param>
/// <param name="SecureServer">Preferred HTTPS endpoint URL, if known</param>
public sealed record ProviderEndpoint(string Id, string Name, string Server, string? SecureServer) {
    /// <summary>
    /// IdnHost gives the punycode form of an internationalized host; the Uri constructor throws
    /// when Server is not an absolute URI.
    /// </summary>
    public string Host => new Uri(Server).IdnHost;
    /// <summary>The try-order: secure endpoint first, then the plain server.</summary>
    public IEnumerable<string> Addresses => SecureServer is null
        ? new[] { Server }
        : new[] { SecureServer, Server };
}
