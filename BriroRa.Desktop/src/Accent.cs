using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;

namespace BriroRa.Desktop;

/// <summary>
/// The new design's accent colour: the palettes to choose from, the chosen one
/// (<see cref="NavigationPreferences.AccentId"/>), and the fills, glows, rims and washes made
/// from it. Every brush is made on request, so a surface rebuilt after a new choice takes it up.
/// </summary>
internal static class Accent
{
    public sealed record Palette(string Id, string German, string English, Color Light, Color Main, Color Deep)
    {
        public string Name => L.T(German, English);
    }

    public static readonly IReadOnlyList<Palette> All =
    [
        new("violet", "Violett", "Violet", Parse("#B9A6FF"), Parse("#8B5CF6"), Parse("#5B2FC9")),
        new("blue", "Blau", "Blue", Parse("#9CC9FF"), Parse("#3B82F6"), Parse("#1D4ED8")),
        new("teal", "Türkis", "Teal", Parse("#8EF0DC"), Parse("#14B8A6"), Parse("#0F766E")),
        new("rose", "Rosé", "Rose", Parse("#FFA3C0"), Parse("#F43F5E"), Parse("#BE123C")),
        new("amber", "Bernstein", "Amber", Parse("#FFD58A"), Parse("#F59E0B"), Parse("#B45309")),
    ];

    /// <summary>The chosen palette; an unknown id gives the first.</summary>
    public static Palette Current => All.FirstOrDefault(p => p.Id == NavigationPreferences.AccentId) ?? All[0];
    public static Color Main => Current.Main;
    public static Color Light => Current.Light;
    public static IBrush LightBrush => new SolidColorBrush(Light);

    static Color Parse(string value) => Avalonia.Media.Color.Parse(value);

    /// <summary>The colour at the given opacity (0..1), replacing its own alpha.</summary>
    public static Color With(Color color, double alpha) =>
        Avalonia.Media.Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

    /// <summary>The accent surface: light at the top left into the main colour.</summary>
    public static IBrush Fill(double opacity = 1) => Ui.Gradient(false, (With(Light, opacity), 0), (With(Main, opacity), 0.55), (With(Current.Deep, opacity), 1));

    /// <summary>A flat wash of the main colour.</summary>
    public static IBrush Tint(double alpha) => new SolidColorBrush(With(Main, alpha));

    /// <summary>An edge lit white at the top that turns to the accent below; strength scales both.</summary>
    public static IBrush Rim(double strength) => Ui.Gradient(false,
        (With(Colors.White, 0.22 * strength), 0), (With(Main, 0.30 * strength), 1));

    /// <summary>A soft halo of the main colour around a surface.</summary>
    public static BoxShadows Glow(double strength, double blur = 24, double spread = 0) =>
        new(new BoxShadow { Blur = blur, Spread = spread, Color = With(Main, strength) });

    /// <summary>A glow plus a thin light seam along the top, for lit controls.</summary>
    public static BoxShadows LitGlow(double strength, double blur) =>
        new(new BoxShadow { OffsetY = 1, IsInset = true, Color = With(Colors.White, 0.25) },
            [new BoxShadow { Blur = blur, Color = With(Main, strength) }]);

    /// <summary>An elliptic wash of the colour at the given alpha, centred at (x, y) with the given
    /// radii, all relative to the surface, fading out towards its rim.</summary>
    public static IBrush Radial(Color color, double alpha, double x, double y, double radiusX, double radiusY) => new RadialGradientBrush
    {
        Center = new RelativePoint(x, y, RelativeUnit.Relative),
        GradientOrigin = new RelativePoint(x, y, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(radiusX, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(radiusY, RelativeUnit.Relative),
        GradientStops = { new GradientStop(With(color, alpha), 0), new GradientStop(With(color, 0), 1) },
    };

    /// <summary>The new design's backdrop: the canvas lit by the accent from two corners.</summary>
    public static Control Aurora() => new Panel
    {
        IsHitTestVisible = false,
        Children =
        {
            new Border { Background = Ui.Canvas },
            new Border { Background = Radial(Main, 0.22, 0, 0, 0.9, 0.7) },
            new Border { Background = Radial(Current.Deep, 0.16, 1, 1, 0.8, 0.8) },
        },
    };

    /// <summary>Styles the template surface of the matched controls, in the given state (such as
    /// ":pointerover") or at rest; only the given brushes and shadow are set.</summary>
    public static void Skin(StyledElement host, Func<Selector?, Selector> selector, string? state = null,
        IBrush? background = null, IBrush? borderBrush = null, BoxShadows? boxShadow = null)
    {
        var style = new Style(s => (state is null ? selector(s) : selector(s).Class(state)).Template().OfType<ContentPresenter>());
        if (background is not null) style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, background));
        if (borderBrush is not null) style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, borderBrush));
        if (boxShadow is { } shadow) style.Setters.Add(new Setter(ContentPresenter.BoxShadowProperty, shadow));
        host.Styles.Add(style);
    }

    /// <summary>Sets a text property and the weight of the labels inside the matched controls.</summary>
    public static void Color(StyledElement host, Func<Selector?, Selector> selector, AvaloniaProperty property, IBrush value, FontWeight weight) =>
        host.Styles.Add(new Style(s => selector(s).Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(property, value), new Setter(TextBlock.FontWeightProperty, weight) },
        });

    /// <summary>The accent for a subtree: the theme's accent resources, so its standard controls
    /// take the colour, and the accent styles.</summary>
    public static void Attach(StyledElement host)
    {
        host.Resources["SystemAccentColor"] = Main;
        foreach (var step in new[] { "1", "2", "3" })
        {
            host.Resources["SystemAccentColorLight" + step] = Light;
            host.Resources["SystemAccentColorDark" + step] = Current.Deep;
        }
        host.Resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(Main);
        host.Resources["AccentFillColorSecondaryBrush"] = new SolidColorBrush(With(Main, 0.9));
        host.Resources["AccentFillColorTertiaryBrush"] = new SolidColorBrush(With(Main, 0.8));
        AttachStyles(host);
    }

    /// <summary>The segmented choices inside the host light up in the accent when chosen.</summary>
    public static void AttachStyles(StyledElement host)
    {
        foreach (var chosen in new Func<Selector?, Selector>[]
                 {
                     s => s.OfType<ToggleButton>().Class("segmented-choice").Class(":checked"),
                     s => s.OfType<Border>().Class("live-segments").Descendant().OfType<ToggleButton>().Class(":checked"),
                 })
        {
            Skin(host, chosen, null, Fill(), Brushes.Transparent, Glow(0.35, 12));
            Skin(host, chosen, ":pointerover", Fill(), Brushes.Transparent, Glow(0.5, 16));
            Skin(host, chosen, ":pressed", Fill(0.85), Brushes.Transparent);
            Color(host, chosen, TextBlock.ForegroundProperty, Brushes.White, FontWeight.SemiBold);
        }
    }
}
