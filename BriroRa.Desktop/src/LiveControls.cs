/*
 * Bundles the callbacks a live-TV view uses: the channel list, live and start-over playback
 * requests, now/next programme, authorization, logo drawing and change notice.
 */
using BriroRa.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Diagnostics.CodeAnalysis;

namespace BriroRa.Desktop;

internal sealed record LiveControls(Func<IReadOnlyList<CatalogItem>> Channels, Func<CatalogItem, PlaybackRequest> Live,
    Func<CatalogItem, EpgEntry, PlaybackRequest> StartOver, Func<CatalogItem, (EpgEntry? Now, EpgEntry? Next)> Programme,
    Func<CatalogItem, Task<bool>> Authorize, Func<CatalogItem, double, double, Control> Logo, Action<CatalogItem> Changed);
