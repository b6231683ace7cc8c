/*
 * Keeps the line pill's avatar in step with the pill. The initials come from the pill's name text,
 * and the ring takes the colour of the account expiry dot. Both are redrawn whenever that name
 * text or the dot's fill changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    private sealed class LinePillAvatar
    {
        public TextBlock initials;
        public MainWindow owner;
        public Ellipse ring;

        internal void Refresh()
        {
            initials.Text = ProviderProfiles.Initials(owner._linePillName.Text ?? "");
            var fill = owner._accountExpiryDot.Fill;
            // A solid dot fill other than the tertiary text brush is copied into a new brush so
            // the ring shows the expiry colour; the tertiary brush or any non-solid fill falls
            // back to Accent.With(Accent.Light, 0.55).
            ring.Stroke = fill is ISolidColorBrush solid && !ReferenceEquals(fill, Ui.TextTertiary)
                ? new SolidColorBrush(solid.Color)
                : new SolidColorBrush(Accent.With(Accent.Light, 0.55));
        }

        /// <summary>
        /// Property-change events fire for every property, so only a Text change redraws.
        /// </summary>
        internal void OnNameChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TextBlock.TextProperty)
                Refresh();
        }

        internal void OnDotChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Shape.FillProperty)
                Refresh();
        }
    }
}
