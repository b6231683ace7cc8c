using System.Text;

namespace BriroRa.Tests;

public class CatalogTests
{
    [Fact]
    public void ParseKeepsNameAndCategoryApart()
    {
        var json = """[{"stream_id":7,"name":"Heat (1995)","category_id":"12","stream_icon":"http://p/heat.jpg","container_extension":"mkv"}]""";
        var item = Assert.Single(CatalogJson.Parse(Encoding.UTF8.GetBytes(json), MediaKind.Movie));
        Assert.Equal(("7", "Heat (1995)", "12", "mkv", "Movie:7"), (item.Id, item.Name, item.CategoryId, item.Extension, item.Key));
    }
}
