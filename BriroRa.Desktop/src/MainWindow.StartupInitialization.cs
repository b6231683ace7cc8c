/*
 * Removes the startup veil with a crossfade. FadeOut stops the veil taking input and fades and
 * enlarges it. At the same time the shell eases to normal scale and the chrome fades and slides
 * in. It then schedules Finish, which takes the veil off the stage, releases its bitmap and leaves
 * shell and chrome at full opacity with no transition or transform. Veil must be set before
 * FadeOut; frame, shell and chrome may be null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    private sealed class StartupVeil
    {
        public MainWindow owner;
        public Avalonia.Controls.Image veil;
        public RenderTargetBitmap frame;
        public Control shell;
        public Control chrome;

        internal void Finish()
        {
            owner._stage.Children.Remove(veil);
            // Source is cleared before the bitmap is disposed so the image no longer points at a
            // released frame; a null frame skips disposal.
            veil.Source = null;
            frame?.Dispose();
            foreach (var control in new[] { shell, chrome })
            {
                if (control != null)
                {
                    // Transitions go first so the transform and opacity resets apply at once
                    // instead of animating again.
                    control.Transitions = null;
                    control.RenderTransform = null;
                    control.Opacity = 1;
                }
            }
        }

        internal void FadeOut()
        {
            // Clicks pass through to the page beneath while the veil is still fading.
            veil.IsHitTestVisible = false;
            veil.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Avalonia.Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(820),
                    Delay = TimeSpan.FromMilliseconds(90),
                    Easing = new Avalonia.Animation.Easings.SplineEasing(.4, 0, .2, 1)
                },
                new Avalonia.Animation.TransformOperationsTransition
                {
                    Property = Avalonia.Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(1050),
                    Easing = new Avalonia.Animation.Easings.SplineEasing(.5, 0, .2, 1)
                }
            };
            // Assigning values after the transitions are attached starts them: opacity fades over
            // 820 ms after a 90 ms delay, and the scale grows to 1.1 over 1050 ms.
            veil.Opacity = 0;
            veil.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1.1)");
            if (shell != null)
            {
                shell.Transitions = new Avalonia.Animation.Transitions
                {
                    new Avalonia.Animation.TransformOperationsTransition
                    {
                        Property = Avalonia.Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(1200),
                        Delay = TimeSpan.FromMilliseconds(60),
                        Easing = StartupOut
                    }
                };
                // Whatever scale the shell had animates to scale(1) over 1200 ms after a 60 ms
                // delay.
                shell.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
            }
            if (chrome != null)
            {
                chrome.Transitions = new Avalonia.Animation.Transitions
                {
                    new Avalonia.Animation.DoubleTransition
                    {
                        Property = Avalonia.Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(600),
                        Delay = TimeSpan.FromMilliseconds(380),
                        Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                    },
                    new Avalonia.Animation.TransformOperationsTransition
                    {
                        Property = Avalonia.Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(700),
                        Delay = TimeSpan.FromMilliseconds(380),
                        Easing = StartupOut
                    }
                };
                chrome.Opacity = 1;
                // Both chrome transitions wait 380 ms, so it appears after the veil has started to
                // clear.
                chrome.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(0px)");
            }
            // 1300 ms outlasts every run started here: shell 60 + 1200 = 1260, chrome 380 + 700 =
            // 1080, veil 1050. Finish then removes the veil.
            Avalonia.Threading.DispatcherTimer.RunOnce(Finish, TimeSpan.FromMilliseconds(1300));
        }
    }
}
