using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Path = System.IO.Path;

namespace BriroRa.Desktop;

/// <summary>
/// The app's quiet chrome: soft resting fills that give held controls solid
/// hit areas and depth, a highlight for focused inputs, and restrained
/// signal colours.
/// </summary>
internal static class Quiet
{
    public static readonly IBrush Good = Brush.Parse("#3DDC97");

    public static readonly IBrush Warn = Brush.Parse("#FFC24D");

    public static readonly IBrush Bad = Brush.Parse("#FF6B7D");

    public static readonly IBrush Error = Brush.Parse("#FF9BA8");

    public static readonly IBrush Idle = Ui.TextTertiary;

    /// <summary>
    /// Low-alpha whites let the fills take on whatever background sits below them.
    /// </summary>
    public static readonly IBrush Rest = Brush.Parse("#0FFFFFFF");

    public static readonly IBrush Hover = Brush.Parse("#1FFFFFFF");

    /// <summary>
    /// Pressed is lighter than rest, so a press reads as a dip rather than a highlight.
    /// </summary>
    public static readonly IBrush Pressed = Brush.Parse("#0AFFFFFF");

    /// <summary>
    /// Gives a button its resting fill, hover fill and pressed fill.
    /// </summary>
    public static void Look(StyledElement owner, Func<Selector, Selector> selector,
        IBrush rest, IBrush hover)
    {
        // The base style sets the control's own background; hover and pressed fills go on the
        // template's ContentPresenter, which is what draws the fill in those states.
        owner.Styles.Add(new Style(s => selector(s))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, rest),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
            }
        });
        void State(string state, IBrush background)
        {
            owner.Styles.Add(new Style(s =>
                    selector(s).Class(state).Template().OfType<ContentPresenter>())
            { Setters = { new Setter(ContentPresenter.BackgroundProperty, background) } });
        }
        State(":pointerover", hover);
        State(":pressed", Pressed);
    }

    /// <summary>
    /// Inputs get the given fill, a hairline on hover and the action colour
    /// as their focus ring.
    /// </summary>
    public static void Inputs(StyledElement owner, IBrush fill)
    {
        // Targets the template's PART_BorderElement, since state visuals are drawn there, and the
        // fill is re-applied so theme state styles do not replace it.
        void State(string state, IBrush border)
        {
            owner.Styles.Add(new Style(s => s.OfType<TextBox>()
                .Class(state).Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, fill),
                    new Setter(Border.BorderBrushProperty, border)
                }
            });
        }
        // Transparent border at rest keeps border thickness unchanged, so hover and focus only
        // recolour it and the layout does not shift.
        owner.Styles.Add(new Style(s => s.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, fill),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TextBox.CaretBrushProperty, Ui.TextPrimary),
                new Setter(TextBox.SelectionBrushProperty, Brush.Parse("#59FFFFFF"))
            }
        });
        State(":pointerover", Ui.Hairline);
        // Added after hover, so a focused input under the pointer shows the focus colour.
        State(":focus", Ui.Action);
    }

    /// <summary>
    /// A round mark that says where the eye should land.
    /// </summary>
    public static Border Glyph(string icon, double size = 72, IBrush? background = null) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size / 2),
        Background = background ?? Ui.Surface,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = Ui.Icon(icon, Ui.TextSecondary, Math.Round(size * 0.4))
    };

    /// <summary>
    /// The three things an empty surface needs: what is there, why it is not,
    /// and whether the user can do something about it.
    /// </summary>
    public static StackPanel Empty(string icon, string title, string text, Button? action = null)
    {
        var copy = Ui.Stack(8,
            Ui.Text(title, 22, Ui.TextPrimary, FontWeight.SemiBold),
            Ui.Text(text, 15, Ui.TextSecondary));
        var panel = Ui.Stack(20, Glyph(icon), copy);
        // Caps line length so the explanation stays readable on wide windows.
        panel.MaxWidth = 560;
        panel.HorizontalAlignment = HorizontalAlignment.Left;
        if (action is not null)
        {
            // The action is left-aligned to match the text, rather than stretched across the
            // panel.
            action.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(action);
        }
        return panel;
    }

    /// <summary>
    /// Strip and row titles, once, styled, instead of a hand-set size and
    /// weight at every call site.
    /// </summary>
    public static TextBlock RowTitle(string text) => Ui.Text(text, 20, Ui.TextPrimary, FontWeight.SemiBold);
}
