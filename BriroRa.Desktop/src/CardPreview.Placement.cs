using Avalonia;
using Avalonia.Controls;

namespace BriroRa.Desktop;

internal sealed partial class CardPreview
{
    /// <summary>Centres the frame on the card it grew from, kept a gutter inside the area, and grows
    /// it from the card's centre.</summary>
    private void Place()
    {
        var height = _frame.Bounds.Height > 0 ? _frame.Bounds.Height : _frame.DesiredSize.Height;
        // Where the area is too small for the frame, it keeps to the area's top left.
        var left = Math.Clamp(_anchor.Center.X - Width / 2, _area.Left + Gutter, Math.Max(_area.Left + Gutter, _area.Right - Gutter - Width));
        var top = Math.Clamp(_anchor.Center.Y - height / 2, _area.Top + Gutter, Math.Max(_area.Top + Gutter, _area.Bottom - Gutter - height));
        Canvas.SetLeft(_frame, left);
        Canvas.SetTop(_frame, top);
        if (height > 0)
            _frame.RenderTransformOrigin = new RelativePoint(
                Math.Clamp((_anchor.Center.X - left) / Width, 0, 1), Math.Clamp((_anchor.Center.Y - top) / height, 0, 1), RelativeUnit.Relative);
    }
}
