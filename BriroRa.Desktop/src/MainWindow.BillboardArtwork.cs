using System.Net.Http;
using Avalonia.Controls;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    // ── Billboard ──────────────────────────────────────────────

    /// <summary>
    /// A slide's wide artwork: from the cached details when they already
    /// carry one, otherwise from freshly loaded details; empty when that
    /// lookup fails.
    /// </summary>
    private async Task<string> HeroWideArtwork(BillboardSlide slide)
    {
        // Cached details are tried first so a slide that already has artwork costs no network
        // call.
        string local = HeroArtwork(slide.Item, _details.GetValueOrDefault(slide.Item.Key));
        if (local.Length > 0) return local;
        try
        {
            // Only service and HTTP failures fall back to an empty string; cancellation of the
            // catalogue session still propagates to the caller.
            TitleDetails detailsNow = await DetailsAsync(slide.Item, _catalogSessionCts.Token);
            return HeroArtwork(slide.Item, detailsNow);
        }
        catch (Exception ex) when (ex is ServiceException or HttpRequestException)
        {
            return "";
        }
    }

    private sealed partial class BillboardScope
    {
        // A slide's wide artwork and title logo, through the window's lookups.
        internal Task<string> LoadArtworkAsync(BillboardSlide slide) => window.HeroWideArtwork(slide);

        internal Task<string> LoadLogoAsync(BillboardSlide slide) => window.HeroLogo(slide, lifetime.Token);
    }
}
