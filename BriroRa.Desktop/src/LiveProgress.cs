/*
 * Draws a thin progress bar whose filled part is a star-sized grid column, and computes how far an
 * EPG entry has run at a given time. Of gives the elapsed fraction, and setting Fraction clamps it
 * and splits the star widths between the filled and remaining columns.
 */
using Avalonia.Controls;
using Avalonia.Media;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>The progress rule of a programme: a two-pixel track filled to the elapsed
/// fraction.</summary>
internal sealed class LiveProgress : Border
{
    private readonly ColumnDefinition _done = new(0, GridUnitType.Star);
    private readonly ColumnDefinition _rest = new(1, GridUnitType.Star);

    public LiveProgress(double width = double.NaN)
    {
        Name = "LiveProgress";
        Width = width; Height = 2; CornerRadius = new(1);
        ClipToBounds = true;
        Background = Ui.ProgressTrack;
        var bar = new Grid();
        bar.ColumnDefinitions.Add(_done); bar.ColumnDefinitions.Add(_rest);
        bar.Children.Add(new Border { Background = NavigationPreferences.NewDesign
            ? Accent.Fill(1) : Ui.ProgressFill });
        Child = bar;
    }

    public double Fraction
    {
        set
        {
            double f = Math.Clamp(value, 0, 1);
            // Star widths are proportional: 0.25 gives 0.25* and 0.75*, filling a quarter of the
            // width at any size.
            _done.Width = new(f, GridUnitType.Star);
            _rest.Width = new(1 - f, GridUnitType.Star);
        }
    }

    /// <summary>
    /// A 60-minute programme 15 minutes in gives 900/3600 = 0.25; times before the start or after
    /// the end clamp to 0 or 1.
    /// </summary>
    public static double Of(EpgEntry entry, DateTimeOffset now) =>
        Math.Clamp((now - entry.Start).TotalSeconds / (entry.End - entry.Start).TotalSeconds, 0, 1);
}
