using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace BriroRa.Desktop;

/// <summary>The row of a segmented control: its choices side by side, exactly one of them chosen.
/// Filling, the choices share the width evenly; otherwise each takes its own.</summary>
internal sealed class SegmentTrack : Grid
{
    public SegmentTrack(ToggleButton[] choices, bool fill)
    {
        ColumnSpacing = 2;
        for (var i = 0; i < choices.Length; i++)
        {
            var choice = choices[i];
            ColumnDefinitions.Add(new ColumnDefinition(fill ? GridLength.Star : GridLength.Auto));
            choice.HorizontalAlignment = HorizontalAlignment.Stretch;
            SetColumn(choice, i);
            Children.Add(choice);
            // A choice checked by a click or in code unchecks the others; the chosen one cannot be
            // unchecked by clicking it again.
            choice.IsCheckedChanged += (_, _) =>
            {
                if (choice.IsChecked == true)
                    foreach (var other in choices.Where(c => c != choice)) other.IsChecked = false;
                else if (!choices.Any(c => c.IsChecked == true))
                    choice.IsChecked = true;
            };
        }
    }
}
