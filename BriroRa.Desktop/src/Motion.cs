using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace BriroRa.Desktop;

/// <summary>
/// The app's movement: whether it moves at all (the system's animation setting), the page enter,
/// endless loops that run while their control is shown, and whether the keyboard or the pointer
/// was used last.
/// </summary>
internal static class Motion
{
    static readonly Easing Ease = new SplineEasing(0.23, 1, 0.32, 1);

    /// <summary>Windows reports its "show animations" setting; the other systems animate.</summary>
    public static bool SystemAnimations { get; } = !OperatingSystem.IsWindows() || ClientAreaAnimation();

    /// <summary>Whether the app animates: only where the system does.</summary>
    public static bool Enabled => SystemAnimations;

    /// <summary>The last input seen by a tracked root was a key rather than the pointer.</summary>
    public static bool KeyboardNavigation { get; private set; }

    /// <summary>The Menu key, or F10 (Shift+F10), opens a context menu.</summary>
    public static bool IsMenuKey(Key key) => key is Key.Apps or Key.F10;

    /// <summary>Keys pressed anywhere under the root mark keyboard use; moving or pressing the
    /// pointer ends it.</summary>
    public static void TrackInput(Control root)
    {
        root.AddHandler(InputElement.KeyDownEvent, (_, _) => KeyboardNavigation = true, RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerMovedEvent, (_, _) => KeyboardNavigation = false, RoutingStrategies.Tunnel, true);
        root.AddHandler(InputElement.PointerPressedEvent, (_, _) => KeyboardNavigation = false, RoutingStrategies.Tunnel, true);
    }

    /// <summary>A page arriving fades in and rises a few pixels. Its transitions carry the
    /// motion, so clearing them shows it at once.</summary>
    public static void Enter(Control page)
    {
        if (!Enabled) return;
        // A page with its own transform keeps it and only fades.
        var rise = page.RenderTransform is null or TransformOperations;
        // The start state is set with the transitions off, so it applies at once.
        var transitions = page.Transitions ?? [];
        page.Transitions = null;
        page.Opacity = 0;
        if (rise) page.RenderTransform = TransformOperations.Parse("translateY(8px)");
        if (!transitions.OfType<DoubleTransition>().Any(t => t.Property == Visual.OpacityProperty))
            transitions.Add(new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(220), Easing = Ease });
        if (rise && !transitions.OfType<TransformOperationsTransition>().Any(t => t.Property == Visual.RenderTransformProperty))
            transitions.Add(new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(260), Easing = Ease });
        page.Transitions = transitions;
        // Posted, so the start state renders before the values change and the transitions run.
        Dispatcher.UIThread.Post(() =>
        {
            page.Opacity = 1;
            if (rise) page.RenderTransform = TransformOperations.Identity;
        }, DispatcherPriority.Render);
    }

    /// <summary>Repeats the animation for as long as the control is in a window; detaching stops
    /// it and attaching again restarts it.</summary>
    public static void Loop(Visual target, Animation animation)
    {
        if (!Enabled) return;
        animation.IterationCount = IterationCount.Infinite;
        // RunAsync refuses endless animations; a style's animation runs while its control is in a
        // window, so the loop is a style that only this control matches.
        var mark = "motion-loop-" + Interlocked.Increment(ref _loops);
        target.Classes.Add(mark);
        target.Styles.Add(new Avalonia.Styling.Style(x => Avalonia.Styling.Selectors.Class(x, mark)) { Animations = { animation } });
    }

    static int _loops;

    static bool ClientAreaAnimation()
    {
        const uint SpiGetClientAreaAnimation = 0x1042;
        try { return !SystemParametersInfo(SpiGetClientAreaAnimation, 0, out var on, 0) || on; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return true; }
    }

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint update);
}
