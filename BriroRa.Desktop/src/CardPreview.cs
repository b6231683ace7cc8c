using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Linq;

namespace BriroRa.Desktop;

/// <summary>
/// The expansion that grows out of the card it was opened on: a frame on its own
/// layer above the host panel, scaled up from the card's footprint to its full
/// width and faded in, then faded out again when it closes.
/// </summary>
internal sealed partial class CardPreview
{
    public const double Width = 320;
    public const double ArtHeight = 180;
    private const double Gutter = 12;
    private const int GrowMs = 200;
    private const int FadeMs = 120;
    private const int SwapMs = 220;
    private readonly Panel _host;
    private readonly Canvas _layer;
    private readonly Border _frame;
    private readonly Border _clip;
    private readonly Rect _anchor;
    private readonly Rect _area;
    public Control Source { get; }
    /// <summary>Raised once, when the preview closes.</summary>
    public event Action? Closed;
    private readonly Grid _stage = new();
    public bool IsOpen { get; private set; } = true;

    private CardPreview(Panel host, Control source, Rect anchor, Rect area, Control content)
    {
        _host = host;
        Source = source;
        _anchor = anchor;
        _area = area;

        _stage.Children.Add(content);
        _clip = new Border
        {
            CornerRadius = new CornerRadius(CardStyle.WideRadius),
            ClipToBounds = true,
            Child = _stage
        };
        _frame = new Border
        {
            Name = "CardPreview",
            Width = Width,
            Child = _clip,
            CornerRadius = new CornerRadius(CardStyle.WideRadius),
            Background = Ui.SurfaceRaised,
            BoxShadow = BoxShadows.Parse("0 18 48 0 #A6000000"),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        _layer = new Canvas { Name = "CardPreviewLayer", ZIndex = 2 };
        _layer.Children.Add(_frame);
        host.Children.Add(_layer);
        _frame.SizeChanged += (_, _) => Place();
        // Measured before the first layout pass so Place has a desired height to work with;
        // SizeChanged re-places the frame once real bounds arrive.
        _frame.Measure(new Size(Width, double.PositiveInfinity));
        Place();
        // With motion off the frame stays fully opaque and unscaled, and no transitions are
        // attached.
        if (!Motion.Enabled) return;
        _frame.Opacity = 0;
        // Starts at the card's own width as a fraction of the full width, kept between 0.30 and
        // 1.0; a 160-wide card starts at scale(0.5). Invariant culture keeps the decimal point a
        // dot in the parsed string.
        _frame.RenderTransform = TransformOperations.Parse(
            "scale(" + Math.Clamp(anchor.Width / Width, 0.30, 1.0).ToString("0.###",
                CultureInfo.InvariantCulture) + ")");
        _frame.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(GrowMs), Easing = Ease },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(GrowMs), Easing = Ease }
        };
        // Landed go — on the next render pass, so the transitions have committed
        // their start state before the values change.
        Dispatcher.UIThread.Post(() =>
        {
            // A close that lands before this post runs must not fade the frame back in.
            if (!IsOpen) return;
            _frame.Opacity = 1;
            _frame.RenderTransform = TransformOperations.Identity;
        }, DispatcherPriority.Render);
    }

    /// <summary>Opens the frame at the trigger's own footprint, or nothing when the
    /// trigger is off screen or has not been laid out yet.</summary>
    public static CardPreview? Open(Panel host, Control source, Rect area, Control content)
    {
        if (source.Bounds.Width < 1) return null;
        var topLeft = source.TranslatePoint(default, host);
        var bottomRight = source.TranslatePoint(new Point(source.Bounds.Width, source.Bounds.Height), host);
        if (topLeft is null || bottomRight is null) return null;
        return new CardPreview(host, source, new Rect(topLeft.Value, bottomRight.Value), area, content);
    }

    /// <summary>Swaps the content under a newly followed card. The outgoing content
    /// rides out in place under the new layer while that layer fades up over it, so
    /// a quick run across several cards reads as one preview turning its pages.</summary>
    public void Update(Control content)
    {
        if (!IsOpen) return;
        // Snapshot of the outgoing children, taken before the new layer is added, so the timed
        // removal drops only these.
        var shown = _stage.Children.ToArray();
        if (!Motion.Enabled)
        {
            _stage.Children.Clear();
            _stage.Children.Add(content);
            return;
        }
        // The new layer carries its own opaque background, so the outgoing content stays hidden
        // once it has faded fully up.
        var next = new Border { Background = Ui.SurfaceRaised, Child = content, Opacity = 0 };
        next.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(SwapMs), Easing = Ease }
        };
        // Outgoing content stops taking the pointer at once, so clicks reach only the newest page.
        foreach (var old in shown) old.IsHitTestVisible = false;
        _stage.Children.Add(next);
        Dispatcher.UIThread.Post(() => next.Opacity = 1, DispatcherPriority.Render);
        // Removal waits 240 ms, slightly longer than the 220 ms fade, so the old content is never
        // gone before the new layer covers it.
        DispatcherTimer.RunOnce(() => _stage.Children.RemoveAll(shown),
            TimeSpan.FromMilliseconds(240));
    }

    public bool Contains(PointerEventArgs e) => Contains(e.GetPosition(_host));
    // The frame's rim, one pixel wider on every side, for whatever point arrives.
    public bool Contains(Point point)
    {
        // Before the first arrange Bounds is empty, so the measured desired size stands in.
        var size = _frame.Bounds is { Width: > 0 } b ? b.Size : _frame.DesiredSize;
        return new Rect(Canvas.GetLeft(_frame), Canvas.GetTop(_frame), size.Width, size.Height)
            .Inflate(1).Contains(point);
    }

    /// <summary>Drops the layer. The fade is skipped when asked for, or when motion
    /// is turned off.</summary>
    public void Close(bool fade = true)
    {
        if (!IsOpen) return;
        // Cleared before Closed is raised, so a handler that calls Close again returns at once and
        // the event fires only once.
        IsOpen = false;
        _frame.IsHitTestVisible = false;
        Closed?.Invoke();
        if (!fade || !Motion.Enabled) { Remove(); return; }
        _frame.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(FadeMs) }
        };
        _frame.Opacity = 0;
        // 140 ms leaves the 120 ms fade room to finish before the layer is detached.
        DispatcherTimer.RunOnce(Remove, TimeSpan.FromMilliseconds(140));
    }

    /// <summary>Detaches the layer and clears its clip — otherwise the clip keeps the
    /// stage, and with it the whole preview tree, rooted here after the layer dies.</summary>
    private void Remove()
    {
        _host.Children.Remove(_layer);
        _clip.Child = null;
    }

    private static readonly Easing Ease = new SplineEasing(0.23, 1.00, 0.32, 1.00);
}
