using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace BriroRa.Desktop;

// A channel's picon in the line-up's square, with the name's initials standing in until the logo loads, and where its ambient colour is read. The measured layout and colour are cached by url because every refresh recreates the tiles.
sealed class ChannelPicon : Border
{
    internal static readonly IBrush LightPlate = Brush.Parse("#F2F2F5");
    internal static readonly IBrush DarkPlate = Brush.Parse("#1C1C22");

    // 512 entries ≈ a screenful of channels with room to spare; the eviction only has to keep a long-running app from accumulating every logo it ever showed.
    const int CacheLimit = 512;
    /// <summary>
    /// Shared by every tile and updated from continuations after awaits, so every access takes the
    /// lock on this dictionary.
    /// </summary>
    static readonly Dictionary<string, (PiconLayout? Layout, Color Ambient)> Measured = new();
    static readonly Queue<string> MeasuredOrder = new();
    readonly Image _image = new() { Stretch = Stretch.Uniform };
    readonly string _url;
    readonly int _decodeWidth;
    readonly Thickness _padding;
    readonly Border _logo;
    readonly TextBlock _initials;
    CancellationTokenSource? _cts;
    Bitmap? _bitmap;

    public event Action<Color>? Tinted;

    public ChannelPicon(string url, string name, double width, double height, double radius)
    {
        _url = url;
        // Decodes at three times the tile width, at least 96 pixels, to leave detail for cropping.
        _decodeWidth = (int)Math.Max(96, width * 3);
        Width = width;
        Height = height;
        CornerRadius = new CornerRadius(radius);
        ClipToBounds = true;
        Background = Ui.SurfaceRaised;
        VerticalAlignment = VerticalAlignment.Center;
        // Padding is 8% of the smaller of the width and 1.6 × the height, at least two pixels.
        var pad = Math.Max(2, Math.Round(Math.Min(width, height * 1.6) * 0.08));
        _padding = new Thickness(pad);
        RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.HighQuality);

        _logo = new Border { Child = _image, Padding = _padding };
        if (Motion.Enabled) _logo.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) }];

        _initials = new TextBlock { Text = PiconAnalysis.ShortName(name), FontSize = Math.Max(10, Math.Round(height * .34)), FontWeight = FontWeight.Bold, Foreground = Ui.TextPrimary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = _padding };
        Child = new Panel { Children = { _initials, _logo } };

        // Without a usable address the initials stand in from the start.
        _initials.IsVisible = !Uri.TryCreate(url, UriKind.Absolute, out _);
        AutomationProperties.SetName(this, name);
        AttachedToVisualTree += async (_, _) => await LoadAsync();
        DetachedFromVisualTree += (_, _) =>
        {
            _cts?.Cancel();
            _cts = null;

            // Detached tiles release their bitmap; the measurement stays cached.
            _image.Source = null;
            _bitmap?.Dispose();
            _bitmap = null;
        };
    }

    async Task LoadAsync()
    {
        if (!Uri.TryCreate(_url, UriKind.Absolute, out _)) return;

        var cts = new CancellationTokenSource();
        _cts = cts;
        try
        {
            var bitmap = await Task.Run(() => RemoteImage.LoadBitmapAsync(_url, _decodeWidth, cts.Token), cts.Token);
            if (bitmap is null)
            {
                if (!cts.IsCancellationRequested) _initials.IsVisible = true;
                return;
            }

            (PiconLayout? Layout, Color Ambient) measured;
            bool hit = false;
            lock (Measured)
            {
                hit = Measured.TryGetValue(_url, out measured);
            }

            if (!hit)
            {
                measured = await Task.Run(() => Measure(bitmap));
                lock (Measured)
                {
                    if (Measured.TryAdd(_url, measured))
                    {
                        MeasuredOrder.Enqueue(_url);
                        // Evicts in insertion order; TryAdd keeps a concurrent duplicate
                        // measurement from enqueueing its url twice.
                        if (MeasuredOrder.Count > CacheLimit) Measured.Remove(MeasuredOrder.Dequeue());
                    }
                }
            }

            // A detach, or a newer load replacing this one, has taken the tile over; this bitmap
            // must not be shown and is disposed here.
            if (cts.IsCancellationRequested || _cts != cts)
            {
                bitmap.Dispose();
                return;
            }

            // Any earlier bitmap is disposed only after the new one is in hand.
            _bitmap?.Dispose();
            _bitmap = bitmap;
            Show(bitmap, measured.Layout);
            Tinted?.Invoke(measured.Ambient);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!cts.IsCancellationRequested) _initials.IsVisible = true;
        }
        finally
        {
            // Clears the field only if no later load has replaced this one.
            if (_cts == cts) _cts = null;
            cts.Dispose();
        }
    }

    void Show(Bitmap bitmap, PiconLayout? layout)
    {
        if (layout is null)
        {
            _initials.IsVisible = true;
            return;
        }

        var px = bitmap.PixelSize;
        var whole = new PixelRect(
            (int)(layout.Crop.X * px.Width),
            (int)(layout.Crop.Y * px.Height),
            Math.Max(1, (int)Math.Ceiling(layout.Crop.Width * px.Width)),
            Math.Max(1, (int)Math.Ceiling(layout.Crop.Height * px.Height)));

        // The logo's bounds can reach the bitmap's own edges, where the crop's fractional offsets lose a pixel to rounding and refuse the bitmap — the logo at full extent is what is meant there.
        var crop = whole.Intersect(new PixelRect(px));
        _image.Source = crop.Size == px ? bitmap : new CroppedBitmap(bitmap, crop);
        Background = layout.Plate switch
        {
            PiconPlate.Light => LightPlate,
            PiconPlate.Dark => DarkPlate,

            // The logo fills its own frame: the panel it was analysed against is exactly what it sits on.
            _ => new SolidColorBrush(layout.Fill),
        };
        bool bleeds = layout.Plate == PiconPlate.Bleed;
        // Only a logo filling its own frame drops the padding and sits flush to the tile.
        _logo.Padding = bleeds ? default : _padding;

        // A logo filling its frame in close to the tile's shape covers the tile edge to edge.
        _image.Stretch = bleeds && Math.Abs(Math.Log(px.Width / (double)px.Height / (Width / Height))) < 0.3
            ? Stretch.UniformToFill
            : Stretch.Uniform;
        _initials.IsVisible = false;
        if (Motion.Enabled)
        {
            _logo.Opacity = 0;
            // Posting the change lets the zero opacity render first, so the fade transition
            // actually runs.
            Dispatcher.UIThread.Post(() => _logo.Opacity = 1, DispatcherPriority.Render);
        }
    }

    // The layout and the ambient colour, read from the bitmap's unpremultiplied pixels.
    static (PiconLayout? Layout, Color Ambient) Measure(Bitmap bitmap)
    {
        try
        {
            var size = bitmap.PixelSize;
            // Copies into an unpremultiplied buffer so colour values are not darkened by their
            // alpha before analysis.
            var (pixels, stride) = AmbientColor.Unpremultiplied(bitmap);
            return (PiconAnalysis.Analyze(pixels, size.Width, size.Height, stride), AmbientColor.FromPixels(pixels, size.Width, size.Height, stride));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The measurement is an enhancement; the logo is drawn as shipped with the dark plate.
            return (new PiconLayout(new Rect(0, 0, 1, 1), PiconPlate.Dark, Colors.Transparent), AmbientColor.Canvas);
        }
    }
}
