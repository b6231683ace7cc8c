/*
 * Builds and drives the classic startup screen: a full-size artwork scene under a darkening
 * gradient, a two-pixel progress line with a glowing comet head and step ticks, and a bottom HUD
 * with chapter labels, status words and a large percentage. ShowStartup either hands off to the
 * new-design wall, updates an existing startup page in place, or rebuilds the whole stage, resets
 * the shared startup fields and starts a 16 ms render timer that eases the displayed value toward
 * the reported one. StartupProgress is the lighter update path. Keyframes builds the looping
 * two-frame animations that make the comet pulse.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Path = Avalonia.Controls.Shapes.Path;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private void ShowStartup(string step, double progress = 0)
    {
        // With the new design on, the wall variant handles the call and none of the fields below
        // are touched.
        if (NavigationPreferences.NewDesign) { ShowStartupWall(step, progress); return; }

        // Reuse path: only when the window already shows the grid named StartupPage and the words
        // panel and fill from an earlier build still exist. Repeated calls then just update
        // progress, without rebuilding or replaying the entrance animations.
        if (Content is Grid existing
            && existing.Name == "StartupPage"
            && _startupWords is not null
            && _startupFill is not null
        ) { StartupProgress(step, progress); return; }
        // Clear state left by the wall variant or an earlier run before StartupStatus runs below;
        // -1 lies below every valid chapter index.
        _wall = null;
        _startupChapterIndex = -1;
        _startupFinished = null;
        _startupChapterNumber = Ui.Text("", 11d, Ui.TextPrimary, FontWeight.SemiBold);
        _startupChapterNumber.LetterSpacing = 1.8;
        _startupChapter = Ui.Text("", 11d, Ui.TextTertiary, FontWeight.SemiBold);
        _startupChapter.LetterSpacing = 1.8;
        var meta = Ui.Row(10, _startupChapterNumber, new Border
        {
            Width = 18,
            Height = 1,
            Background = Ui.Hairline,
            VerticalAlignment = VerticalAlignment.Center,
        }, _startupChapter);
        meta.Margin = new Thickness(0, 0, 0, 12);
        // The fixed 20×20 box with Stretch.None keeps the check geometry at its own coordinates;
        // the check starts hidden.
        _startupCheck = new Path
        {
            Data = Geometry.Parse("M4,10.5 L8,14.5 L16,5.5"),
            Width = 20,
            Height = 20,
            Stretch = Stretch.None,
            Margin = new Thickness(0, 0, 10, 0),
            Stroke = Ui.Action,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            StrokeDashArray = [10, 10],
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Status words sit in a wrap panel in column 1, beside the Auto-sized check column, so a
        // long status wraps instead of pushing the percentage aside.
        _startupWords = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var verdict = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            MinHeight = 26,
        };
        verdict.Children.Add(_startupCheck);
        Grid.SetColumn(_startupWords, 1);
        verdict.Children.Add(_startupWords);
        _startupPercent = Ui.Text("0", 64d, Ui.TextPrimary, FontWeight.ExtraLight);
        _startupPercent.LetterSpacing = -2.5;
        _startupPercent.TextWrapping = TextWrapping.NoWrap;
        // Tabular figures give every digit the same width, so the large number does not jitter as
        // it counts; NoWrap keeps "100" on one line.
        _startupPercent.FontFeatures = [FontFeature.Parse("tnum")];
        var percentUnit = Ui.Text("%", 18d, Ui.TextTertiary);
        percentUnit.VerticalAlignment = VerticalAlignment.Top;
        percentUnit.Margin = new Thickness(4, 12, 0, 0);
        var percent = Ui.Row(0, _startupPercent, percentUnit);
        percent.VerticalAlignment = VerticalAlignment.Bottom;
        var left = Ui.Stack(0, meta, verdict);
        left.VerticalAlignment = VerticalAlignment.Bottom;
        // The left column takes the remaining width and the percentage column sizes to its
        // content; the 58 px bottom margin keeps the HUD clear of the line at the bottom edge.
        var hud = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 48,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(72, 0, 72, 58),
        };
        _startupHud = hud;
        hud.Children.Add(left);
        Grid.SetColumn(percent, 1);
        hud.Children.Add(percent);
        var line = StartupCometLine();
        var scene = StartupArtwork();
        var art = scene.Art;
        // Children are added in z-order: artwork, then a non-interactive gradient that stays
        // transparent down to 56% of the height and is fully opaque at the bottom, then the line,
        // then the HUD. The name is what the reuse check matches.
        var stage = new Grid { Name = "StartupPage", ClipToBounds = true, Background = Ui.Canvas };
        stage.Children.Add(scene.Root);
        stage.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = Ui.Gradient(false,
                ("#000B0B0F", 0d), ("#000B0B0F", .56), ("#B80B0B0F", .8), ("#FF0B0B0F", 1d)),
        });
        stage.Children.Add(line);
        stage.Children.Add(hud);
        Content = stage;
        // Target and displayed value start equal, so the first frame shows the initial progress
        // without easing up from zero.
        _startupValue = _startupShown = progress;
        _startupUpdatedAt = _startupFrameAt = Environment.TickCount64;
        StartupStatus(step);
        PaintStartupProgress();
        // Without motion there are no entrance transitions and no timer; StartupProgress then
        // paints each update directly.
        if (!Motion.Enabled) return;
        // Entrance start state: the art is invisible and zoomed to 107%. The transitions carry it
        // to the final values that the reveal sets.
        art.Opacity = 0;
        art.RenderTransform = TransformOperations.Parse("scale(1.07)");
        art.Transitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(1100),
                Easing = new CubicEaseOut(),
            },
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(1800),
                Easing = StartupOut,
            },
        ];
        // The HUD rises from 18 px lower and fades in after a 450 ms delay, so it follows the
        // artwork's fade.
        hud.Opacity = 0;
        hud.RenderTransform = TransformOperations.Parse("translateY(18px)");
        hud.Transitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(700),
                Delay = TimeSpan.FromMilliseconds(450),
                Easing = new CubicEaseOut(),
            },
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(800),
                Delay = TimeSpan.FromMilliseconds(450),
                Easing = StartupOut,
            },
        ];
        // The line fades in after 350 ms, between the artwork and the HUD.
        line.Opacity = 0;
        line.Transitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(900),
                Delay = TimeSpan.FromMilliseconds(350),
                Easing = new CubicEaseOut(),
            },
        ];
        // Transitions fire only on a property change after the element is live. The final values
        // are therefore posted at Render priority: immediately if the stage is already attached,
        // otherwise once it attaches. Setting them synchronously here would skip the animation.
        // The reveal also starts the slow zoom drift and lights the logo.
        var reveal = new StartupStage { art = art, hud = hud, line = line, owner = this, stage = stage, scene = scene };
        if (stage.IsAttachedToVisualTree()) Dispatcher.UIThread.Post(reveal.Reveal, DispatcherPriority.Render);
        else stage.AttachedToVisualTree += reveal.OnStageAttached;
        // Stop any previous clock so two timers never ease the same fields.
        _startupClock?.Stop();
        // Every 16 ms at Render priority the shown value closes 10% of the gap to the target,
        // which is capped at 100. From 40 toward 60 it goes 42, then 43.8, and so on, snapping
        // once the gap is .05 or less.
        _startupClock = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) =>
        {
            PaintStartupProgress();
            double from = _startupShown;
            // A target below the shown value gives a negative gap, which is at most .05, so
            // decreases snap at once instead of easing.
            _startupShown += (_startupValue > 100 ? 100 : _startupValue) - _startupShown <= .05
                ? (_startupValue > 100 ? 100 : _startupValue) - _startupShown
                : ((_startupValue > 100 ? 100 : _startupValue) - _startupShown) * .1;
            double target = _startupValue > 100 ? 100 : _startupValue;
            // Clamp so rounding can never carry the shown value past the target.
            if (_startupShown >= target) _startupShown = target;
            // The paint at the start of the tick used the old value, so paint again when the
            // whole-number part changes and the percentage digit updates in the same frame.
            if (Math.Floor(from) != Math.Floor(_startupShown)) PaintStartupProgress();
        });
        _startupClock.Start();
    }

    private Grid StartupCometLine()
    {
        // Builds the bottom progress line: a fill that grows from the left, a comet head riding
        // the fill's right edge, step ticks and a full-width flash. The last three share one
        // canvas.
        _startupLine = new Grid
        {
            Height = 2,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = StartupLineRest,
            IsHitTestVisible = false,
        };
        // The fill starts empty at width 0 and is left-aligned, so a wider fill grows rightward.
        _startupFill = new Panel
        {
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Ui.Gradient(true, ("#00FFFFFF", 0d), ("#4DFFFFFF", .55), ("#F5FFFFFF", 1d)),
        };
        var auraBrush = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.Parse("#2B8CBEFF"), 0),
                new GradientStop(Color.Parse("#008CBEFF"), 1),
            },
        };
        // Negative offsets of half its size centre the aura on the head's origin; the comet and
        // the core use the same centring.
        var aura = new Border { Width = 640, Height = 300, Background = auraBrush };
        Canvas.SetLeft(aura, -320);
        Canvas.SetTop(aura, -150);
        var comet = new Border
        {
            Width = 340,
            Height = 2,
            CornerRadius = new CornerRadius(1),
            Background = Ui.Gradient(true, ("#00BEE1FF", 0d), ("#D9BEE1FF", .5), ("#00BEE1FF", 1d)),
        };
        Canvas.SetLeft(comet, -170);
        Canvas.SetTop(comet, -1);
        _startupCore = new Border
        {
            Width = 6,
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = Ui.Action,
            BoxShadow = BoxShadows.Parse("0 0 10 2 #F2FFFFFF, 0 0 36 9 #7396C8FF"),
        };
        Canvas.SetLeft(_startupCore, -3);
        Canvas.SetTop(_startupCore, -3);
        // A zero-size canvas pinned to the fill's right edge and centred vertically, so the aura,
        // comet and core travel with the end of the fill.
        _startupHead = new Canvas { Width = 0, Height = 0, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        _startupHead.Children.Add(aura);
        _startupHead.Children.Add(comet);
        _startupHead.Children.Add(_startupCore);
        _startupFill.Children.Add(_startupHead);
        // The list is a field reused across rebuilds. Stale ticks would raise its count, and the
        // resize handler would then index past StartupStepStarts.
        _startupTicks.Clear();
        _startupMarks = new Canvas();
        // One tick per step start except the first, so ticks mark boundaries between steps; tick i
        // belongs to StartupStepStarts[i + 1].
        foreach (double start in StartupStepStarts.Skip(1))
        {
            var tick = new Border { Width = 1, Height = 6, Background = StartupTickRest };
            // A bottom offset equal to the line's height places each tick above the line rather
            // than on it.
            Canvas.SetBottom(tick, 2);
            _startupTicks.Add(tick);
            _startupMarks.Children.Add(tick);
        }
        // The flash starts invisible and collapsed to zero horizontal scale; its width follows the
        // line in the resize handler.
        _startupFlash = new Border
        {
            Height = 4,
            Opacity = 0,
            RenderTransform = new ScaleTransform(0, 1),
            Background = Ui.Gradient(true,
                ("#00FFFFFF", 0d), ("#FFFFFFFF", .3), ("#FFFFFFFF", .7), ("#00FFFFFF", 1d)),
            BoxShadow = BoxShadows.Parse("0 0 24 0 #CCC8E6FF"),
        };
        Canvas.SetTop(_startupFlash, -1);
        _startupMarks.Children.Add(_startupFlash);
        _startupLine.Children.Add(_startupFill);
        _startupLine.Children.Add(_startupMarks);
        _startupLine.SizeChanged += (_, e) =>
        {
            // Tick x is width times the step's start percent over 100, rounded for a crisp
            // one-pixel mark: at width 1200 a step starting at 25 lands at 300.
            for (int i = 0; i < _startupTicks.Count; i++)
                Canvas.SetLeft(_startupTicks[i],
                    Math.Round(e.NewSize.Width * StartupStepStarts[i + 1] / 100));
            _startupFlash.Width = e.NewSize.Width;
            // Repaint because the fill's pixel width depends on the line width.
            PaintStartupProgress();
        };
        if (Motion.Enabled)
        {
            // The core pulses between full and .55 opacity over 800 ms, and the comet between .7
            // and full over 1200 ms. Alternate playback makes both ease back and forth without a
            // jump.
            Motion.Loop(_startupCore, Keyframes(TimeSpan.FromMilliseconds(800),
                Visual.OpacityProperty, 1d, .55, new SineEaseInOut(), true));
            Motion.Loop(comet, Keyframes(TimeSpan.FromMilliseconds(1200),
                Visual.OpacityProperty, .7, 1d, new SineEaseInOut(), true));
            // These transitions make later changes animate: line background, head opacity, and
            // tick height and colour. BackEaseOut gives tick height a slight overshoot.
            _startupLine.Transitions =
            [
                new BrushTransition
                {
                    Property = Panel.BackgroundProperty,
                    Duration = TimeSpan.FromMilliseconds(800),
                    Delay = TimeSpan.FromMilliseconds(300),
                },
            ];
            _startupHead.Transitions =
            [
                new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(600),
                    Delay = TimeSpan.FromMilliseconds(350),
                },
            ];
            foreach (var tick in _startupTicks)
                tick.Transitions =
                [
                    new DoubleTransition
                    {
                        Property = Layoutable.HeightProperty,
                        Duration = TimeSpan.FromMilliseconds(400),
                        Easing = new BackEaseOut(),
                    },
                    new BrushTransition
                    {
                        Property = Border.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(400),
                    },
                ];
        }
        return _startupLine;
    }

    private static Avalonia.Animation.Animation Keyframes(TimeSpan duration, AvaloniaProperty property,
        object from, object to, Easing easing, bool alternate)
    {
        // Endless animation from the value at cue 0 to the value at cue 1; with alternate set,
        // each cycle plays back the other way.
        var animation = new Avalonia.Animation.Animation
        {
            Duration = duration,
            IterationCount = IterationCount.Infinite,
            Easing = easing,
            PlaybackDirection = alternate
                ? PlaybackDirection.Alternate
                : PlaybackDirection.Normal,
        };
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0d),
            Setters = { new Setter(property, from) },
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1d),
            Setters = { new Setter(property, to) },
        });
        return animation;
    }

    private void StartupProgress(string step, double value = 0)
    {
        // Status is rebuilt only when the step text changes, and the timestamp moves only when the
        // value does, so repeating the same value leaves both alone.
        if (_startupStep != step) StartupStatus(step);
        if (value != _startupValue)
        {
            _startupValue = value;
            _startupUpdatedAt = Environment.TickCount64;
        }
        // The pattern also matches a null clock. With no running timer nothing would ease, so the
        // shown value jumps straight to the target and is painted now.
        if (!Motion.Enabled || _startupClock is not { IsEnabled: true })
        {
            _startupShown = value;
            PaintStartupProgress();
        }
    }
}
