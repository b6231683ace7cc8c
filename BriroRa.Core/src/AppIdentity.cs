using System.Net.Http.Headers;

namespace BriroRa.Core;

/// <summary>
/// Identifies the app in outgoing requests through a User-Agent product token.
/// The version defaults to "0.0.0" until it is set.
/// </summary>
public static class AppIdentity {
    public const string Product = "RALDEZA-Windows";

    /// <summary>
    /// Read on every call, so setting it later changes the token that Identify applies.
    /// </summary>
    public static string Version { get; set; } = "0.0.0";

    public static string UserAgent => Product + "/" + Version;

    /// <summary>
    /// Sets the library-wide request identity on a client. Idempotent: a client that
    /// already carries exactly this product token is left as is; any other
    /// User-Agent is replaced.
    /// </summary>
    public static HttpClient Identify(HttpClient http) {
        var agents = http.DefaultRequestHeaders.UserAgent;
        // Anything but exactly one token with this product name and current version is cleared, so
        // a stale version or an extra token never survives.
        if (agents.Count != 1
            || agents.First().Product is not { } product
            || (product.Name, product.Version) != (Product, Version))
            http.DefaultRequestHeaders.UserAgent.Clear();
        // Adds only after a clear or on an empty collection, so repeated calls never stack tokens.
        if (http.DefaultRequestHeaders.UserAgent.Count == 0)
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(Product, Version));
        return http;
    }
}
