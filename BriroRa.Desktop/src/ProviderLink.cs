/*
 * Turns a pasted provider address into a host, an HTTPS flag and a username and password, or null
 * when any of these cannot be found. Credentials come from `username` and `password` query
 * parameters when a username is given there. Otherwise they come from the first two path segments,
 * after an optional `live`, `movie`, `series` or `timeshift` segment. The host keeps the authority
 * and, for query-style links, the folder part of the path.
 */
using System;
using System.Linq;

namespace BriroRa.Desktop;

internal sealed record ProviderLink(string Host, bool UseHttps, string Username, string Password)
{
    public static ProviderLink? Parse(string? text)
    {
        string raw = text?.Trim() ?? "";
        if (raw.Length == 0)
        {
            return null;
        }

        if (!raw.Contains("://", StringComparison.Ordinal))
        {
            raw = "http://" + raw;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
        {
            return null;
        }

        string username = "";
        string password = "";
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = pair.Split('=', 2);
            string name = Uri.UnescapeDataString(kv[0]);
            // `+` becomes a space before unescaping, as in form encoding, and a repeated key
            // overwrites the earlier value.
            string value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            if (name.Equals("username", StringComparison.OrdinalIgnoreCase))
            {
                username = value;
            }
            else if (name.Equals("password", StringComparison.OrdinalIgnoreCase))
            {
                password = value;
            }
        }

        string[] parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        string basePath = "";
        if (username.Length == 0)
        {
            // For `/live/u/p/1.ts` the index is 1, so the username is `u` and the password is `p`;
            // a path like `/get.php` is rejected by the dot check.
            int index = parts.Length > 0 && parts[0] is "live" or "movie" or "series" or "timeshift" ? 1 : 0;
            if (parts.Length - index < 2 || parts[index].Contains('.'))
            {
                return null;
            }
            username = parts[index];
            password = parts[index + 1];
        }
        else
        {
            // For `/api/get.php` the last slash is at 4, so basePath is `/api` and Host becomes
            // `authority/api`; for `/get.php` the slash is at 0 and basePath stays empty.
            string absolute = uri.AbsolutePath;
            int slash = absolute.LastIndexOf('/');
            basePath = slash > 0 ? absolute[..slash].TrimEnd('/') : "";
        }

        // A query with a username but no password, or the reverse, still yields null.
        return username.Length == 0 || password.Length == 0
            ? null
            : new ProviderLink(uri.Authority + basePath, uri.Scheme == Uri.UriSchemeHttps, username, password);
    }
}
