/*
 * Lays the given toggle buttons side by side in a grid inside a rounded border so they read as one
 * segmented control. Each choice gets the `segmented-choice` class, and local text and icon
 * colours are removed so styles from the included SegmentedSelection.axaml can colour it. The new
 * design switches to a translucent fill, a hairline border and accent styles.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace BriroRa.Desktop;

internal static class SegmentedSelection
{
    public static Border Create(params ToggleButton[] choices)
    {
        var container = new Grid { ColumnSpacing = 2 };
        for (int index = 0; index < choices.Length; index++)
        {
            // Every column sizes to its content except the last, which takes the remaining width.
            container.ColumnDefinitions.Add(new ColumnDefinition(
                index == choices.Length - 1 ? GridLength.Star : GridLength.Auto));
            ToggleButton choice = choices[index];
            choice.Classes.Add("segmented-choice");
            choice.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A local value outranks style setters, so clearing local Foreground and Stroke lets
            // the segmented styles colour the text and icons.
            foreach (ILogical element in choice.GetLogicalDescendants())
            {
                if (element is TextBlock text)
                    text.ClearValue(TextBlock.ForegroundProperty);
                else if (element is Avalonia.Controls.Shapes.Path path)
                    path.ClearValue(Shape.StrokeProperty);
            }
            Grid.SetColumn(choice, index);
            container.Children.Add(choice);
        }
        var selection = new Border { Child = container, Padding = new(3), CornerRadius = new(19), Background = Ui.Surface };
        selection.Styles.Add(new StyleInclude(new Uri("avares://RALDEZA PLAY/")) { Source = new Uri("avares://RALDEZA PLAY/SegmentedSelection.axaml") });
        if (NavigationPreferences.NewDesign)
        {
            selection.Background = Brush.Parse("#12FFFFFF");
            selection.BorderThickness = new(1); selection.BorderBrush = Brush.Parse("#1FFFFFFF");
            Accent.AttachStyles(selection);
        }
        return selection;
    }
}
