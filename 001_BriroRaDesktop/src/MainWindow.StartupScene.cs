using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    private sealed class StartupSceneParts
    {
        public Canvas canvas;
        public Border sweep;
        public Border shade;
        public StartupScene scene;

        internal Border Place(Border element, double left, double top)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            canvas.Children.Add(element);
            return element;
        }

        internal Grid AddSparkle(double x, double y)
        {
            var sparkle = new Path
            {
                Data = SparkleShape,
                Fill = Brushes.White,
                Stretch = Stretch.Uniform,
                Width = 0,
                Height = 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var container = new Grid
            {
                Width = 48,
                Height = 48,
                IsHitTestVisible = false,
                Opacity = 0,
                Children =
                {
                    new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), BoxShadow = BoxShadows.Parse("0 0 16 4 #997FD8FF") },
                    sparkle
                }
            };
            Canvas.SetLeft(container, x - WallTilt);
            Canvas.SetTop(container, y - WallTilt);
            canvas.Children.Add(container);
            return container;
        }

        internal void ApplyBandMask(Task<Bitmap> task) => Dispatcher.UIThread.Post(() =>
        {
            // Result does not block here as long as the task has completed before it is posted,
            // which the caller must ensure.
            var bitmap = task.Result;
            if (bitmap == null)
                return;
            var mask = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
            sweep.OpacityMask = mask;
            sweep.IsVisible = Motion.Enabled;
            shade.OpacityMask = mask;
            // The shade is shown only before ignition; if the mask arrives after Ignite, the shade
            // must not reappear over the revealed logo.
            shade.IsVisible = Motion.Enabled && !scene.Ignited;
        });
    }

    private sealed class StartupLogoMotion
    {
        public Func<bool> showing;
        public StartupScene scene;
        public int width;

        internal void Later(int milliseconds, Action action) => DispatcherTimer.RunOnce(() =>
        {
            // Every delayed step checks that the splash is still the window content, so timers
            // firing after the splash is replaced do nothing.
            if (showing())
                action();
        }, TimeSpan.FromMilliseconds(milliseconds));

        internal Task Animate(Animatable target, int milliseconds, Easing easing,
            params (double cue, (AvaloniaProperty Property, object? Value)[] values)[] frames)
        {
            var animation = Frames(TimeSpan.FromMilliseconds(milliseconds), new IterationCount(1), PlaybackDirection.Normal, easing, frames);
            if (ReferenceEquals(target, scene.ShadeEdge))
                animation.FillMode = FillMode.Forward;
            return animation.RunAsync(target);
        }

        internal void Ignite()
        {
            // Set first so a band mask applied later keeps the shade hidden.
            scene.Ignited = true;
            var ease = new SplineEasing(.45, 0, .2, 1);
            if (scene.Shade.IsVisible)
            {
                // The shade edge slides in from fully off-canvas, width plus 180 px to the left,
                // to margin 0, uncovering the logo over 1.3 s.
                Animate(scene.ShadeEdge, 1300, ease,
                    (0, [(Layoutable.MarginProperty, new Thickness(-(width + 180d), 0, 0, 0))]),
                    (1, [(Layoutable.MarginProperty, new Thickness(0))]))
                    .ContinueWith(_ => Dispatcher.UIThread.Post(() => scene.Shade.IsVisible = false));
            }

            var startX = -270.0;
            // The band ends 90 px past the right edge, less its 180 px offset; with width 800 it
            // travels from -270 to 710.
            var endX = width + 90d - 180d;
            Animate(scene.IgnitionBand, 1300, ease,
                (0, [(Layoutable.MarginProperty, new Thickness(startX, 0, 0, 0))]),
                (1, [(Layoutable.MarginProperty, new Thickness(endX, 0, 0, 0))]));
        }

        internal void Flash()
        {
            Animate(scene.Flare, 1100, new CubicEaseOut(),
                (0, [(Visual.OpacityProperty, 0d), (Layoutable.WidthProperty, 160d)]),
                (0.22, [(Visual.OpacityProperty, 1d)]),
                (1, [(Visual.OpacityProperty, 0d), (Layoutable.WidthProperty, 1500d)]));
            // Set to 1 before animating so the glow keeps full opacity after the non-holding
            // animation finishes and reverts to this base value.
            scene.Glow.Opacity = 1;
            Animate(scene.Glow, 700, new CubicEaseOut(),
                (0, [(Visual.OpacityProperty, 0.2d)]),
                (1, [(Visual.OpacityProperty, 1d)]));
        }

        internal void LoopGlow()
        {
            // Alternate playback pulses the glow between 1 and 0.5 every 4.2 s with no jump at the
            // loop boundary.
            Motion.Loop(scene.Glow, Frames(TimeSpan.FromSeconds(4.2), IterationCount.Infinite, PlaybackDirection.Alternate,
                new SineEaseInOut(),
                (0, [(Visual.OpacityProperty, 1d)]),
                (1, [(Visual.OpacityProperty, 0.5d)])));
        }
    }

    private sealed class StartupStage
    {
        public Grid art;
        public Grid hud;
        public Grid line;
        public MainWindow owner;
        public Grid stage;
        public StartupScene scene;

        internal void Reveal()
        {
            art.Opacity = 1;
            art.RenderTransform = TransformOperations.Parse("scale(1)");
            hud.Opacity = 1;
            hud.RenderTransform = TransformOperations.Parse("translateY(0px)");
            line.Opacity = 1;
            // The 30 s zoom drift starts only after the 1.85 s entrance has settled.
            DispatcherTimer.RunOnce(StartDrift, TimeSpan.FromMilliseconds(1850));
            owner.AnimateStartupLogo(scene, IsShowing);
        }

        internal void StartDrift()
        {
            // The splash may already be gone when the timer fires; no transition is added to a
            // detached stage.
            if (!ReferenceEquals(owner.Content, stage))
                return;
            art.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromSeconds(30),
                    Easing = new SineEaseOut()
                }
            };
            // Assigned after Transitions are set so the change to 1.045 animates instead of
            // jumping.
            art.RenderTransform = TransformOperations.Parse("scale(1.045)");
        }

        internal bool IsShowing() => ReferenceEquals(owner.Content, stage);

        internal void OnStageAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // One-shot handler: removes itself so re-attaching the stage does not replay the
            // reveal.
            stage.AttachedToVisualTree -= OnStageAttached;
            // Posted at render priority so the first frame is laid out before opacity and
            // transforms change, letting any transitions start from the initial state.
            Dispatcher.UIThread.Post(Reveal, DispatcherPriority.Render);
        }

        internal void OnClockTick(object sender, EventArgs e)
        {
            if (!ReferenceEquals(owner.Content, stage))
            {
                // The clock stops itself once the splash is replaced, so per-frame work does not
                // outlive the stage.
                owner._startupClock?.Stop();
                return;
            }
            owner.StartupFrame();
        }
    }

    private sealed class StartupArtFit
    {
        public Border fit;

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var (x, y, scale) = StartupArtPlacement(e.NewSize);
            Canvas.SetLeft(fit, x);
            Canvas.SetTop(fit, y);
            fit.RenderTransform = new ScaleTransform(scale, scale);
        }
    }
}
