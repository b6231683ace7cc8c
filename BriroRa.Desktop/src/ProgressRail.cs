using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BriroRa.Desktop;

// Elapsed/total filling a rail, named "ProgressRail".
internal static class ProgressRail
{
    /// A progress rail `height` tall holding `fraction` (0..1) in its left part.
    public static Grid Create(double fraction, double height, IBrush? fill = null)
    {
        // Column 0 holds the fill and column 1 the remainder; Set resizes them as star weights.
        var rail = new Grid { Name = "ProgressRail", Height = height, ColumnDefinitions = new("0*,1*") };
        var corners = new CornerRadius(height / 2);
        // The track spans both columns and sits beneath the fill, which stays in column 0.
        rail.Children.Add(new Border { CornerRadius = corners, Background = Ui.ProgressTrack }.Also(b => Grid.SetColumnSpan(b, 2)));
        rail.Children.Add(new Border { CornerRadius = corners, Background = fill ?? Ui.ProgressFill });
        Set(rail, fraction);
        return rail;
    }

    /// Repositions the fill without rebuilding the rail.
    public static void Set(Grid rail, double fraction)
    {
        var f = Math.Clamp(fraction, 0, 1);
        // Weights never reach zero: fraction 0 gives 0.0001 versus 1 and fraction 1 gives 1 versus
        // 0.0001, so neither column is left at zero weight.
        rail.ColumnDefinitions[0].Width = new GridLength(Math.Max(0.0001, f), GridUnitType.Star);
        rail.ColumnDefinitions[1].Width = new GridLength(Math.Max(0.0001, 1 - f), GridUnitType.Star);
    }
}
