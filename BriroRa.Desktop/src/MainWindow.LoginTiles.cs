/*
 * Builds the circular tiles of the login screen and the error banner beneath them. WhoTile stacks
 * a glow layer, a ring, the caller's centre control and an optional status control in one
 * 132-pixel grid, adds a title and subtitle, and wraps them in a button that lifts on hover when
 * motion is enabled. Busy depends on that layout: it finds the grid as the first child of the
 * tile's content and lays a spinning arc over it. FailurePill returns null or a bordered warning
 * row, and ControlMarks lets initializer-built controls take a style class inline.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.LogicalTree;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using System.Runtime.InteropServices;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    static Button WhoTile(string name, Control center, Control? status, string title,
        string subtitle, bool dashed = false)
    {
        // When dashed is true the ring is drawn as 4-unit dashes with 3-unit gaps; otherwise it is
        // solid.
        var ring = new Ellipse
        {
            Width = 132, Height = 132, StrokeThickness = 3,
            Stroke = Brush.Parse("#2AFFFFFF"),
            StrokeDashArray = dashed ? [4, 3] : null,
        }.Class("who-ring");
        // The glow starts fully transparent, so it stays invisible until its opacity is raised.
        var glow = new Border
        {
            Width = 132, Height = 132, CornerRadius = new CornerRadius(66), Opacity = 0,
            BoxShadow = Accent.Glow(0.55, 50, 18),
            Background = Brush.Parse("#01000000"),
        }.Class("who-glow");
        if (Motion.Enabled)
        {
            glow.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) }];
            ring.Transitions = [new BrushTransition
                { Property = Shape.StrokeProperty, Duration = TimeSpan.FromMilliseconds(250) }];
        }

        // Grid children overlap and paint in the order they are added, so the centre sits above
        // the ring and glow, and the status control, when given, sits above everything.
        var circle = new Grid { Width = 132, Height = 132, HorizontalAlignment = HorizontalAlignment.Center };
        circle.Children.Add(glow);
        circle.Children.Add(ring);
        circle.Children.Add(center);
        center.HorizontalAlignment = HorizontalAlignment.Center;
        center.VerticalAlignment = VerticalAlignment.Center;
        if (status is not null)
            circle.Children.Add(status);

        var caption = Ui.Text(title, 17, Ui.TextPrimary, FontWeight.SemiBold);
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.TextAlignment = TextAlignment.Center;
        var sub = Ui.Text(subtitle, 12.5, Brush.Parse("#8C91A1"));
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        sub.TextAlignment = TextAlignment.Center;

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(circle);
        content.Children.Add(caption);
        content.Children.Add(sub);
        var tile = new Button
        {
            Name = name,
            Width = 160,
            Content = content,
            Padding = new Thickness(0, 8),
            MinHeight = 0,
            RenderTransformOrigin = RelativePoint.Center,
        }.Class("who-tile");
        if (Motion.Enabled)
        {
            // The lift and its return both ease over 300 ms, because this transition animates
            // every change to RenderTransform.
            tile.Transitions = [new TransformOperationsTransition
                { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(300), Easing = StartupOut }];
            // Move on the pointer's own enter/exit events rather than relying
            // on `:pointerover` alone.
            tile.PointerEntered += (_, _) =>
                tile.RenderTransform = TransformOperations.Parse("translateY(-6px)");
            tile.PointerExited += (_, _) =>
                tile.RenderTransform = TransformOperations.Parse("none");
        }
        return tile;
    }

    static void Busy(Button tile)
    {
        // Any tile whose content is not a StackPanel with a Grid as its first child is left
        // unchanged.
        if (tile.Content is not StackPanel { Children.Count: >= 1 } content
            || content.Children[0] is not Grid circle)
            return;
        // StartAngle -90 begins the arc at the top of the circle, and the 110-degree sweep covers
        // just under a third of it. Because it ignores hit testing, the tile still receives clicks
        // through it.
        Arc arc = new()
        {
            Width = 132, Height = 132, StartAngle = -90, SweepAngle = 110,
            StrokeThickness = 3, StrokeLineCap = PenLineCap.Round,
            Stroke = Accent.Fill(), IsHitTestVisible = false,
        };
        circle.Children.Add(arc);
        var spinner = new SpinnerArc { arc = arc };
        // With motion disabled, the arc stays as a still segment.
        if (!Motion.Enabled)
            return;
        // Spinning begins only once the arc is in the visual tree. The start is posted at Render
        // priority instead of being called directly.
        if (arc.IsAttachedToVisualTree())
            Dispatcher.UIThread.Post(() => spinner.StartSpin(), DispatcherPriority.Render);
        else
            arc.AttachedToVisualTree += (_, _) =>
                Dispatcher.UIThread.Post(() => spinner.StartSpin(), DispatcherPriority.Render);
    }

    static Control? FailurePill(string? failure)
    {
        // A null failure yields no control, so callers can add the result only when it is present.
        if (failure is null)
            return null;
        // Long messages wrap at 620 pixels instead of widening the banner.
        var message = Ui.Text(failure, 13.5, Brush.Parse("#FFB3BD"));
        message.TextWrapping = TextWrapping.Wrap;
        message.MaxWidth = 620;
        return new Border
        {
            Name = "LoginFailure",
            Child = Ui.Row(10, Ui.Icon("warning", Quiet.Bad, 16), message),
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brush.Parse("#1AFF6B7D"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush.Parse("#55FF6B7D"),
            Margin = new Thickness(0, 14, 0, 0),
            [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite,
        };
    }
}

/// <summary>Fluent helpers for controls built in object initializers.</summary>
internal static class ControlMarks
{
    /// <summary>
    /// Adds the class and returns the same control, so the call can follow an object initializer
    /// and the expression keeps its original type.
    /// </summary>
    public static T Class<T>(this T control, string name) where T : StyledElement
    {
        control.Classes.Add(name);
        return control;
    }

    public static TextBlock Muted(this TextBlock text)
    {
        text.Foreground = Ui.TextTertiary;
        return text;
    }
}
