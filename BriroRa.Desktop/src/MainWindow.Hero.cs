using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// A slide's title logo: the one the cached details already name,
    /// otherwise TMDb's, looked up by the details' TMDb id or the item's own;
    /// empty when that lookup fails.
    /// </summary>
    private async Task<string> HeroLogo(BillboardSlide slide, CancellationToken token)
    {
        TitleDetails? details = _details.GetValueOrDefault(slide.Item.Key);
        string? logo = TitleLogo(slide.Item, details);
        // An existing logo avoids the TMDb lookup entirely.
        if (!string.IsNullOrEmpty(logo)) return logo;
        try
        {
            string? tmdbId = details?.Item.TmdbId;
            // The details' TMDb id is preferred; an empty one falls back to the item's own.
            return await _tmdb.LogoAsync(slide.Item.Kind, !string.IsNullOrEmpty(tmdbId) ? tmdbId : slide.Item.TmdbId, token);
        }
        catch (ServiceException)
        {
            return "";
        }
    }

    /// <summary>A carousel pager bar: highlights on hover, selects its slide on click.</summary>
    private static void WirePagerBar(Button button, Border bar, int position, Func<int, bool, IBrush> paint, Action<int> select)
    {
        button.PointerEntered += (_, _) => bar.Background = paint(position, true);
        button.PointerExited += (_, _) => bar.Background = paint(position, false);
        button.Click += (_, _) => select(position);
    }
}
