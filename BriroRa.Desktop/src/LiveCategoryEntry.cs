/*
 * Holds a live category row with its ID, title, count and pinned flag.
 */
using BriroRa.Core;

namespace BriroRa.Desktop;

sealed record LiveCategoryEntry(LiveCategoryRow Row, string Id, string Title, int Count = 0, bool Pinned = false);
