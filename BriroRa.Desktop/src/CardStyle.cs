using Avalonia.Automation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace BriroRa.Desktop;

/// <summary>
/// The watch timeline's one card rhythm: corner radius, the ambience scrims, and the
/// progress rail, so every catalog takes its finish from here.
/// </summary>
internal static class CardStyle
{
    /// <summary>The corner radius of the poster cards.</summary>
    public const double PosterRadius = 8;
    /// <summary>The corner radius of the wide cards.</summary>
    public const double WideRadius = 10;
    /// <summary>The colour of a solid brush.</summary>
    public static Color ColorOf(IBrush brush) => ((ISolidColorBrush)brush).Color;

    /// <summary>
    /// The brush must be a solid colour brush; any other kind throws on the cast.
    /// </summary>
    public static LinearGradientBrush Scrim(IBrush color,
        params (byte alpha, double pos)[] stops) => Ambience.Gradient(ColorOf(color), false, stops);

    /// <summary>Watched so far, and how much. Two proportional columns rather than a
    /// measured width, so it resizes with its card for free.</summary>
    public static Border ProgressRail(double fraction, double height = 3)
    {
        // The filled border sits in the first column; the second column is the unwatched remainder
        // shown as the track background.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        grid.Children.Add(new Border { Background = Ui.ProgressFill });
        var rail = new Border
        {
            Name = "WatchRail",
            Height = height,
            MinHeight = height,
            CornerRadius = new CornerRadius(height / 2),
            ClipToBounds = true,
            Background = Ui.ProgressTrack,
            Child = grid
        };
        SetProgress(rail, fraction);
        return rail;
    }

    public static void SetProgress(Border rail, double fraction)
    {
        // Only rails built by ProgressRail work here: the child must be the two-column grid.
        var cols = ((Grid)rail.Child!).ColumnDefinitions;
        // Out-of-range fractions are clamped, so 1.4 shows a full rail and -0.2 an empty one; 0.25
        // gives star widths 0.25 and 0.75.
        var seen = Math.Clamp(fraction, 0, 1);
        cols[0].Width = new GridLength(seen, GridUnitType.Star);
        cols[1].Width = new GridLength(1 - seen, GridUnitType.Star);
    }

    /// <summary>The one round control face: the primary marks the default action a
    /// hover row offers, the rest sit glass.</summary>
    public static Button RoundAction(string icon, string label, bool primary, double size,
                                     Action action)
    {
        var round = new Button
        {
            Width = size,
            Height = size,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            // The glyph sits centred in the face rather than in a stretched content host.
            CornerRadius = new CornerRadius(size / 2),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The class is set before SetRoundIcon, which picks the glyph ink from it.
        round.Classes.Add(primary ? "primary" : "glass");
        SetRoundIcon(round, icon, label);
        // The click is marked handled so it does not also reach the card beneath the button.
        round.Click += (_, e) => { e.Handled = true; action(); };
        return round;
    }

    /// <summary>Sets the glyph, inked for the primary or the glass face, and names the
    /// control after its label for screen readers and the tooltip.</summary>
    public static void SetRoundIcon(Button round, string icon, string label)
    {
        // The glyph is 42 percent of the button width; a 40-wide button gets a 16.8 glyph.
        round.Content = Ui.Icon(icon, round.Classes.Contains("primary") ? Ui.OnAction : Ui.TextPrimary, round.Width * 0.42);
        AutomationProperties.SetName(round, label);
        ToolTip.SetTip(round, label);
    }

    /// <summary>Glass sits dark in both themes, so the plain per-theme ink stays legible.</summary>
    public static Border Tag(string text, double size = 10) => new()
    {
        Child = Ui.Text(text, size, Ui.TextPrimary, FontWeight.Bold),
        Background = Ui.GlassFill,
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(5, 1),
        VerticalAlignment = VerticalAlignment.Center
    };
}
