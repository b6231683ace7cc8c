using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Styling;

namespace BriroRa.Desktop;

/// <summary>The translucent surfaces: "glass" buttons let what lies behind them show through, with
/// a hairline rim, and brighten under the pointer.</summary>
internal static class Glass
{
    /// <summary>Adds the glass styles to the application, once it has loaded its theme.</summary>
    public static void Initialize()
    {
        if (Application.Current is not { } app) return;
        Func<Selector?, Selector> glass = s => s.OfType<Button>().Class("glass");
        app.Styles.Add(new Style(s => glass(s))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Ui.GlassFill),
                new Setter(Button.BorderBrushProperty, Ui.Hairline),
                new Setter(Button.BorderThicknessProperty, new Thickness(1)),
                new Setter(Button.ForegroundProperty, Ui.TextPrimary),
            },
        });
        // The theme paints hover and press on the template's presenter, so these states do too.
        foreach (var (state, fill) in new[] { (":pointerover", "#38FFFFFF"), (":pressed", "#1AFFFFFF") })
            app.Styles.Add(new Style(s => glass(s).Class(state).Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush.Parse(fill)) },
            });
    }
}
