namespace BriroRa.Core;

/// <summary>A named list of catalog items.</summary>
public sealed class MediaList
{
    /// <summary>
    /// Each new list gets a fresh 32-character hex id with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<CatalogItem> Items { get; set; } = [];
}

/// <summary>A named group of channels — the channel counterpart of <see cref="MediaList"/>.</summary>
public sealed class ChannelList
{
    /// <summary>
    /// Ids are generated per instance, so two lists with the same name still differ.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<CatalogItem> Channels { get; set; } = [];
}
