/*
 * Shows a full-bleed background picture as a stack of layers, each a Border painted with the
 * loaded bitmap. Every load cancels the previous one, puts its layer on top, optionally fades it
 * in, then removes and disposes the layers beneath. Attaching to the visual tree loads the stored
 * URL if it is not already on screen. Detaching cancels any pending load and frees every layer.
 * Adopt hands the top layer from one instance to another, and a successful load can also push a
 * colour derived from the picture to an Ambience.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using BriroRa.Core;
using System.Diagnostics;

namespace BriroRa.Desktop;

sealed class HeroBackdrop : Grid
{
    /// <summary>
    /// An empty backdrop fades in its first picture only when loading took longer than this.
    /// </summary>
    static readonly TimeSpan InstantLoad = TimeSpan.FromMilliseconds(120);
    const int FadeMs = 700;
    readonly Ambience? _ambience;
    string _url;
    CancellationTokenSource? _load;
    string _shown = "";

    public HeroBackdrop(string url = "", Ambience? ambience = null)
    {
        _url = url;
        _ambience = ambience;
        ClipToBounds = true;
        IsHitTestVisible = false;
        AttachedToVisualTree += async (_, _) =>
        {
            // The private overload is used with fadeIfLate, so a picture that arrives quickly
            // appears at once and a slow one fades in.
            if (_url.Length > 0 && _url != _shown) _ = await ShowAsync(_url, true, true);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Cancelling makes a load that is still in flight dispose its bitmap instead of
            // presenting it.
            _load?.Cancel();
            _load = null;
            Clear();
            _shown = "";
        };
    }

    public string Url => _url;
    public bool HasPicture => Children.Count > 0;
    public event Action? Presented;

    public void Adopt(HeroBackdrop previous)
    {
        previous._load?.Cancel();
        previous._load = null;
        if (previous.Children.LastOrDefault() is not { } layer) return;

        previous.Children.Remove(layer);
        previous.Clear();
        // The taken layer may still be mid-fade, so its transitions are removed and it is shown at
        // full opacity immediately.
        layer.Transitions = null;
        layer.Opacity = 1;
        Children.Add(layer);
        // Passing the shown URL along lets the attach handler skip reloading a picture that is
        // already visible.
        _shown = previous._shown;
        previous._shown = "";
    }

    public Task<bool> ShowAsync(string url, bool fade = true)
        => ShowAsync(url, fade, false);

    async Task<bool> ShowAsync(string url, bool fade, bool fadeIfLate)
    {
        _load?.Cancel();
        // Any earlier load sees its own token cancelled and discards its result.
        var load = _load = new CancellationTokenSource();
        var started = Stopwatch.GetTimestamp();
        Bitmap? bitmap = null;
        try { bitmap = await RemoteImage.LoadBitmapAsync(url, 1920, load.Token); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        if (bitmap is null) return false;
        var ambience = _ambience is null ? AmbientColor.Canvas : await AmbientColor.ForAsync(url, bitmap);
        if (load.IsCancellationRequested || VisualRoot is null) { bitmap.Dispose(); return false; }
        // If a picture is already shown, the fade argument decides. If the backdrop is empty, it
        // fades only for late loads: 300 ms elapsed is over the 120 ms limit, so it fades.
        var crossfade = Children.Count > 0 ? fade : fadeIfLate && Stopwatch.GetElapsedTime(started) > InstantLoad;
        _url = _shown = url;
        Present(bitmap, crossfade && Motion.Enabled);
        _ambience?.Set(ambience);
        Presented?.Invoke();
        return true;
    }

    void Present(Bitmap bitmap, bool fade)
    {
        // The bitmap is kept in Tag so Release can dispose it later.
        var layer = new Border { Tag = bitmap, Opacity = fade ? 0 : 1, Background = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Top } };
        var first = Children.Count == 0;
        Children.Add(layer);
        if (!fade) { RemoveBelow(layer); return; }
        layer.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(FadeMs), Easing = new SineEaseInOut() } };
        if (first)
        {
            // The first picture also settles from a 3.5% zoom. The reset is posted rather than set
            // at once so that the scaled state is applied before the transition runs.
            layer.RenderTransform = TransformOperations.Parse("scale(1.035)");
            layer.Transitions.Add(new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(1300), Easing = new SplineEasing(.22, 1, .36, 1) });
            Dispatcher.UIThread.Post(() => layer.RenderTransform = TransformOperations.Parse("none"), DispatcherPriority.Render);
        }
        // Opacity changes only after the transition is attached, so this starts the fade from 0.
        layer.Opacity = 1;
        // 40 ms after the fade ends, older layers are dropped, but only if this layer was not
        // removed in the meantime.
        DispatcherTimer.RunOnce(() => { if (Children.Contains(layer)) RemoveBelow(layer); }, TimeSpan.FromMilliseconds(FadeMs + 40));
    }

    void RemoveBelow(Control layer)
    {
        var index = Children.IndexOf(layer);
        // The children are copied first because Release changes the collection.
        foreach (var old in Children.Take(index).ToArray()) Release(old);
    }

    void Clear()
    {
        foreach (var old in Children.ToArray()) Release(old);
    }

    void Release(Control layer)
    {
        Children.Remove(layer);
        // The brush is detached before the bitmap is disposed, so no background still refers to
        // it.
        if (layer is Border border && layer.Tag is Bitmap bitmap)
        {
            border.Background = null;
            bitmap.Dispose();
        }
    }
}
