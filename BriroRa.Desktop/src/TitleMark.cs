using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BriroRa.Desktop;

/// <summary>The title of a product surface: its logo when one is available, otherwise the title as text.</summary>
internal sealed class TitleMark : Grid
{
    // The logo is a picture fetched over the network, so the title does not wait on it to be there. After this
    // grace, a slow or unavailable logo is given up on in favour of the words, which always arrive first.
    private const int TextFallbackMs = 600;

    private readonly TextBlock _text;
    private readonly Image _logo;
    private readonly Task _settled;
    private CancellationTokenSource? _load;
    private Bitmap? _bitmap;

    /// <summary>
    /// <paramref name="settled"/> holds the title back until whatever it must not race to finish. On the
    /// playlist screen that is the playlist itself: a brand picture loaded before it has arrived would paint
    /// once while the shell is still fading between its two layouts, and again -- scaling it into a different
    /// box -- a moment later.
    /// </summary>
    public TitleMark(string title, string logo, double size, double maxWidth = 420, double maxHeight = 140, Task? settled = null)
    {
        _text = Ui.Text(title, size, Ui.TextPrimary, FontWeight.Bold);
        // At size 32 the line height is 36, keeping two-line titles tight.
        _text.LineHeight = Math.Round(size * 1.13);
        Children.Add(_text);
        // A block element stretches across the shelf, and its left inset is then measured from the shelf's edge rather than from itself.
        HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(this, title);

        // An already finished task is dropped, so a title with nothing left to wait for shows at
        // once instead of flashing hidden for an await.
        _settled = settled is { IsCompleted: false } ? settled : null;

        if (string.IsNullOrEmpty(logo))
        {
            if (_settled is not null)
            {
                _text.Opacity = 0;
                _ = RevealTextAsync(null, 0);
            }
            return;
        }

        _logo = new Image
        {
            MaxWidth = maxWidth, MaxHeight = maxHeight, Stretch = Stretch.Uniform, IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Effect = new DropShadowEffect { OffsetX = 0, OffsetY = 2, BlurRadius = 14, Color = Color.FromArgb(140, 0, 0, 0) }
        };
        Children.Add(_logo);

        // A load supersedes whatever was still loading, and detaching ends the image's life.
        AttachedToVisualTree += async (_, _) => await LoadAsync(logo, (int)(maxWidth * 2));
        DetachedFromVisualTree += (_, _) => Reset();
    }

    /// <summary>Whether the picture is the mark, as opposed to the title set as words.</summary>
    public bool ShowsLogo => _logo is { IsVisible: true };

    private async Task LoadAsync(string url, int width)
    {
        _load?.Cancel();                       // a newer logo supersedes anything still loading
        var load = _load = new CancellationTokenSource();
        _text.Opacity = 0;                     // loading, not absent: hidden, but still measured, so nothing reflows when it lands
        _ = RevealTextAsync(load, TextFallbackMs);

        Bitmap? bitmap = null;
        // Any failure to fetch or decode falls back to the words, but running out of memory is not
        // swallowed.
        try { bitmap = await RemoteImage.LoadBitmapAsync(url, width, load.Token); } catch (OutOfMemoryException) { throw; } catch { }
        if (load.IsCancellationRequested || bitmap is null)
        {
            bitmap?.Dispose();
            // A cancelled load belongs to a newer load or a detach, which own the words'
            // visibility; only a failed, current load shows them.
            if (!load.IsCancellationRequested) { _text.Opacity = 1; }
            return;
        }

        _bitmap = bitmap;
        _logo.Source = bitmap;
        _logo.IsVisible = true;
        _text.IsVisible = false;
    }

    private async Task RevealTextAsync(CancellationTokenSource? load, int graceMs)
    {
        // A faulted or cancelled settled task still releases the words; it only orders the reveal,
        // it never suppresses it.
        if (_settled is not null) { try { await _settled; } catch { } }
        if (graceMs > 0) { await Task.Delay(graceMs); }

        // Without a load, the words show unless the picture already does. With one, they show only while that
        // load is still the latest and has not bound a picture.
        if (load is null ? !ShowsLogo : _load == load && _bitmap is null)
        {
            _text.Opacity = 1;
        }
    }

    private void Reset()
    {
        _load?.Cancel();
        _load = null;
        if (_logo is not null) { _logo.Source = null; _logo.IsVisible = false; }
        _bitmap?.Dispose();
        _bitmap = null;
        // A reattach starts hidden by opacity again, so the words come back into layout without
        // flickering into view.
        _text.IsVisible = true;
    }
}
