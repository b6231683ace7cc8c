/*
 * Builds the shared pieces of the Live screen: the Live stylesheet (plus accent styles in the new
 * design), a segmented rail around toggle buttons, the LIVE badge, and a horizontally scrolling
 * chip rail. ChipRail joins its ScrollViewer and the chip panel through event handlers. Scroll and
 * size changes recompute an edge-fade mask, the mouse wheel is turned into sideways scrolling, and
 * Left/Right move focus between visible chips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace BriroRa.Desktop;

/// <summary>The Live-screen design idiom: its styles, the segmented switch, the LIVE badge and
/// the category chip rail.</summary>
internal static class LiveKit
{
    /// <summary>The Live styles plus, in the new design, the accent styles.</summary>
    public static void Attach(Control host)
    {
        // Styles added to host apply to host and its descendants.
        host.Styles.Add(new StyleInclude(new Uri("avares://RALDEZA PLAY/"))
            { Source = new("avares://RALDEZA PLAY/LiveStyles.axaml") });
        if (NavigationPreferences.NewDesign) Accent.AttachStyles(host);
    }

    /// <summary>A segmented control of mutually exclusive options.</summary>
    public static Border Segments(params ToggleButton[] choices) => Segments(false, choices);

    /// <summary>A segmented control; <paramref name="fill"/> takes the parent's width.</summary>
    public static Border Segments(bool fill, params ToggleButton[] choices)
    {
        // SegmentTrack lays out the choices; the border adds a 3-pixel inset and rounded corners,
        // and without fill it hugs the left instead of stretching.
        Border rail = new() { Child = new SegmentTrack(choices, fill), Padding = new(3), CornerRadius = new(11) };
        rail.HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        // This class lets the attached stylesheet target the rail.
        rail.Classes.Add("live-segments");
        return rail;
    }

    /// <summary>The LIVE badge.</summary>
    public static Border Badge(string text = "LIVE")
    {
        var label = Ui.Text(text, 10, Brushes.White, FontWeight.Bold);
        label.LetterSpacing = 0.8;
        return new Border
        {
            Child = label, Background = Ui.Live,
            CornerRadius = new(4), Padding = new(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>A horizontal rail of category chips: when they overflow, the scrolled-off edges
    /// fade behind a mask, the wheel scrolls sideways and Left/Right move focus between
    /// chips.</summary>
    public static ScrollViewer ChipRail(StackPanel chips)
    {
        var scroll = new ScrollViewer
        {
            Content = chips,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // How far the content can scroll, zero when the chips fit.
        double Overflow() => Math.Max(0, scroll.Extent.Width - scroll.Viewport.Width);
        void Mask()
        {
            // The 1-pixel tolerance ignores fractional offsets. With extent 800 and viewport 500,
            // overflow is 300: offset 0 fades only the right edge, 300 only the left, and 150
            // both.
            bool left = scroll.Offset.X > 1, right = scroll.Offset.X < Overflow() - 1;
            // A faded edge ramps from transparent to opaque over the outer tenth of the width,
            // while an unfaded edge stays at alpha 255; with neither edge hidden, the mask is
            // removed.
            scroll.OpacityMask = left || right
                ? new LinearGradientBrush
                {
                    StartPoint = new(0, 0, RelativeUnit.Relative), EndPoint = new(1, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(left ? (byte)0 : (byte)255, 0, 0, 0), 0),
                        new GradientStop(Colors.Black, 0.1), new GradientStop(Colors.Black, 0.9),
                        new GradientStop(Color.FromArgb(right ? (byte)0 : (byte)255, 0, 0, 0), 1),
                    },
                }
                : null;
        }
        // Both scrolling and resizing change which edges are cut off.
        scroll.ScrollChanged += (_, _) => Mask();
        scroll.SizeChanged += (_, _) => Mask();
        // Handled on the tunnel route, before the event reaches the chips, so bubbling handlers,
        // including the ScrollViewer's own vertical handling, don't see it.
        scroll.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            // The larger axis wins, so a plain vertical wheel scrolls sideways: a delta of -1
            // moves 60 pixels right, clamped to 0..overflow.
            double delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
            // When the chips fit, the event stays unhandled and can reach parents.
            if (delta == 0 || Overflow() <= 0) return;
            scroll.Offset = new Vector(Math.Clamp(scroll.Offset.X - delta * 60, 0, Overflow()), 0);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        chips.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Left or Key.Right) || e.Source is not Visual source) return;
            var shown = chips.Children.Where(c => c.IsVisible).ToList();
            // The source may be a control inside a chip; the ancestor check maps it to its chip,
            // and invisible chips are never targets.
            int index = shown.FindIndex(c => ReferenceEquals(c, source) || source.GetVisualAncestors().Contains(c));
            int next = index + (e.Key == Key.Right ? 1 : -1);
            // At either end, or when the key came from outside every chip, the key stays
            // unhandled.
            if (index < 0 || next < 0 || next >= shown.Count) return;
            shown[next].Focus(NavigationMethod.Directional);
            // Scrolling the chip into view raises ScrollChanged, which refreshes the mask.
            shown[next].BringIntoView();
            e.Handled = true;
        };
        return scroll;
    }
}
