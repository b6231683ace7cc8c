/*
 * Downloads a release installer into a directory and clears old downloads from it. DownloadAsync
 * validates the release, follows redirects itself so that every hop must stay on HTTPS, and
 * streams into a .part file while hashing and counting bytes. It renames that file to its final
 * name only when both the size and the SHA-256 match. RemoveStaleInstallers recognizes files by
 * the naming scheme DownloadAsync uses, limited to .exe or .dmg, and deletes outdated or abandoned
 * ones.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BriroRa.Core;

public static partial class UpdateDownload
{
    /// <summary>
    /// Matches the prefix, a three-part version, 32 lowercase hex digits from a Guid in N format,
    /// .exe or .dmg, and an optional .part suffix.
    /// </summary>
    [GeneratedRegex("^RALDEZA-PLAY-Setup-(?<version>(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4}))-[0-9a-f]{32}\\.(exe|dmg)(?<part>\\.part)?$")]
    private static partial Regex InstallerName();

    /// <summary>
    /// Returns 0 and touches nothing when the directory is missing or currentVersion does not
    /// parse. Files that cannot be deleted are skipped and not counted.
    /// </summary>
    public static int RemoveStaleInstallers(string directory, string currentVersion, DateTimeOffset? now = null)
    {
        if (!Directory.Exists(directory) || !Version.TryParse(currentVersion, out Version? current)) return 0;
        DateTimeOffset instant = now ?? DateTimeOffset.UtcNow;
        int removed = 0;
        foreach (FileInfo file in new DirectoryInfo(directory).EnumerateFiles())
        {
            Match match = InstallerName().Match(file.Name);
            if (!match.Success) continue;
            TimeSpan age = instant - new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
            bool partial = match.Groups["part"].Success;
            // Unfinished .part files go after one day. Finished installers go when they are not
            // newer than the running version or are older than seven days. With current 1.4.0, a
            // 1.3.9 or 1.4.0 installer goes at any age, while a 1.5.0 one is kept for a week.
            bool obsolete = partial ? age > TimeSpan.FromDays(1) : Version.Parse(match.Groups["version"].Value) <= current || age > TimeSpan.FromDays(7);
            if (!obsolete) continue;
            try { file.Delete(); removed++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    public static async Task<string> DownloadAsync(AppRelease release, string directory, IProgress<double>? progress = null, CancellationToken ct = default, HttpClient? client = null, string extension = ".exe")
    {
        _ = ReleaseVersions.Parse(release.Version);
        // Applies the same URL, hash and size rules as SignedUpdateService.Verify before any
        // request is made.
        if (!ReleaseVersions.IsHttps(release.DownloadUrl) || !Regex.IsMatch(release.Sha256, "^[a-fA-F0-9]{64}$") || release.Size <= 0 || release.Size > 2_147_483_648L) throw new InvalidDataException("Invalid download.");
        using HttpClient owned = client is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) } : null!;
        client = AppIdentity.Identify(client ?? owned);
        Directory.CreateDirectory(directory);
        // A fresh Guid keeps downloads of the same version apart, and FileMode.CreateNew refuses
        // to overwrite an existing .part file.
        string file = Path.Combine(directory, "RALDEZA-PLAY-Setup-" + release.Version + "-" + Guid.NewGuid().ToString("N") + extension);
        // On any failure, cancellation included, the .part file is deleted and the exception is
        // rethrown.
        try
        {
            string url = release.DownloadUrl;
            HttpResponseMessage? response = null;
            try
            {
                // At most six requests are made. A redirect on the last one leaves response null,
                // which the check below rejects, so at most five redirects are followed. Each
                // Location is resolved against the current URL and must be HTTPS.
                for (int hop = 0; hop <= 5; hop++)
                {
                    response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                    if ((int)response.StatusCode is >= 301 and <= 303 or 307 or 308)
                    {
                        Uri? next = response.Headers.Location; response.Dispose(); response = null;
                        if (next is null) throw new InvalidDataException("Missing redirect.");
                        url = new Uri(new Uri(url), next).AbsoluteUri;
                        if (!ReleaseVersions.IsHttps(url)) throw new InvalidDataException("Unsafe redirect.");
                        continue;
                    }
                    break;
                }
                if (response is null || !response.IsSuccessStatusCode || response.RequestMessage?.RequestUri is { } requested && requested.Scheme != Uri.UriSchemeHttps) throw new IOException("Download failed.");
                // A declared length must match exactly; when it is missing, the byte count during
                // streaming catches a wrong size.
                if (response.Content.Headers.ContentLength is { } length && length != release.Size) throw new InvalidDataException("Unexpected download size.");
                await using Stream input = await response.Content.ReadAsStreamAsync(ct);
                await using (FileStream output = new(file + ".part", FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    byte[] buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        total += read;
                        if (total > release.Size) throw new InvalidDataException("Download too large.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        // Progress is reported as a fraction from 0 to 1 of the expected size.
                        progress?.Report((double)total / release.Size);
                    }
                    // The 64 hex digits decode to 32 bytes and are compared with the digest in
                    // fixed time, after the byte count is checked.
                    if (total != release.Size || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(release.Sha256))) throw new CryptographicException("Installer checksum mismatch.");
                }
                // The rename runs after the output stream is closed, so the final name only ever
                // appears for a complete, verified file.
                File.Move(file + ".part", file);
                return file;
            }
            finally { response?.Dispose(); }
        }
        catch { if (File.Exists(file + ".part")) File.Delete(file + ".part"); throw; }
    }
}
