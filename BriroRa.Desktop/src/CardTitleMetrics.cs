using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BriroRa.Desktop;

/// <summary>
/// The height of a title as its <c>TextBlock</c> will lay it out, without building
/// one, so the card can size itself before Measure runs. A greedy walk over the real
/// glyph advances bounds the line count; where that bound is not certain, a wrapped
/// <c>TextLayout</c> at the title width decides.
/// </summary>
internal sealed class CardTitleMetrics
{
    private double _fontSize;
    private double _width;
    private double _reserved;
    // Each title's extra height, measured once.
    private readonly Dictionary<string, double> _extra = new(StringComparer.Ordinal);
    private readonly Dictionary<int, double> _heights = [];
    private readonly Typeface _typeface;
    private IGlyphTypeface? _glyphs;
    private bool _glyphsResolved;
    // Advances of the characters below the table's length, filled as they are first
    // met, so a title's spans recur without further glyph lookups.
    private readonly double[] _advances;
    private const double Margin = 6;
    /// <summary>Builds the model from the block's own font, its width, and the height
    /// already reserved for it.</summary>
    public CardTitleMetrics(FontFamily fontFamily, double fontSize, FontWeight weight,
                            double width, double reserved)
    {
        (_fontSize, _width, _reserved) = (fontSize, width, reserved);
        _typeface = new Typeface(fontFamily, FontStyle.Normal, weight, FontStretch.Normal);
        // Advances for the first 1280 UTF-16 code units are cached; -1 marks a slot not yet
        // measured.
        _advances = Enumerable.Repeat(-1d, 1280).ToArray();
    }

    /// <summary>The height the title needs beyond the reserved one.</summary>
    internal double Extra(string text)
    {
        // Results are keyed by the exact text with ordinal comparison, so each distinct title is
        // measured once per instance.
        if (_extra.TryGetValue(text, out var cached)) return cached;
        double height;
        // A line count the greedy walk is sure of — at most two lines, or both walks
        // agreeing — takes the height of that many lines; anything else is measured.
        var bounds = LineBounds(text);
        // With a sure count of one or two lines, or both walks agreeing, the cached per-line-count
        // height is used; otherwise a full wrapped layout decides.
        height = bounds is (var min, var need) && (need <= 2 || min == need)
            ? Height(need)
            : Exact(text);
        // Never negative: a title shorter than the reserved height needs nothing extra.
        return _extra[text] = Math.Max(0, height - _reserved);
    }

    /// <summary>The block's exact height, from a wrapped layout at the title width.</summary>
    internal double Exact(string text) => Measure(text, TextWrapping.Wrap);

    private double Measure(string text, TextWrapping wrapping)
    {
        using var layout = new TextLayout(text, _typeface, _fontSize, null,
            TextAlignment.Start, wrapping, null, null, FlowDirection.LeftToRight,
            _width, double.PositiveInfinity, double.NaN, 0, 0, null);
        return Math.Ceiling(layout.Height);
    }
    /// <summary>The height of a block of exactly that many lines, cached per line
    /// count.</summary>
    private double Height(int lines)
    {
        if (!_heights.TryGetValue(lines, out var height))
            _heights[lines] = height = Measure(string.Join('\n', Enumerable.Repeat("X", lines)),
                TextWrapping.NoWrap);
        return height;
    }

    // A greedy laying of a title's words to find how many lines it takes. The first
    // walk breaks between words at the width less the margin, holding words together
    // where no break is allowed; the second also breaks after hyphens and slashes, at
    // the width plus the margin. Returns the smaller count and the first walk's count,
    // or nothing when only an exact measure can tell.
    internal (int Min, int Need)? LineBounds(string text)
    {
        // The glyph face is looked up once; a failed lookup stays null and every later call falls
        // back to the exact measure.
        if (!_glyphsResolved)
        {
            _glyphsResolved = true;
            FontManager.Current.TryGetGlyphTypeface(_typeface, out _glyphs);
        }
        var glyphs = _glyphs;
        if (glyphs is null || glyphs.Metrics.DesignEmHeight <= 0) return null;
        // Design units to pixels: at 14 pt with a 2048-unit em, an advance of 1024 is 7 pixels.
        var scale = _fontSize / glyphs.Metrics.DesignEmHeight;
        double Advance(ReadOnlySpan<char> part)
        {
            double advance = 0;
            for (var i = 0; i < part.Length; i++)
            {
                var c = part[i];
                // Characters inside the table read their cached advance.
                if (c < _advances.Length && _advances[c] is >= 0 and var cached)
                {
                    advance += cached;
                    continue;
                }
                // A surrogate pair is read as one code point and its low half skipped; only code
                // points below the table length are cached.
                var ch = char.IsHighSurrogate(c) && i + 1 < part.Length
                    ? char.ConvertToUtf32(c, part[++i]) : c;
                var glyph = glyphs.GetGlyph((uint)ch);
                // A character the face does not cover cannot be estimated.
                if (glyph == 0) return double.PositiveInfinity;
                var width = glyphs.GetGlyphAdvance(glyph) * scale;
                if (ch < _advances.Length) _advances[ch] = width;
                advance += width;
            }
            return advance;
        }
        var spaceWidth = Advance(" ");
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank or whitespace-only text counts as one line.
        if (parts.Length == 0) return (1, 1);

        // The first walk is conservative, at 6 pixels under the width, so its count is never below
        // the real one.
        var width0 = _width - Margin;
        var count1 = 1;
        double x = 0;
        var previous = "";
        foreach (var part in parts)
        {
            var advance = Advance(part);
            if (advance > width0) return null; // never lays as one line: exact measure
            if (x == 0) x = advance;           // word fills its empty span in full
            else if (x + spaceWidth + advance <= width0) x += spaceWidth + advance;
            else if (!CanBreakBetween(previous, part)) { x += spaceWidth + advance; if (x > width0) return null; } // no break opportunity here
            else { count1++; x = advance; }
            previous = part;
        }
        // The second walk is generous, at 6 pixels over the width with more break points, giving a
        // lower bound.
        var width1 = _width + Margin;
        var count2 = 1;
        x = 0;
        foreach (var part in parts)
        {
            // Each word is cut after every hyphen or slash; only the segment that
            // starts the word carries the space before it.
            var start = 0;
            for (var j = 0; j < part.Length; j++)
            {
                // The last character always closes a segment, so a word without hyphens or slashes
                // is one segment.
                if (part[j] != '-' && part[j] != '/' && j < part.Length - 1) continue;
                var advance = Advance(part.AsSpan(start, j + 1 - start));
                var space = start == 0 ? spaceWidth : 0;
                if (x == 0) x = advance;
                else if (x + space + advance <= width1) x += space + advance;
                else { count2++; x = advance; }
                start = j + 1;
            }
        }
        // Min is the smaller of the two counts; Need is the conservative first count.
        return (Math.Min(count2, count1), count1);
    }

    /// <summary>No break after an opening bracket or quote, nor before closing
    /// punctuation, a quote, or a mark that belongs to the word before it.</summary>
    private static bool CanBreakBetween(string before, string after)
    {
        // Both words are non-empty, since empty entries are removed by the split.
        var last = before[^1];
        if (last is '"' or '\'' or '(' or '[' or '{' or '«' or '»' or '‚' or '“' or '„') return false;
        var first = after[0];
        return !(CharUnicodeInfo.GetUnicodeCategory(first) is
            UnicodeCategory.ClosePunctuation or UnicodeCategory.InitialQuotePunctuation
                or UnicodeCategory.FinalQuotePunctuation
            || first is '!' or '"' or '%' or '\'' or ',' or '-' or '.' or '/' or ':' or ';' or '?'
                or '·' or '–' or '—' or '…' or '‰');
    }
}
