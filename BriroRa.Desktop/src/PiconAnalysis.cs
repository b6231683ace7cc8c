using Avalonia;
using Avalonia.Media;
using BriroRa.Core;

namespace BriroRa.Desktop;

// What is visible in a picon, without handling it as an image. Pure over its pixels: no controls, no I/O.
static class PiconAnalysis
{
    // A pixel counts as logo above this alpha — the scaled edges of a cut-out blot fade well below it.
    internal const byte AlphaThreshold = 40;

    // How far a pixel may stray from the sampled edge colour and still count as that colour.
    internal const int ColorTolerance = 40;

    // Where logo pixels are read as dark.
    internal const double DimBelow = 0.105;

    // How far round a dim logo pixel a light surround is sought. Relative to the longer side, floor two pixels.
    internal const double OutlineReach = 0.03;

    // The share of the logo that may be dim with no light surround before it gets the light plate.
    internal const double LostShare = 0.3;

    // Past this share of dim pixels the logo gets the light plate outright.
    internal const double MostlyDim = 0.85;

    /// <summary>
    /// sRGB byte to linear light per channel, precomputed for all 256 values; 255 maps to 1.0 and 0
    /// to 0.
    /// </summary>
    static readonly double[] Linear = Enumerable.Range(0, 256).Select(v => v / 255.0).Select(v => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4)).ToArray();

    // The tags a channel's name drops before its short name is taken: quality and resolution markers.
    static readonly HashSet<string> QualityTags = new(StringComparer.OrdinalIgnoreCase) { "HD", "FHD", "UHD", "SD", "4K", "HEVC", "H265", "RAW", "+1", "HDR" };

    // How bright a logo pixel is, on the eye's scale — what separates the light channel's logo from its dark one without reading any colour.
    internal static double Luminance(byte r, byte g, byte b) => 0.2126 * Linear[r] + 0.7152 * Linear[g] + 0.0722 * Linear[b];

    // The picon as its broadcaster means it to sit: the bounds of the logo and the plate colour it was cut out of, or its full-frame fit when it fills the frame by itself.
    internal static PiconLayout? Analyze(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        if (width <= 0 || height <= 0) return null;

        // Sample the outer rows and columns: mostly transparent means a cut-out logo, otherwise their mean is the plate it was drawn on.
        int count = 0, transparent = 0;
        long sr = 0, sg = 0, sb = 0;
        for (int y = 0; y < height; y++)
        {
            // Middle rows sample only the first and last column; with a width of one the step
            // stays one so the loop still advances.
            int step = y == 0 || y == height - 1 ? 1 : Math.Max(1, width - 1);
            for (int x = 0; x < width; x += step)
            {
                int i = y * stride + x * 4;
                count++;
                // Half-transparent edge pixels are counted but kept out of the colour mean.
                if (bgra[i + 3] < 128) { transparent++; continue; }

                sb += bgra[i];
                sg += bgra[i + 1];
                sr += bgra[i + 2];
            }
        }

        // At least half of the sampled border transparent means a cut-out logo.
        bool cutOut = transparent * 2 >= count;
        // Floor of one keeps the mean from dividing by zero when every border pixel is
        // transparent.
        int opaque = Math.Max(1, count - transparent);
        var edge = Color.FromRgb((byte)(sr / opaque), (byte)(sg / opaque), (byte)(sb / opaque));

        int matching = 0;
        if (!cutOut)
        {
            for (int y = 0; y < height; y++)
            {
                int step = y == 0 || y == height - 1 ? 1 : Math.Max(1, width - 1);
                for (int x = 0; x < width; x += step)
                {
                    int i = y * stride + x * 4;
                    if (bgra[i + 3] >= 128 && !Differs(bgra, i, edge)) matching++;
                }
            }
        }

        // An edge that does not keep to one colour belongs to the logo itself: it fills its frame.
        if (!cutOut && matching < opaque * 0.9)
            return new PiconLayout(new Rect(0, 0, 1, 1), PiconPlate.Bleed, edge);

        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int i = y * stride + x * 4;
            byte a = bgra[i + 3];
            bool logo = cutOut ? a > AlphaThreshold
                      : a >= 128 && Differs(bgra, i, edge);
            if (!logo) continue;

            if (x < left) left = x;
            if (x > right) right = x;
            if (y < top) top = y;
            if (y > bottom) bottom = y;
        }

        // No logo pixel found, so there is nothing to crop to.
        if (right < 0) return null;
        // Crop is in fractions of the frame; right and bottom are inclusive, hence the +1. On a
        // 100×50 image with logo columns 10..89, x is 0.1 and width 0.8.
        var crop = new Rect((double)left / width, (double)top / height, (double)(right - left + 1) / width, (double)(bottom - top + 1) / height);

        if (!cutOut) return new PiconLayout(crop, PiconPlate.Own, edge);

        return new PiconLayout(crop, NeedsLightPlate(bgra, width, height, stride) ? PiconPlate.Light : PiconPlate.Dark, Colors.Transparent);
    }

    // A dim logo needs the light plate unless a light surround carries it: mostly dim, or too much dim body with no light pixel within reach.
    static bool NeedsLightPlate(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Running counts of light logo pixels, so any window's count takes four lookups.
        var light = new int[(width + 1) * (height + 1)];
        var dim = new bool[width * height];
        double dimWeight = 0, totalWeight = 0;
        for (int y = 0; y < height; y++)
        {
            int rowLight = 0;
            for (int x = 0; x < width; x++)
            {
                int i = y * stride + x * 4;
                byte a = bgra[i + 3];
                if (a > AlphaThreshold)
                {
                    totalWeight += a;
                    if (Luminance(bgra[i + 2], bgra[i + 1], bgra[i]) < DimBelow)
                    {
                        dimWeight += a;
                        dim[y * width + x] = true;
                    }
                    else rowLight++;
                }
                // Row y+1 of the table is the row above plus this row's light count so far; row
                // and column zero stay 0.
                light[(y + 1) * (width + 1) + x + 1] = light[y * (width + 1) + x + 1] + rowLight;
            }
        }

        // An image with no logo pixels never gets the light plate; one past MostlyDim always does.
        if (totalWeight == 0 || dimWeight / totalWeight > MostlyDim) return totalWeight > 0;

        // On a 200×100 picon the reach is round(0.03 × 200) = 6 pixels, a 13×13 window.
        int reach = Math.Max(2, (int)Math.Round(OutlineReach * Math.Max(width, height)));
        double lost = 0;
        for (int y = 0; y < height; y++)
        {
            int y0 = Math.Max(0, y - reach);
            int y1 = Math.Min(height, y + reach + 1);
            for (int x = 0; x < width; x++)
            {
                if (!dim[y * width + x]) continue;
                int x0 = Math.Max(0, x - reach);
                int x1 = Math.Min(width, x + reach + 1);
                // Inclusion–exclusion over the summed table gives the light count in the window
                // clamped to the image.
                if (light[y1 * (width + 1) + x1] - light[y0 * (width + 1) + x1] - light[y1 * (width + 1) + x0] + light[y0 * (width + 1) + x0] == 0)
                    lost += bgra[y * stride + x * 4 + 3];
            }
        }
        return lost / totalWeight > LostShare;
    }

    static bool Differs(ReadOnlySpan<byte> bgra, int i, Color edge) =>
        Math.Max(Math.Abs(bgra[i + 2] - edge.R), Math.Max(Math.Abs(bgra[i + 1] - edge.G), Math.Abs(bgra[i] - edge.B))) > ColorTolerance;

    // A name that fits the row's square: a short first word kept whole, a single long word cut to three letters, else the initials of the first three words; "TV" for a name carrying nothing but markers.
    internal static string ShortName(string name)
    {
        var words = TextTools.CleanTitle(name).Split([' ', '-', '|', '_', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !QualityTags.Contains(w)).ToArray();
        if (words.Length == 0) return "TV";

        var first = words[0];
        // A first word of up to five characters is kept whole when it stands alone, carries a
        // digit, or has no lowercase letter.
        if (first.Length <= 5 && (words.Length == 1 || first.Any(char.IsDigit) || first.All(c => !char.IsLetter(c) || char.IsUpper(c))))
            return first.ToUpperInvariant();
        if (words.Length == 1) return first[..Math.Min(3, first.Length)].ToUpperInvariant();
        return string.Concat(words.Take(3).Select(w => char.ToUpperInvariant(w[0])));
    }
}
