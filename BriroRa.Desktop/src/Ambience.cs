using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BriroRa.Desktop;

/// <summary>
/// A page's ambient colour, taken from its artwork: the surfaces bound to it repaint whenever a
/// new picture sets it. It starts as the neutral canvas.
/// </summary>
internal sealed class Ambience
{
    public Color Color { get; private set; } = AmbientColor.Canvas;
    event Action<Color>? Changed;

    public void Set(Color color)
    {
        if (color == Color) return;
        Color = color;
        Changed?.Invoke(color);
    }

    /// <summary>Keeps a property of the target at the value made from the current colour.</summary>
    public void Bind(AvaloniaObject target, AvaloniaProperty property, Func<Color, object?> value)
    {
        target.SetValue(property, value(Color));
        Changed += color => target.SetValue(property, value(color));
    }

    /// <summary>A layer painted with the brush made from the current colour; it takes no input.</summary>
    public Border Layer(Func<Color, IBrush> brush)
    {
        var layer = new Border { IsHitTestVisible = false };
        Bind(layer, Border.BackgroundProperty, brush);
        return layer;
    }

    /// <summary>The colour at each stop's alpha, top to bottom or left to right.</summary>
    public static LinearGradientBrush Gradient(Color color, bool horizontal, params (byte alpha, double pos)[] stops) =>
        Ui.Gradient(horizontal, stops.Select(s => (Color.FromArgb(s.alpha, color.R, color.G, color.B), s.pos)).ToArray());

    /// <summary>Stops easing the alpha from one value to another between two positions on a
    /// cosine, so the fade has no visible edge.</summary>
    public static (byte alpha, double pos)[] Eased(byte from, byte to, double start, double end, int steps = 8)
    {
        var stops = new (byte, double)[steps + 1];
        for (var i = 0; i <= steps; i++)
        {
            var t = (double)i / steps;
            stops[i] = ((byte)Math.Round(from + (to - from) * (1 - Math.Cos(Math.PI * t)) / 2), start + (end - start) * t);
        }
        return stops;
    }
}
