/*
 * Immutable records pairing a catalog item or channel list with its index.
 */
namespace BriroRa.Core;

public sealed record ListEntryRemoval(
    string ListId, CatalogItem Item, int Index, string? NextKey);

public sealed record ChannelListRemoval(
    string Id, string Name, IReadOnlyList<CatalogItem> Channels, int Index);
