/*
 * Feeds JSON bytes to the catalog parser and checks how entries become items. It covers which
 * fields each media kind reads, which entries are dropped, how values are normalised and which
 * bodies are refused.
 */
using System.Text;
using System.Text.Json;

namespace BriroRa.Tests;

public class CatalogTests
{
    /// <summary>
    /// Encodes the text as UTF-8 and parses it as movies unless a kind is given.
    /// </summary>
    static CatalogItem[] Parse(string json, MediaKind kind = MediaKind.Movie) => CatalogJson.Parse(Encoding.UTF8.GetBytes(json), kind);

    [Fact]
    public void ParseKeepsNameAndCategoryApart()
    {
        var json = """[{"stream_id":7,"name":"Heat (1995)","category_id":"12","stream_icon":"http://p/heat.jpg","container_extension":"mkv"}]""";
        var item = Assert.Single(CatalogJson.Parse(Encoding.UTF8.GetBytes(json), MediaKind.Movie));
        // The key joins the kind and the id with a colon, as in "Movie:7".
        Assert.Equal(("7", "Heat (1995)", "12", "mkv", "Movie:7"), (item.Id, item.Name, item.CategoryId, item.Extension, item.Key));
    }

    [Fact]
    public void EntriesWithoutIdSeparatorsAndRepeatsAreDropped()
    {
        // Drops entries with no id, non-object entries, dash-only names and repeated ids; the
        // first use of an id wins. The dropped "---" entry doesn't count as seen, so the later id
        // 2 "B" is kept.
        var items = Parse("""
            [{"stream_id":1,"name":"A"}, {"name":"no id"}, 5, {"stream_id":2,"name":"---","category_id":"-----"},
             {"stream_id":1,"name":"repeat"}, {"stream_id":2,"name":"B","category_id":"3"}]
            """);
        Assert.Equal(["A", "B"], items.Select(i => i.Name));
    }

    [Fact]
    public void SeriesReadTheirOwnFieldsAndEntriesDoNotInheritValues()
    {
        var items = Parse("""
            [{"series_id":"9","stream_id":"1","name":"Dark","cover":"http://p/dark.jpg","last_modified":"1700000000","container_extension":"mkv"},
             {"series_id":"10","name":"Lost"}]
            """, MediaKind.Series);
        // Series take their id from series_id rather than stream_id and their poster from cover,
        // and last_modified given as a string becomes a number.
        Assert.Equal(("9", "http://p/dark.jpg", 1700000000L, "Series:9"), (items[0].Id, items[0].Poster, items[0].Added, items[0].Key));
        // The second entry gets an empty poster, 0 and "mp4" rather than the first entry's values.
        Assert.Equal(("", 0L, "mp4"), (items[1].Poster, items[1].Added, items[1].Extension));
    }

    [Fact]
    public void FieldValuesFollowTheirRules()
    {
        var item = Assert.Single(Parse("""
            [{"stream_id":3,"name":"X","tv_archive":"1","tv_archive_duration":7,"is_adult":true,"rating":"","rating_5based":4.2,
              "backdrop_path":["http://p/b1.jpg","http://p/b2.jpg"],"release_date":"2021-05-03","tmdb_id":"550","resolution":"1080p"}]
            """));
        // An empty rating falls back to rating_5based doubled (4.2 gives "8.4"). The first
        // backdrop is taken, and the year is read from release_date.
        Assert.Equal((7, true, "8.4", "http://p/b1.jpg", "2021", "550", "1080p  "),
            (item.ArchiveDays, item.IsAdult, item.Rating, item.Backdrop, item.Year, item.TmdbId, item.Resolution));
        // A tv_archive of 0 gives no archive days, even when a duration is given.
        Assert.Equal(0, Assert.Single(Parse("""[{"stream_id":3,"tv_archive":0,"tv_archive_duration":7}]""")).ArchiveDays);
    }

    [Fact]
    public void BodyRules()
    {
        // A body that is an object with no array yields nothing, and a leading byte order mark is
        // skipped.
        Assert.Empty(Parse("""{"user_info":{}}"""));
        Assert.Single(Parse("\uFEFF[{\"stream_id\":1}]"));
        // Blank bodies and any content after the array throw.
        Assert.ThrowsAny<JsonException>(() => Parse("  "));
        Assert.ThrowsAny<JsonException>(() => Parse("""[{"stream_id":1}][]"""));
    }
}
