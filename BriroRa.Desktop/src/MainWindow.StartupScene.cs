/*
 * Builds and animates the startup splash. StartupArtwork puts the picture on a canvas, lays glow,
 * shade, ignition band and flare over the logo rectangle, and wraps the canvas in a host that
 * StartupArtFit scales to cover the viewport. Shade and band become visible only once LogoMask's
 * brightness mask arrives and ApplyBandMask sets it on the UI thread. StartupStage reveals the
 * scene on first attachment, then AnimateStartupLogo schedules ignition, flash and a looping glow,
 * each only while the stage is still the window's content, and a slow drift follows.
 */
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
using System.Runtime.InteropServices;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    /// <summary>The startup art and the light parts laid over its logo.</summary>
    private sealed class StartupScene
    {
        public required Grid Root { get; init; }
        public required Grid Art { get; init; }
        public required Border Shade { get; init; }
        public required Border ShadeEdge { get; init; }
        public required Border IgnitionBand { get; init; }
        public required Border Flare { get; init; }
        public required Border Glow { get; init; }
        public bool Ignited { get; set; }
    }

    /// <summary>The startup art as a cover over the page. The logo starts under a shade that the
    /// ignition sweeps away, with a band of light, a flare and a glow that keeps breathing.</summary>
    private StartupScene StartupArtwork()
    {
        var picture = Ui.StartupArt;
        // Without a picture the canvas still reaches the logo's right and bottom edges, so the
        // overlays fit.
        var size = picture?.Size ?? new Size(StartupLogo.Right, StartupLogo.Bottom);
        var canvas = new Canvas { Width = size.Width, Height = size.Height };
        canvas.Children.Add(new Image { Source = picture, Width = size.Width, Height = size.Height });
        double width = StartupLogo.Width, height = StartupLogo.Height;
        // The strip is 2w + 180 wide and shifted left by w + 180, so the w-wide shade shows only
        // its far, dark end. The gradient is clear up to (w + 90)/(2w + 180) and dark from (w +
        // 180)/(2w + 180), a 90 px soft edge. For w = 300 these stops fall at 0.5 and about 0.615.
        // Ignite slides the margin to 0, bringing the clear part into view.
        var edge = new Border
        {
            Width = 2 * width + 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-(width + 180), 0, 0, 0),
            Background = Ui.Gradient(true, ("#0007080C", 0), ("#0007080C", (width + 90) / (2 * width + 180)), ("#F207080C", (width + 180) / (2 * width + 180)), ("#F207080C", 1))
        };
        // The 180 px band starts at -270, fully left of the sweep border, until Ignite moves it
        // across.
        var band = new Border
        {
            Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-270, 0, 0, 0),
            Background = Ui.Gradient(true, ("#00FFFFFF", 0), ("#CCFFFFFF", 0.5), ("#00FFFFFF", 1))
        };
        // Both borders clip their strips to the logo rectangle and stay hidden until ApplyBandMask
        // gives them the mask.
        var parts = new StartupSceneParts
        {
            canvas = canvas,
            shade = new Border { Width = width, Height = height, ClipToBounds = true, IsVisible = false, Child = edge },
            sweep = new Border { Width = width, Height = height, ClipToBounds = true, IsVisible = false, Child = band },
        };
        // Canvas draws later children on top, so the glow is added first to sit under shade, sweep
        // and flare.
        var glow = parts.Place(new Border { Width = width, Height = height, Opacity = 0, CornerRadius = new CornerRadius(height / 2),
            BoxShadow = BoxShadows.Parse("0 0 90 10 #553FA9FF") }, StartupLogo.X, StartupLogo.Y);
        parts.Place(parts.shade, StartupLogo.X, StartupLogo.Y);
        parts.Place(parts.sweep, StartupLogo.X, StartupLogo.Y);
        // The 2 px flare's top sits on the logo's vertical centre.
        var flare = parts.Place(new Border { Width = 160, Height = 2, Opacity = 0, HorizontalAlignment = HorizontalAlignment.Center,
            Background = Ui.Gradient(true, ("#007FD8FF", 0), ("#FFFFFFFF", 0.5), ("#007FD8FF", 1)) }, StartupLogo.X, StartupLogo.Center.Y);
        var art = new Grid { ClipToBounds = true, RenderTransformOrigin = RelativePoint.Center };
        var host = new Canvas { Children = { new Border { Child = canvas, RenderTransformOrigin = RelativePoint.TopLeft } } };
        // A Canvas host leaves its child at the art's own size, and every host resize recomputes
        // position and scale.
        host.SizeChanged += new StartupArtFit { fit = (Border)host.Children[0] }.OnSizeChanged;
        art.Children.Add(host);
        var scene = new StartupScene { Root = new Grid { Children = { art } }, Art = art, Shade = parts.shade, ShadeEdge = edge, IgnitionBand = band, Flare = flare, Glow = glow };
        parts.scene = scene;
        // The shade waits for the logo's mask; without it the logo simply shows.
        StartupLogoMask.Value.ContinueWith(parts.ApplyBandMask, TaskContinuationOptions.OnlyOnRanToCompletion);
        return scene;
    }

    /// <summary>Cover placement of the startup art in the viewport: centred, scaled to fill.</summary>
    private static (double X, double Y, double Scale) StartupArtPlacement(Size viewport)
    {
        var art = Ui.StartupArt?.Size ?? new Size(StartupLogo.Right, StartupLogo.Bottom);
        // Max takes the larger factor so the art covers both sides and crops the other. For
        // 1920×1080 art in a 1000×1000 viewport, scale = max(0.521, 0.926) = 0.926, giving X =
        // (1000 − 1777.8)/2 ≈ −388.9 and Y = 0.
        var scale = Math.Max(viewport.Width / art.Width, viewport.Height / art.Height);
        return ((viewport.Width - art.Width * scale) / 2, (viewport.Height - art.Height * scale) / 2, scale);
    }

    /// <summary>Lights the logo once the art has settled: the shade sweeps off, a flare crosses
    /// it and its glow keeps breathing, each step only while the splash still shows.</summary>
    private void AnimateStartupLogo(StartupScene scene, Func<bool> showing)
    {
        // With motion off nothing is scheduled, and ApplyBandMask keeps shade and sweep hidden as
        // well.
        if (!Motion.Enabled) return;
        var motion = new StartupLogoMotion { showing = showing, scene = scene, width = StartupLogo.Width };
        // Ignition runs from 250 to 1550 ms and the flare starts at 1300. The glow loop starts at
        // 2000, as Flash's 700 ms fade-in ends.
        motion.Later(250, motion.Ignite);
        motion.Later(1300, motion.Flash);
        motion.Later(2000, motion.LoopGlow);
    }

    /// <summary>The logo's shape out of the startup art: its brightness becomes the mask's opacity.</summary>
    private static Bitmap LogoMask()
    {
        var art = Ui.StartupArt ?? throw new InvalidOperationException("Startup art missing.");
        var (width, height) = (StartupLogo.Width, StartupLogo.Height);
        // Four bytes per pixel, so a row is width × 4 bytes and the buffer holds just the logo
        // rectangle.
        var pixels = new byte[width * height * 4];
        // Pinned so CopyPixels can write through a raw address while the GC cannot move the array;
        // the handle is freed even if the copy throws.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { art.CopyPixels(StartupLogo, pin.AddrOfPinnedObject(), pixels.Length, width * 4); }
        finally { pin.Free(); }
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // The largest of the first three bytes becomes alpha and the colour turns white, so
            // dark pixels vanish and bright ones stay. A pixel of 40, 200, 120 gives alpha 200.
            var light = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
            pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
            pixels[i + 3] = light;
        }
        // Unpremultiplied alpha matches the buffer, whose colour bytes are 255 whatever the alpha.
        var mask = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul);
        using (var target = mask.Lock())
            for (var row = 0; row < height; row++)
                Marshal.Copy(pixels, row * width * 4, target.Address + row * target.RowBytes, width * 4);
        return mask;
    }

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

        /// <summary>
        /// Centres a 48×48 container on (x, y), hence the 24 offsets. It starts transparent with a
        /// zero-size path, so nothing shows until those values change.
        /// </summary>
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
            Canvas.SetLeft(container, x - 24);
            Canvas.SetTop(container, y - 24);
            canvas.Children.Add(container);
            return container;
        }

        internal void ApplyBandMask(Task<Bitmap> task) => Dispatcher.UIThread.Post(() =>
        {
            // Result does not block, since the continuation runs only after the task completed
            // successfully.
            var bitmap = task.Result;
            if (bitmap == null)
                return;
            var mask = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
            sweep.OpacityMask = mask;
            sweep.IsVisible = Motion.Enabled;
            shade.OpacityMask = mask;
            // If Ignite already ran, showing the shade now would leave it unswept over the logo,
            // so it stays hidden.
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
            if (showing())
                action();
        }, TimeSpan.FromMilliseconds(milliseconds));

        internal Task Animate(Animatable target, int milliseconds, Easing easing,
            params (double cue, (AvaloniaProperty Property, object? Value)[] values)[] frames)
        {
            var animation = Frames(TimeSpan.FromMilliseconds(milliseconds), new IterationCount(1), PlaybackDirection.Normal, easing, frames);
            // Only the shade edge keeps its end value: Forward holds its margin at 0 until the
            // shade is hidden. The other targets fall back to their local values, such as the band
            // off to the left and the flare at opacity 0.
            if (ReferenceEquals(target, scene.ShadeEdge))
                animation.FillMode = FillMode.Forward;
            return animation.RunAsync(target);
        }

        internal void Ignite()
        {
            scene.Ignited = true;
            var ease = new SplineEasing(.45, 0, .2, 1);
            // If the mask has not arrived the shade is hidden and there is nothing to sweep;
            // Ignited tells ApplyBandMask to keep it so.
            if (scene.Shade.IsVisible)
            {
                // Once the sweep finishes the shade is hidden through a UI-thread post, since the
                // task continuation may run elsewhere.
                Animate(scene.ShadeEdge, 1300, ease,
                    (0, [(Layoutable.MarginProperty, new Thickness(-(width + 180d), 0, 0, 0))]),
                    (1, [(Layoutable.MarginProperty, new Thickness(0))]))
                    .ContinueWith(_ => Dispatcher.UIThread.Post(() => scene.Shade.IsVisible = false));
            }

            var startX = -270.0;
            // The band ends at w − 90, so its right edge lands 90 px past the shade's. For w = 300
            // it moves from −270 to 210.
            var endX = width + 90d - 180d;
            Animate(scene.IgnitionBand, 1300, ease,
                (0, [(Layoutable.MarginProperty, new Thickness(startX, 0, 0, 0))]),
                (1, [(Layoutable.MarginProperty, new Thickness(endX, 0, 0, 0))]));
        }

        internal void Flash()
        {
            // Opacity peaks at 22% of 1100 ms, about 242 ms, while the flare widens from 160 to
            // 1500 px and fades.
            Animate(scene.Flare, 1100, new CubicEaseOut(),
                (0, [(Visual.OpacityProperty, 0d), (Layoutable.WidthProperty, 160d)]),
                (0.22, [(Visual.OpacityProperty, 1d)]),
                (1, [(Visual.OpacityProperty, 0d), (Layoutable.WidthProperty, 1500d)]));
            // The local value is set to 1 so the glow stays lit once the fade-in stops holding its
            // values.
            scene.Glow.Opacity = 1;
            Animate(scene.Glow, 700, new CubicEaseOut(),
                (0, [(Visual.OpacityProperty, 0.2d)]),
                (1, [(Visual.OpacityProperty, 1d)]));
        }

        internal void LoopGlow()
        {
            // Alternate with infinite iterations swings opacity between 1 and 0.5 over 4.2 s each
            // way.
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
            // Art, hud and line jump to their shown values; any transitions they already carry
            // turn this into an entrance.
            art.Opacity = 1;
            art.RenderTransform = TransformOperations.Parse("scale(1)");
            hud.Opacity = 1;
            hud.RenderTransform = TransformOperations.Parse("translateY(0px)");
            line.Opacity = 1;
            // The drift begins 1850 ms later, and only if the stage still shows then.
            DispatcherTimer.RunOnce(StartDrift, TimeSpan.FromMilliseconds(1850));
            owner.AnimateStartupLogo(scene, IsShowing);
        }

        internal void StartDrift()
        {
            // Rechecked because the window may have moved on during the delay.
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
            art.RenderTransform = TransformOperations.Parse("scale(1.045)");
        }

        internal bool IsShowing() => ReferenceEquals(owner.Content, stage);

        internal void OnStageAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribing first limits the reveal to the first attachment.
            stage.AttachedToVisualTree -= OnStageAttached;
            // Posted rather than run inline, so the reveal happens after this handler returns, at
            // Render priority.
            Dispatcher.UIThread.Post(Reveal, DispatcherPriority.Render);
        }

        internal void OnClockTick(object sender, EventArgs e)
        {
            if (!ReferenceEquals(owner.Content, stage))
            {
                // The clock stops on its first tick after the stage is replaced, so StartupFrame
                // does not run for a hidden stage.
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
            // The border keeps the art's natural size and scales from its top-left origin, which
            // is what the offsets from StartupArtPlacement assume.
            fit.RenderTransform = new ScaleTransform(scale, scale);
        }
    }
}
