using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace BriroRa.Core;

/// <summary>
/// Reads a catalog response without building a <c>JsonDocument</c>. The reader walks the body once,
/// reads the wanted strings straight out of the buffer and takes numbers as the characters they are
/// written as. A field outside the wanted set is skipped.
/// </summary>
public static class CatalogJson
{
    // The longest value read through a stack buffer and shared through the pool.
    private const int MaxPooledLength = 64;

    // The fields the catalog reads; None is any other name.
    private enum Field
    {
        None,
        Id, Name, Category, Poster, Extension,
        Tmdb, TmdbId, Plot, Backdrop,
        Rating, Rating5,
        Year, ReleaseDate, Release_Date, Releasedate,
        Archive, ArchiveDuration, Added, Epg, Adult,
        Resolution, Quality, StreamQuality,
    }

    /// <summary>
    /// This must equal the number of Field members, None included (1 + 23 = 24), because the
    /// per-entry arrays are indexed by the enum value.
    /// </summary>
    private const int FieldCount = 24;

    /// <summary>Parses a catalog array into items; any other top-level value gives an empty catalog.</summary>
    public static CatalogItem[] Parse(ReadOnlySpan<byte> json, MediaKind kind)
    {
        // Skip a UTF-8 byte order mark.
        if (json.StartsWith("\uFEFF"u8)) json = json[3..];
        // Nesting deeper than 64 levels makes the reader throw.
        var reader = new Utf8JsonReader(json, new JsonReaderOptions { MaxDepth = 64 });
        // An empty or whitespace-only body is an error, not an empty catalog.
        if (!reader.Read()) throw new JsonException("The catalog is empty.");
        var items = new List<CatalogItem>();
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // The ids already taken and the strings already seen. Repeated short strings are handed
            // back as the one instance already made instead of a new copy per entry.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The pool is shared across all entries of one response, so each distinct short
            // category, extension or quality string is made once per parse.
            var pool = new Dictionary<string, string>(StringComparer.Ordinal);
            var texts = new string[FieldCount];
            var numbers = new long[FieldCount];
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                // A non-object element of the array, such as a number or a nested array, is
                // skipped whole rather than read as an entry.
                if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); continue; }
                // Both arrays are reused for every entry, so they are reset first. Otherwise a
                // field missing from this entry would keep the previous entry's value.
                Array.Fill(texts, ""); Array.Clear(numbers);
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    // The name is matched before the reader moves on, because after the next Read
                    // the reader no longer points at the property name.
                    var field = FieldOf(ref reader, kind);
                    // This moves onto the value, which every branch below expects to be the
                    // current token.
                    reader.Read();
                    switch (field)
                    {
                        // Skip covers nested values; for a scalar it leaves the reader where it
                        // is, and the next Read moves past it.
                        case Field.None: reader.Skip(); break;
                        case Field.Archive or Field.ArchiveDuration or Field.Added or Field.Adult:
                            numbers[(int)field] = Number(ref reader); break;
                        case Field.Backdrop:
                            texts[(int)field] = FirstImage(ref reader);
                            break;
                        case Field.Category or Field.Extension or Field.Resolution or Field.Quality or Field.StreamQuality:
                            texts[(int)field] = Text(ref reader, pool);
                            break;
                        default: texts[(int)field] = Text(ref reader, null); break;
                    }
                }
                var id = texts[(int)Field.Id];
                var categoryId = texts[(int)Field.Category];
                // The checks short-circuit, so an entry without an id, or with a separator
                // category, never takes an id in the seen set. For a duplicate id, the first entry
                // wins.
                if (id.Length == 0 || TextTools.IsSeparator(categoryId) || !seen.Add(id)) continue;
                var ext = texts[(int)Field.Extension];
                items.Add(new CatalogItem(id, kind, texts[(int)Field.Name], categoryId, texts[(int)Field.Poster],
                    ext is { Length: > 0 } ? ext : "mp4", texts[(int)Field.Tmdb] is { Length: > 0 } tmdb ? tmdb : texts[(int)Field.TmdbId],
                    texts[(int)Field.Plot], texts[(int)Field.Backdrop], Ratings.Normalize(texts[(int)Field.Rating], texts[(int)Field.Rating5]),
                    TextTools.ReleaseYear(texts[(int)Field.Year], texts[(int)Field.ReleaseDate], texts[(int)Field.Release_Date], texts[(int)Field.Releasedate]),
                    numbers[(int)Field.Archive] == 1 ? (int)numbers[(int)Field.ArchiveDuration] : 0, numbers[(int)Field.Added], texts[(int)Field.Epg],
                    numbers[(int)Field.Adult] == 1, "", Resolution(texts[(int)Field.Resolution], texts[(int)Field.Quality], texts[(int)Field.StreamQuality], pool)));
            }
        }
        else reader.Skip();
        // Anything after the top-level value, such as a second array, rejects the whole body.
        if (reader.Read()) throw new JsonException("Unexpected content after the catalog.");
        return [.. items];
    }

    /// <summary>Which field the current property name is, read from its raw bytes unless it was escaped.</summary>
    private static Field FieldOf(ref Utf8JsonReader reader, MediaKind kind)
        => FieldOf(reader.ValueIsEscaped ? Encoding.UTF8.GetBytes(reader.GetString() ?? "") : reader.ValueSpan, kind);

    /// <summary>
    /// Which field a property name is. Exact spellings only: any other name is read and dropped.
    /// </summary>
    private static Field FieldOf(ReadOnlySpan<byte> name, MediaKind kind)
    {
        // The id, poster and added spellings follow the kind; the rest are shared.
        if (name.SequenceEqual(kind == MediaKind.Series ? "series_id"u8 : "stream_id"u8)) return Field.Id;
        if (name.SequenceEqual("name"u8)) return Field.Name;
        if (name.SequenceEqual("category_id"u8)) return Field.Category;
        if (name.SequenceEqual(kind == MediaKind.Series ? "cover"u8 : "stream_icon"u8)) return Field.Poster;
        if (name.SequenceEqual("container_extension"u8)) return Field.Extension;
        if (name.SequenceEqual("tmdb"u8)) return Field.Tmdb;
        if (name.SequenceEqual("tmdb_id"u8)) return Field.TmdbId;
        if (name.SequenceEqual("plot"u8)) return Field.Plot;
        if (name.SequenceEqual("backdrop_path"u8)) return Field.Backdrop;
        if (name.SequenceEqual("rating"u8)) return Field.Rating;
        if (name.SequenceEqual("rating_5based"u8)) return Field.Rating5;
        if (name.SequenceEqual("year"u8)) return Field.Year;
        if (name.SequenceEqual("releaseDate"u8)) return Field.ReleaseDate;
        if (name.SequenceEqual("release_date"u8)) return Field.Release_Date;
        if (name.SequenceEqual("releasedate"u8)) return Field.Releasedate;
        if (name.SequenceEqual("tv_archive"u8)) return Field.Archive;
        if (name.SequenceEqual("tv_archive_duration"u8)) return Field.ArchiveDuration;
        if (name.SequenceEqual(kind == MediaKind.Series ? "last_modified"u8 : "added"u8)) return Field.Added;
        if (name.SequenceEqual("epg_channel_id"u8)) return Field.Epg;
        if (name.SequenceEqual("is_adult"u8)) return Field.Adult;
        if (name.SequenceEqual("resolution"u8)) return Field.Resolution;
        if (name.SequenceEqual("quality"u8)) return Field.Quality;
        if (name.SequenceEqual("stream_quality"u8)) return Field.StreamQuality;
        return Field.None;
    }

    /// <summary>
    /// A string token, a number, or true as text; anything else is the empty string and a nested value
    /// is skipped. Short unescaped values are shared through <paramref name="pool"/> when one is given,
    /// looked up by their characters without first making a string of them.
    /// </summary>
    private static string Text(ref Utf8JsonReader reader, Dictionary<string, string>? pool)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                // Up to 64 UTF-8 bytes decode to at most 64 chars, which is why the length test
                // keeps Pooled's stack buffer from overflowing. Escaped values need GetString to
                // unescape them.
                return pool is not null && !reader.ValueIsEscaped && reader.ValueSpan.Length <= MaxPooledLength
                    ? Pooled(reader.ValueSpan, pool)
                    : reader.GetString() ?? "";
            case JsonTokenType.Number:
                // A number is kept as its written characters, so "007" and "7" stay distinct.
                if (pool is not null && reader.ValueSpan.Length <= MaxPooledLength) return Pooled(reader.ValueSpan, pool);
                return Encoding.UTF8.GetString(reader.ValueSpan);
            // False and null both fall to the default branch and give the empty string.
            case JsonTokenType.True: return "1";
            case JsonTokenType.StartObject or JsonTokenType.StartArray:
                reader.Skip();
                return "";
            default:
                return "";
        }
    }

    private static string Pooled(ReadOnlySpan<byte> utf8, Dictionary<string, string> pool)
    {
        // An empty value returns the empty literal and is never added to the pool.
        if (utf8.Length == 0) return "";
        Span<char> spelling = stackalloc char[MaxPooledLength];
        var length = Encoding.UTF8.GetChars(utf8, spelling);
        var lookup = pool.GetAlternateLookup<ReadOnlySpan<char>>();
        // The alternate lookup finds an existing entry from the span, so a string is allocated
        // only on a miss.
        if (lookup.TryGetValue(spelling[..length], out var shared)) return shared;
        var made = new string(spelling[..length]);
        pool[made] = made;
        return made;
    }

    /// <summary>
    /// A value as a whole number: a number token or a string is parsed from its characters, true is 1,
    /// and anything else or anything unparsable is 0.
    /// </summary>
    private static long Number(ref Utf8JsonReader reader)
    {
        long Parse(ReadOnlySpan<char> text) => long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // The parse must consume the whole token. For 1e3, the parser stops before the e,
                // so the value falls back to the culture-invariant parse of its text.
                if (Utf8Parser.TryParse(reader.ValueSpan, out long n, out var consumed) && consumed == reader.ValueSpan.Length) return n;
                // The printed form when the token is not a plain whole number.
                return Parse(Encoding.UTF8.GetString(reader.ValueSpan));
            case JsonTokenType.String:
                // This matches the 64-char stack buffer below. Longer or escaped strings go
                // through GetString instead.
                if (reader.ValueIsEscaped || reader.ValueSpan.Length > MaxPooledLength) return Parse(reader.GetString() ?? "");
                Span<char> spelling = stackalloc char[MaxPooledLength];
                var length = Encoding.UTF8.GetChars(reader.ValueSpan, spelling);
                return Parse(spelling[..length]);
            case JsonTokenType.True: return 1;
            case JsonTokenType.StartObject or JsonTokenType.StartArray:
                reader.Skip();
                return 0;
            default:
                return 0;
        }
    }

    /// <summary>The first of a list of images, or the value itself when it is not a list.</summary>
    private static string FirstImage(ref Utf8JsonReader reader)
    {
        // A single value is taken as it is, with the same rules as other text.
        if (reader.TokenType != JsonTokenType.StartArray) return Text(ref reader, pool: null);
        var image = "";
        if (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            image = Text(ref reader, pool: null);
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) reader.Skip();
        }
        return image;
    }

    private static string Resolution(string resolution, string quality, string streamQuality, Dictionary<string, string> pool)
    {
        // Two spaces are what Join gives for three empty parts, so an entry with no quality fields
        // matches the joined form without allocating it.
        if (resolution.Length == 0 && quality.Length == 0 && streamQuality.Length == 0) return "  ";
        // The parts keep their slots, so "1080p", "", "" joins to "1080p  ". That differs from "",
        // "1080p", "".
        var joined = string.Join(" ", resolution, quality, streamQuality);
        // The joined key is shared through the same pool as the short strings, so entries with
        // equal quality text hold one instance.
        if (pool.TryGetValue(joined, out var shared)) return shared;
        pool[joined] = joined;
        return joined;
    }

}
