/*
 * Masks secrets in text before it is shown or logged. It hides registered secrets and their
 * URL-escaped forms, and strips URLs down to scheme and authority without credentials. It also
 * hides credential-like query values and the two path segments after live, movie, series or
 * timeshift, and shortens user profile paths. Register updates shared arrays under a lock, while
 * Mask reads a snapshot without locking and applies the replacements in a fixed order.
 */
using System.Text.RegularExpressions;

namespace BriroRa.Core;

/// <summary>
/// Hides registered secrets, credentials in URLs and user profile paths in text.
/// </summary>
public static partial class Redaction
{
    private const string Hidden = "***";
    private const int MaxSecrets = 32;
    private static readonly object Gate = new();
    /// <summary>
    /// Holds the same entries as _newest, sorted longest first, so a longer secret is hidden before
    /// a shorter one inside it can split it; the arrays are only ever replaced whole, which lets
    /// Mask read them without the lock.
    /// </summary>
    private static string[] _secrets = [];
    /// <summary>
    /// Newest first and capped at MaxSecrets, so registering a 33rd distinct secret drops the
    /// oldest.
    /// </summary>
    private static string[] _newest = [];
    private static readonly Lazy<string> UserProfile = new(() =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// Remember a password or other value whose exact text must be hidden
    /// wherever it appears, including inside unrelated diagnostic text.
    /// </summary>
    public static void Register(string secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return;
        }

        lock (Gate)
        {
            // A repeated secret returns early and keeps its old position, so it is not moved back
            // to the front.
            if (_secrets.Contains(secret, StringComparer.Ordinal))
            {
                return;
            }

            _newest = _newest
                .Prepend(secret)
                .Take(MaxSecrets)
                .ToArray();
            _secrets = _newest
                .OrderByDescending(s => s.Length)
                .ToArray();
        }
    }

    /// <summary>
    /// Return a copy of the text with registered secrets, URL credentials
    /// and user profile paths hidden.
    /// </summary>
    public static string Mask(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        foreach (var secret in Volatile.Read(ref _secrets))
        {
            text = Hide(text, secret);
            // For example, "p@ss word" becomes "p%40ss%20word", the form it takes inside a URL.
            var encoded = Uri.EscapeDataString(secret);
            if (!string.Equals(encoded, secret, StringComparison.Ordinal))
            {
                text = Hide(text, encoded);
            }
        }

        text = Url().Replace(text, m => Origin(m.Value));
        text = QuerySecret().Replace(text, "$1=***");
        text = StreamCredentials().Replace(text, "$1/***/***");
        // Skips an empty profile path, or one as short as a drive root, which would match too much
        // text.
        if (UserProfile.Value.Length > 3)
        {
            text = text.Replace(UserProfile.Value, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        text = WindowsProfile().Replace(text, "%USERPROFILE%");
        return UnixHome().Replace(text, "~");
    }

    private static string Hide(string text, string secret)
    {
        // Short secrets are hidden only when no letter or digit touches them, so "ab" is not
        // masked inside "cabin".
        if (secret.Length < 3)
        {
            return Regex.Replace(
                text,
                @"(?<![\p{L}\p{N}])" + Regex.Escape(secret) + @"(?![\p{L}\p{N}])",
                Hidden);
        }

        return text.Replace(secret, Hidden, StringComparison.Ordinal);
    }

    private static string Origin(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal) + 3;
        var rest = url[scheme..];
        var authorityEnd = rest.IndexOfAny(['/', '?', '#']);
        var authority = authorityEnd < 0 ? rest : rest[..authorityEnd];
        // LastIndexOf keeps the host intact when the password itself contains '@'.
        var at = authority.LastIndexOf('@');
        return url[..scheme] + (at < 0 ? authority : authority[(at + 1)..]);
    }

    [GeneratedRegex("\\b[a-zA-Z][a-zA-Z0-9+.\\-]*://[^\\s\"'<>()\\[\\]{}|\\\\^`]+")]
    private static partial Regex Url();
    [GeneratedRegex(@"(?i)\b(username|user|password|passwd|pass|pwd|token|access_token|api_key|apikey|auth|secret|key)=([^&\s""'<>;,]+)")]
    private static partial Regex QuerySecret();
    [GeneratedRegex(@"(?i)(?<=^|[\s""'(=/])(live|movie|series|timeshift)/[^/\s""'<>?#]+/[^/\s""'<>?#]+(?=/)", RegexOptions.Multiline)]
    private static partial Regex StreamCredentials();
    [GeneratedRegex(@"(?i)\b[a-z]:[\\/]+users[\\/]+[^\\/""'<>:|*?\r\n]+")]
    private static partial Regex WindowsProfile();
    [GeneratedRegex(@"(?<![\w.~])/(?:Users|home)/[^/\s""'<>:]+")]
    private static partial Regex UnixHome();
}
