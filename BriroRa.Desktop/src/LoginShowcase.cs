/*
 * Shows a rotating backdrop from a trending-titles list behind the login form, layered under two
 * gradient shades. Attaching to the visual tree creates the cancellation source, starts the timer
 * and shows the first picture. Each timer tick, while the control is visible and its window is not
 * minimized, asks AdvanceAsync for the next one. AdvanceAsync refreshes the list when needed,
 * loads the next backdrop that succeeds, fades it in over the old one and then disposes the old
 * one. Detaching stops the timer, cancels any load in flight and disposes every picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>Trending backdrops behind the login form. Cross-fades every twelve
/// seconds with a slow zoom, ignores input, and pauses while the window is hidden
/// or minimized; the motion is skipped when motion is turned off.</summary>
sealed class LoginShowcase : Grid
{
    readonly TmdbClient _tmdb;
    readonly Grid _pictures = new() { ClipToBounds = true, Margin = new Thickness(280, 0, 0, 0) };
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(12) };
    IReadOnlyList<TmdbTitle> _slides = [];
    CancellationTokenSource? _lifetime;
    DateTimeOffset _loadedAt;
    bool _busy;
    /// <summary>
    /// -1 means nothing is shown yet, so stepping forward lands on slide 0.
    /// </summary>
    int _index = -1;

    /// <summary>The backdrop showing now.</summary>
    internal int SlideIndex => _index;

    public LoginShowcase(TmdbClient tmdb)
    {
        _tmdb = tmdb;
        IsHitTestVisible = false;
        Children.Add(_pictures);
        // A shade for the form's half and another fading toward the feature's edges.
        Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = Fade(true,
                ("#FF0B0B0F", 0.0), ("#FF0B0B0F", 0.23), ("#F50B0B0F", 0.34), ("#A60B0B0F", 0.47), ("#180B0B0F", 0.73), ("#000B0B0F", 1.0)),
        });
        Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = Fade(false,
                ("#400B0B0F", 0.0), ("#000B0B0F", 0.30), ("#500B0B0F", 0.55), ("#F00B0B0F", 0.85), ("#FF0B0B0F", 1.0)),
        });
        _timer.Tick += (_, _) =>
        {
            // Ticks while hidden or minimized are dropped, not queued, so nothing loads in the
            // background.
            if (IsVisible && TopLevel.GetTopLevel(this) is Window { WindowState: not WindowState.Minimized })
                _ = AdvanceAsync(1);
        };
        AttachedToVisualTree += async (_, _) =>
        {
            // A fresh source on each attach, since detaching disposes the previous one and sets it
            // to null, which makes AdvanceAsync a no-op.
            _lifetime = new CancellationTokenSource();
            _timer.Start();
            await AdvanceAsync(1);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _timer.Stop();
            _lifetime?.Cancel();
            _lifetime?.Dispose();
            _lifetime = null;
            ClearPictures();
            // Resets the position so a later attach starts again from the first slide; the loaded
            // list is kept.
            _index = -1;
        };
    }

    /// <summary>A linear gradient, left to right or top to bottom, through the given stops.</summary>
    static IBrush Fade(bool horizontal, params (string Color, double Offset)[] stops) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(horizontal ? 1 : 0, horizontal ? 0 : 1, RelativeUnit.Relative),
        GradientStops = [.. stops.Select(s => new GradientStop(Color.Parse(s.Color), s.Offset))],
    };

    internal async Task AdvanceAsync(int direction)
    {
        // _busy stops a tick from starting a second load while one is still awaiting, and a null
        // lifetime means the control is detached.
        if (_busy || _lifetime is null)
            return;
        _busy = true;
        var ct = _lifetime.Token;
        try
        {
            // _loadedAt starts at its default minimum, so the first call always passes this check.
            if (_slides.Count == 0 && DateTimeOffset.UtcNow - _loadedAt < TimeSpan.FromMinutes(1))
                return; // Nothing came back recently; don't hammer through the cycle.
            // The list is fetched when empty or older than thirty minutes; _loadedAt is set before
            // the fetch so a failed fetch still starts the one-minute wait above.
            if (_slides.Count == 0 || DateTimeOffset.UtcNow - _loadedAt > TimeSpan.FromMinutes(30))
            {
                _loadedAt = DateTimeOffset.UtcNow;
                // A service failure keeps the old list when there is one; with an empty list it
                // reaches the outer catch and nothing is shown.
                try { _slides = await _tmdb.LoginTrendsAsync(ct); }
                catch (ServiceException) when (_slides.Count > 0) { _loadedAt = DateTimeOffset.UtcNow; }
            }
            if (_slides.Count == 0)
                return;
            // A picture that will not load is skipped; the following ones are tried in turn.
            for (var attempt = 0; attempt < _slides.Count; attempt++)
            {
                // Adding twice the count keeps the sum non-negative going backwards: with 5
                // slides, _index 0, direction -1 and attempt 0 gives (0-1+10)%5 = 4, and from -1
                // forward gives (-1+1+10)%5 = 0.
                var index = (_index + direction * (attempt + 1) + _slides.Count * 2) % _slides.Count;
                var source = await RemoteImage.LoadBitmapAsync(_slides[index].Backdrop, 1920, ct);
                if (source is null)
                    continue;
                // Detaching may happen during the load, so the fresh bitmap is disposed here
                // rather than added to a detached grid.
                if (ct.IsCancellationRequested)
                {
                    source.Dispose();
                    return;
                }
                var picture = new Image { Source = source, Stretch = Stretch.UniformToFill, Opacity = 0 };
                _pictures.Children.Add(picture);
                if (Motion.Enabled)
                {
                    // Alternating zoom origins so consecutive pictures drift apart.
                    picture.RenderTransformOrigin = new RelativePoint(index % 2 == 0 ? 0.35 : 0.65, 0.4, RelativeUnit.Relative);
                    picture.RenderTransform = TransformOperations.Parse("scale(1)");
                    picture.Transitions = [new DoubleTransition
                    {
                        Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(900), Easing = new SineEaseInOut(),
                    }, new TransformOperationsTransition
                    {
                        // Long and unhurried: barely arrived before it is time to go.
                        Property = RenderTransformProperty, Duration = TimeSpan.FromSeconds(14),
                    }];
                    // The target scale is set in a later dispatcher pass, so the transition has
                    // scale(1) as its starting value and animates instead of jumping.
                    Dispatcher.UIThread.Post(() => picture.RenderTransform = TransformOperations.Parse("scale(1.07)"),
                        DispatcherPriority.Render);
                }
                picture.Opacity = 1;
                _index = index;
                // 920 ms is slightly longer than the 900 ms fade, so the old picture is removed
                // only after the new one fully covers it; cancellation throws here and is
                // swallowed below.
                if (Motion.Enabled)
                    await Task.Delay(920, ct);
                // ToArray takes a copy because the loop removes from the collection it reads.
                foreach (var previous in _pictures.Children.OfType<Image>().Where(v => v != picture).ToArray())
                {
                    _pictures.Children.Remove(previous);
                    (previous.Source as IDisposable)?.Dispose();
                    previous.Source = null;
                }
                return;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
        finally
        {
            _busy = false;
        }
    }

    void ClearPictures()
    {
        foreach (var picture in _pictures.Children.OfType<Image>())
        {
            (picture.Source as IDisposable)?.Dispose();
            picture.Source = null;
        }
        _pictures.Children.Clear();
    }
}
