using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BriroRa.Desktop;

/// <summary>
/// The colour a picture casts on the room around it: the mean of its opaque pixels, weighted
/// towards the vivid ones and kept dark enough for white text. Grey pictures cast none.
/// </summary>
internal static class AmbientColor
{
    /// <summary>No colour: the canvas itself. Callers draw nothing for it.</summary>
    public static readonly Color Canvas = ((ISolidColorBrush)Ui.Canvas).Color;

    // Keyed by picture url; cleared when it grows past this many, which only a long session reaches.
    const int CacheLimit = 256;
    static readonly ConcurrentDictionary<string, Color> Known = new();

    /// <summary>The colour of a picture, read off the UI thread and kept by url.</summary>
    public static async Task<Color> ForAsync(string url, Bitmap bitmap)
    {
        if (Known.TryGetValue(url, out var known)) return known;
        var color = await Task.Run(() =>
        {
            try
            {
                // FromPixels samples the copy on a coarse grid.
                var (pixels, stride) = Unpremultiplied(bitmap);
                return FromPixels(pixels, bitmap.PixelSize.Width, bitmap.PixelSize.Height, stride);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return Canvas; }
        });
        if (Known.Count >= CacheLimit) Known.Clear();
        Known[url] = color;
        return color;
    }

    /// <summary>The bitmap's BGRA pixels, copied unpremultiplied so colour values are not darkened by
    /// their alpha, and the bytes between two rows.</summary>
    public static (byte[] Pixels, int Stride) Unpremultiplied(Bitmap bitmap)
    {
        using var writable = new WriteableBitmap(bitmap.PixelSize, new Vector(96, 96), PixelFormats.Bgra8888, AlphaFormat.Unpremul);
        using var dest = writable.Lock();
        bitmap.CopyPixels(dest, AlphaFormat.Unpremul);
        var pixels = new byte[dest.RowBytes * bitmap.PixelSize.Height];
        System.Runtime.InteropServices.Marshal.Copy(dest.Address, pixels, 0, pixels.Length);
        return (pixels, dest.RowBytes);
    }

    /// <summary>The colour of unpremultiplied BGRA pixels, rows <paramref name="stride"/> bytes apart.</summary>
    public static Color FromPixels(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Large pictures are sampled on a grid of about 64 by 64 points.
        var step = Math.Max(1, Math.Max(width, height) / 64);
        double r = 0, g = 0, b = 0, total = 0;
        for (var y = 0; y < height; y += step)
            for (var x = 0; x < width; x += step)
            {
                var i = y * stride + x * 4;
                if (bgra[i + 3] < 128) continue;
                byte pb = bgra[i], pg = bgra[i + 1], pr = bgra[i + 2];
                // A vivid pixel counts up to four times as much as a grey one.
                var weight = 1 + 3 * (Math.Max(pr, Math.Max(pg, pb)) - Math.Min(pr, Math.Min(pg, pb))) / 255.0;
                r += pr * weight; g += pg * weight; b += pb * weight; total += weight;
            }
        if (total == 0) return Canvas;
        var hsv = Color.FromRgb((byte)(r / total), (byte)(g / total), (byte)(b / total)).ToHsv();
        // A near-grey mean has no colour worth casting.
        if (hsv.S < 0.12) return Canvas;
        return HsvColor.ToRgb(hsv.H, Math.Min(hsv.S, 0.85), Math.Min(hsv.V, 0.42));
    }
}
