/*
 * Fetches images over HTTP(S) into a disk cache keyed by a SHA-256 of the URL, with at most six
 * downloads and two decodes running at once. It then decodes each image to a bitmap no wider than
 * needed. The control starts a load when it is attached and cancels and frees it when it is
 * detached. Static helpers let other code read the cache, load or prefetch without a control.
 * TrimCache keeps the newest files up to 500,000,000 bytes in total.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using BriroRa.Core;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace BriroRa.Desktop;

/// <summary>
/// Loads a remote image on a background thread, cancels when it leaves the
/// screen, and keeps memory bounded by decoding to a target width. This is
/// what keeps virtualized posters cheap to scroll.
/// </summary>
public sealed class RemoteImage : Image
{
        /// <summary>
        /// One client with a 15-second timeout is shared by every instance and every static helper.
        /// </summary>
        private static readonly HttpClient Http = AppIdentity.Identify(
            new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
        /// <summary>
        /// Bounds concurrent network fetches; a cache hit never takes a slot.
        /// </summary>
        private static readonly SemaphoreSlim Downloads = new(6);
        /// <summary>
        /// Bounds concurrent decodes, which are CPU- and memory-heavy.
        /// </summary>
        private static readonly SemaphoreSlim Decoders = new(2);
        private static readonly string Cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RALDEZA PLAY", "images-v1");
    private readonly string _url;
    private readonly int _decodeWidth;
    /// <summary>
    /// Identifies the current request by reference; a load whose source no longer matches it drops
    /// its result.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Avalonia.Media.Imaging.Bitmap? _bitmap;

    public RemoteImage(string url, int decodeWidth = 500)
    {
        _url = url;
        _decodeWidth = decodeWidth;
        Stretch = Avalonia.Media.Stretch.UniformToFill;

        AttachedToVisualTree += async (_, _) =>
        {
            CancellationTokenSource requestCts = new();
            _cts = requestCts;
            try
            {
                // Task.Run keeps the cache-file read and the network work off the UI thread.
                byte[]? imageBytes = await Task.Run(() => BytesAsync(_url, requestCts.Token), requestCts.Token);
                if (imageBytes == null || requestCts.IsCancellationRequested)
                    return;
                var bitmap = await DecodeAsync(imageBytes, _decodeWidth, requestCts.Token);
                // Detach sets `_cts` to null and re-attach sets a new source, so in either case
                // this bitmap is stale and is disposed here rather than shown.
                if (requestCts.IsCancellationRequested || !ReferenceEquals(_cts, requestCts))
                {
                    bitmap?.Dispose();
                    return;
                }
                // The previous bitmap is freed before it is replaced, so only one decoded bitmap
                // is held per control.
                _bitmap?.Dispose();
                _bitmap = bitmap;
                Source = bitmap;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            finally
            {
                // Clears `_cts` only if it is still this request, so a newer request is not
                // forgotten.
                if (ReferenceEquals(_cts, requestCts))
                    _cts = null;
                requestCts.Dispose();
            }
        };

        // Clears Source before disposing the bitmap, so the control never holds a disposed image.
        DetachedFromVisualTree += (_, _) =>
        {
            _cts?.Cancel();
            _cts = null;
            Source = null;
            _bitmap?.Dispose();
            _bitmap = null;
        };
    }

    internal static async Task<Avalonia.Media.Imaging.Bitmap?> DecodeAsync(byte[] bytes, int width, CancellationToken ct)
    {
        // If cancelled while waiting, the exception is thrown before the try block, so no slot is
        // released that was not taken.
        await Decoders.WaitAsync(ct);
        try
        {
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var data = SKData.CreateCopy(bytes);
                    using var codec = SKCodec.Create(data);
                    // The codec reads only the header, which rejects empty or
                    // over-40-million-pixel images before the full decode allocates.
                    if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0 || (long)codec.Info.Width * codec.Info.Height > 40_000_000)
                        return null;
                    using var memory = new MemoryStream(bytes);
                    // The requested width is clamped to 32..1920 and never exceeds the source
                    // width; for example, 500 requested for a 300-pixel image gives 300, and 4000
                    // requested for a 2500-pixel image gives 1920.
                    return Avalonia.Media.Imaging.Bitmap.DecodeToWidth(
                        memory, Math.Min(codec.Info.Width, Math.Clamp(width, 32, 1920)),
                        Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                {
                    // Undecodable bytes give null; cancellation and out-of-memory still propagate.
                    return null;
                }
            }, ct);
        }
        finally
        {
            Decoders.Release();
        }
    }

    /// <summary>
    /// The name is the uppercase hex SHA-256 of the UTF-8 URL plus `.img`, the same formula
    /// BytesAsync uses inline.
    /// </summary>
    private static string CacheFile(string url) =>
        Path.Combine(Cache, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url))) + ".img");

    internal static bool IsCached(string url) => File.Exists(CacheFile(url));

    /// <summary>
    /// Reads only from disk and returns null on a cache miss or a file error, never touching the
    /// network.
    /// </summary>
    internal static async Task<Avalonia.Media.Imaging.Bitmap?> CachedBitmapAsync(string url, int width, CancellationToken ct)
    {
        string file = CacheFile(url);
        if (!File.Exists(file))
            return null;
        try
        {
            return await DecodeAsync(await File.ReadAllBytesAsync(file, ct), width, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Network and file errors give null, while cancellation propagates to the caller.
    /// </summary>
    internal static async Task<Avalonia.Media.Imaging.Bitmap?> LoadBitmapAsync(string url, int width, CancellationToken ct)
    {
        try
        {
            byte[]? imageBytes = await BytesAsync(url, ct);
            return imageBytes == null
                ? null
                : await DecodeAsync(imageBytes, width, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only fills the cache; the bytes are discarded and every failure except out-of-memory is
    /// ignored.
    /// </summary>
    internal static async Task PrefetchAsync(string url, CancellationToken ct)
    {
        try
        {
            await BytesAsync(url, ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private static async Task<byte[]?> BytesAsync(string url, CancellationToken ct)
    {
        // Non-absolute and non-HTTP(S) URLs give null without touching disk or network.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("https" or "http"))
            return null;
        string file = Path.Combine(Cache, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url))) + ".img");
        if (File.Exists(file))
            return await File.ReadAllBytesAsync(file, ct);
        await Downloads.WaitAsync(ct);
        try
        {
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            // A declared length over 12,000,000 bytes is rejected at once; when no length is sent
            // the comparison is false, and the limit is enforced while reading instead.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 12_000_000)
                return null;
            await using Stream input = await response.Content.ReadAsStreamAsync(ct);
            using MemoryStream buffer = new();
            byte[] chunk = new byte[16_384];
            int read;
            while ((read = await input.ReadAsync(chunk, ct)) > 0)
            {
                if (buffer.Length + read > 12_000_000) return null;
                buffer.Write(chunk, 0, read);
            }
            byte[] bytes = buffer.ToArray();
            Directory.CreateDirectory(Cache);
            // Writes to a unique temp file and then moves it over the target, so a reader never
            // sees a half-written image; the finally block removes the temp file if the move did
            // not happen.
            string temp = file + "." + Guid.NewGuid().ToString("N");
            try { await File.WriteAllBytesAsync(temp, bytes, ct); File.Move(temp, file, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return bytes;
        }
        finally { Downloads.Release(); }
    }

    /// <summary>
    /// Walks files newest first while adding up sizes; once the running total passes 500,000,000
    /// bytes, each later file is deleted, and its size still counts toward the total.
    /// </summary>
    public static void TrimCache()
    {
        try
        {
            if (!Directory.Exists(Cache)) return;
            var files = new DirectoryInfo(Cache).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            long used = 0;
            foreach (var file in files)
            {
                used += file.Length;
                if (used > 500_000_000) file.Delete();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
