/*
 * Builds and animates the startup "wall": a card of step discs, a status line and a progress bar,
 * shown over a grid of poster tiles. WallCard creates the card and stores its parts in fields,
 * which WallStatus and PaintWall then update; both return early until those fields exist.
 * PaintWall maps the shown progress to bar width, percent text, step styling and how many tiles
 * are lit, while WallTick drives effects that depend on elapsed time from Environment.TickCount64.
 * RevealFromWall hands the finished wall to WallFinale, and the two composition helpers run
 * opacity and scale animations on the compositor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Rendering.Composition;
using Avalonia.Rendering.Composition.Animations;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// Step cards on the startup screen, with the status line and the progress bar below them.
    private Border WallCard()
    {
        // Cleared so that building the card again does not leave discs from an earlier card in the
        // list PaintWall restyles.
        _wallSteps.Clear();
        var labels = new Grid { Margin = new Thickness(0, 0, 0, 22), ColumnDefinitions = new("*,*,*,*,*") };
        string[] captions = [L.T("Sender", "Channels"), L.T("Filme", "Movies"), L.T("Serien", "Series"), L.T("TV-Programm", "TV guide"), L.T("Player", "Player")];
        var icons = new[] { "tv", "film", "series", "clock", "play" };
        for (var i = 0; i < captions.Length; i++)
        {
            var icon = new Border
            {
                Width = 19,
                Height = 19,
                Child = Ui.Icon(icons[i], Brush.Parse("#8C91A1"), 19),
            };
            var disc = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new CornerRadius(14),
                Background = Brush.Parse("#0DFFFFFF"),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush.Parse("#1AFFFFFF"),
                Child = icon,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var caption = Ui.Text(captions[i], 12, Brush.Parse("#7D8292"), FontWeight.SemiBold);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.TextWrapping = TextWrapping.NoWrap;
            // Brush transitions are added only when motion is on, so PaintWall's later colour
            // swaps fade over 500 ms instead of jumping.
            if (Motion.Enabled)
            {
                disc.Transitions = new Transitions
                {
                    new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(500) },
                    new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(500) },
                };
                caption.Transitions = new Transitions
                {
                    new BrushTransition { Property = TextBlock.ForegroundProperty, Duration = TimeSpan.FromMilliseconds(500) },
                };
            }
            var stack = new StackPanel { Spacing = 9, Children = { disc, caption } };
            Grid.SetColumn(stack, i);
            labels.Children.Add(stack);
            // PaintWall reaches each step through this tuple and matches it by index to
            // StartupStepStarts and its own icon names, so the order here must stay in step with
            // both.
            _wallSteps.Add((disc, icon, caption));
        }

        // The count and the rest of the message are separate runs, so WallTick can rewrite only
        // the number while the text stays fixed.
        _wallCount = new Run { FontWeight = FontWeight.Bold, Foreground = Brushes.White };
        _wallText = new Run { Foreground = Brush.Parse("#D9DCE4") };
        _wallMessage = new TextBlock
        {
            FontSize = 15,
            Inlines = new InlineCollection { _wallCount, _wallText },
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
        };
        _wallPercent = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
            VerticalAlignment = VerticalAlignment.Center,
        };
        var status = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            ColumnSpacing = 16,
            Margin = new Thickness(0, 0, 0, 12),
            Children = { _wallMessage, _wallPercent },
        };
        Grid.SetColumn(_wallPercent, 1);

        // Starts at X = -140, fully left of the fill (it is 120 wide), so it stays hidden until
        // WallTick moves it across.
        _wallShimmer = new Border
        {
            Width = 120,
            Background = Ui.Gradient(true, ("#00FFFFFF", 0), ("#8CFFFFFF", .5), ("#00FFFFFF", 1)),
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = new TranslateTransform(-140, 0),
        };
        // Width starts at 0 and is set by PaintWall; ClipToBounds hides the shimmer wherever it
        // lies outside the filled part.
        _wallFill = new Border
        {
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Accent.Current.Deep, 0),
                    new GradientStop(Accent.Main, .6),
                    new GradientStop(Color.Parse("#22D3FF"), 1),
                },
            },
            BoxShadow = Accent.Glow(.6, 14, 0),
            Child = _wallShimmer,
        };
        var track = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Background = Brush.Parse("#14FFFFFF"),
            Child = _wallFill,
        };
        // The fill width is computed from the track's width, so it has to be repainted whenever
        // the track is resized.
        track.SizeChanged += (_, _) => PaintStartupProgress();

        var content = new StackPanel { Children = { labels, status, track } };
        // The polite live setting lets screen readers announce a new status once they finish the
        // current speech.
        AutomationProperties.SetLiveSetting(_wallMessage, AutomationLiveSetting.Polite);

        return new Border
        {
            Width = 620,
            Padding = new Thickness(28, 26, 28, 24),
            CornerRadius = new CornerRadius(24),
            BorderThickness = new Thickness(1),
            BorderBrush = Accent.Rim(1.3),
            Background = Ui.Gradient(false, ("#D91C1E27", 0), ("#CC101117", 1)),
            BoxShadow = BoxShadows.Parse("0 30 80 0 #CC000000, inset 0 1 0 0 #30FFFFFF"),
            Child = content,
            RenderTransformOrigin = RelativePoint.Center,
        };
    }

    private void WallStatus(string step)
    {
        if (_wallCount is null || _wallText is null || _wallMessage is null) return;
        AutomationProperties.SetName(_wallMessage, step);
        // Group 1 may hold separators; only its digits are kept, so "12.345" gives the digits
        // "12345" and a target of 12345.
        var match = LeadingCount.Match(step);
        var digits = match.Success ? new string(match.Groups[1].Value.Where(char.IsDigit).ToArray()) : "";
        // NumberStyles.None accepts digits only, and TryParse fails on a count too large for long,
        // in which case the whole step is shown as plain text.
        if (digits.Length > 0 && long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var target))
        {
            _wallCountTarget = target;
            // A nonzero start tick tells WallTick to count up from 0 over 750 ms; with motion off
            // the final number is shown at once and 0 disables the count-up.
            _wallCountFrom = Motion.Enabled ? Environment.TickCount64 : 0;
            _wallCount.Text = (Motion.Enabled ? 0 : target).ToString("N0", L.Culture);
            _wallText.Text = " " + match.Groups[2].Value;
            return;
        }
        _wallCountTarget = 0;
        _wallCount.Text = "";
        _wallText.Text = step;
    }

    private void PaintWall()
    {
        if (_wallFill is null || _wallPercent is null) return;
        // When the real progress has reached 100 and the eased value is past 98.5, it snaps to 100
        // so the bar and the steps finish instead of creeping slowly to the end.
        var value = Math.Clamp(_startupShown, 0, 100);
        if (_startupValue >= 100 && value > 98.5) value = 100;
        _wallFill.Width = _wallFill.Parent is Border track ? track.Bounds.Width * value / 100 : 0;
        _wallPercent.Text = Math.Floor(value).ToString(L.Culture) + " %";
        var done = value >= 100;
        // FindLastIndex gives the last step whose start is at or below the value, or -1 before the
        // first start, which Max turns into 0; once done, every step counts as passed.
        var reached = done ? StartupStepStarts.Length : Math.Max(0, Array.FindLastIndex(StartupStepStarts,
            start => value >= start));
        // Steps are restyled only when the reached index changes, not on every paint.
        if (reached != _wallStepShown)
        {
            _wallStepShown = reached;
            var icons = new[] { "tv", "film", "series", "clock", "play" };
            for (var i = 0; i < _wallSteps.Count; i++)
            {
                var (disc, icon, caption) = _wallSteps[i];
                var passed = i < reached;
                var current = i == reached;
                // Steps before the reached index show as passed with a check icon, the step at the
                // index is the current one, and the rest keep their idle look.
                disc.Background = passed ? Accent.Fill(1) : current ? Accent.Tint(.16) : Brush.Parse("#0DFFFFFF");
                disc.BorderBrush = passed
                    ? new SolidColorBrush(Accent.With(Accent.Light, .45), 1)
                    : current ? new SolidColorBrush(Accent.With(Accent.Main, .75), 1) : Brush.Parse("#1AFFFFFF");
                disc.BoxShadow = passed ? Accent.Glow(.45, 18, 4) : current ? Accent.Glow(.4, 22, 0) : default;
                icon.Child = Ui.Icon(passed ? "check" : icons[i],
                    passed ? Brushes.White : current ? Accent.LightBrush : Brush.Parse("#8C91A1"), 19);
                caption.Foreground = passed ? Brush.Parse("#CFD6E6") : current ? Brush.Parse("#F0F2F7") : Brush.Parse("#7D8292");
            }
        }

        // At least 5% of the tiles are lit even at 0%. For example, with 100 tiles at 50% this
        // gives floor(100 × (0.05 + 0.475)) = 52.
        var lit = (int)Math.Floor(_wallOrder.Length * Math.Min(1, .05 + value / 100 * .95));
        // _wallLit only grows, so tiles are lit in _wallOrder order and are never dimmed again
        // here.
        while (_wallLit < lit && _wallLit < _wallOrder.Length)
        {
            _wallTiles[_wallOrder[_wallLit]].Cover.Opacity = .36;
            _wallLit++;
        }
        if (done)
        {
            // On completion, any tile whose shade is still darker than .36 is set to the lit
            // level.
            foreach (var (_, shade, _) in _wallTiles)
                if (shade.Opacity > .36) shade.Opacity = .36;
        }
        // _wallResting makes the slow 1 to 1.06 zoom start only once.
        if (done && !_wallResting && Motion.Enabled && _wallLayer is { } layer)
        {
            _wallResting = true;
            CompositeScale(layer, 1, 1.06, 0, 3200, new SineEaseOut());
        }
    }

    private void WallTick()
    {
        var now = Environment.TickCount64;
        var seconds = (now - _wallStartedAt) / 1000d;
        if (_wallDrift is not null && _wallFinaleAt == 0)
            _wallDrift.Y = 160 - Math.Min(seconds, 40) * 14;
        if (_wallHaze is not null)
            _wallHaze.Opacity = .78 + .22 * Math.Sin(seconds * 1.25);
        if (_wallShimmer?.RenderTransform is TranslateTransform sweep && _wallFill is not null)
            sweep.X = -140 + seconds % 1.6 / 1.6 * (_wallFill.Bounds.Width + 280);
        if (_wallCount is not null && _wallCountTarget > 0 && _wallCountFrom > 0)
        {
            var progress = Math.Min(1, (now - _wallCountFrom) / 750d);
            // Cubic ease-out. For example, at 375 ms the progress is .5 and eased is .875, so a
            // target of 12345 shows 10802.
            var eased = 1 - Math.Pow(1 - progress, 3);
            _wallCount.Text = ((long)Math.Round(_wallCountTarget * eased)).ToString("N0", L.Culture);
            if (progress >= 1) _wallCountFrom = 0;
        }

        // The loop runs backwards so RemoveAt does not skip the entry after the one removed.
        for (var i = _wallHot.Count - 1; i >= 0; i--)
        {
            if (now < _wallHot[i].Until) continue;
            var tile = _wallHot[i].Tile;
            tile.RenderTransform = TransformOperations.Parse("none");
            tile.BorderBrush = Brush.Parse("#14FFFFFF");
            // The shade is reset only when the tile's panel has exactly two layers and the second
            // is a Border.
            if (tile.Child is Panel { Children: { Count: 2 } layers } && layers[1] is Border shade)
                shade.Opacity = .36;
            _wallHot.RemoveAt(i);
        }

        // Flares start only after more than three tiles are lit and stop during the finale; the
        // next one comes 180 to 419 ms later.
        if (_wallLit > 3 && now >= _wallNextFlare && _wallFinaleAt == 0)
        {
            _wallNextFlare = now + Random.Shared.Next(180, 420);
            var (tile, shade, _) = _wallTiles[_wallOrder[Random.Shared.Next(_wallLit)]];
            // A tile that is already flaring is skipped, so its expiry time is not set twice.
            if (!_wallHot.Any(h => h.Tile == tile))
            {
                shade.Opacity = 0;
                tile.RenderTransform = TransformOperations.Parse("scale(1.05)");
                tile.BorderBrush = new SolidColorBrush(Accent.With(Accent.Light, .7), 1);
                _wallHot.Add((tile, now + 950));
            }
        }

        if (_wallFinaleAt > 0 && _wallRotate is not null)
        {
            // Over 1100 ms the tilt and the −9° twist ease back to 0, using the same cubic curve
            // as the count.
            var progress = Math.Min(1, (now - _wallFinaleAt) / 1100d);
            var eased = 1 - Math.Pow(1 - progress, 3);
            _wallRotate.AngleX = WallTilt * (1 - eased);
            _wallRotate.AngleZ = -9 * (1 - eased);
        }
    }

    private void RevealFromWall(Grid wall)
    {
        _wallVeil = null;
        var shell = _shell;
        var chrome = _chrome;
        var sidebar = _sidebar;
        if (!Motion.Enabled)
        {
            // With motion off, the finale's end state is applied at once.
            new WallFinale { owner = this, wall = wall, shell = shell!, chrome = chrome!, sidebar = sidebar! }.Finish();
            return;
        }
        // Play is posted at Background priority, so it runs after queued work of higher priority,
        // such as layout and rendering.
        Dispatcher.UIThread.Post(new WallFinale { owner = this, wall = wall, shell = shell!, chrome = chrome!, sidebar = sidebar! }.Play, DispatcherPriority.Background);
    }

    private static void CompositeFade(Visual target, double from, double to, int delay, int duration, Easing easing)
    {
        var visual = ElementComposition.GetElementVisual(target);
        // An element without a composition visual gets its final opacity directly, without
        // animation.
        if (visual is null)
        {
            target.Opacity = to;
            return;
        }
        var animation = visual.Compositor.CreateScalarKeyFrameAnimation();
        animation.InsertKeyFrame(0, (float)from);
        animation.InsertKeyFrame(1, (float)to, easing);
        animation.DelayTime = TimeSpan.FromMilliseconds(delay);
        // SetInitialValueBeforeDelay shows the start value during the delay, so the target does
        // not flash its old state first.
        animation.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        animation.Duration = TimeSpan.FromMilliseconds(duration);
        visual.StartAnimation("Opacity", animation);
    }

    private static void CompositeScale(Visual target, double from, double to, int delay, int duration, Easing easing)
    {
        var visual = ElementComposition.GetElementVisual(target);
        if (visual is null) return;
        // The pivot is taken from the bounds at call time, so the scale centres on the element
        // only if it is already laid out; Z stays at 1.
        visual.CenterPoint = new Vector3D(target.Bounds.Width / 2, target.Bounds.Height / 2, 0);
        var animation = visual.Compositor.CreateVector3DKeyFrameAnimation();
        animation.InsertKeyFrame(0, new Vector3D(from, from, 1));
        animation.InsertKeyFrame(1, new Vector3D(to, to, 1), easing);
        animation.DelayTime = TimeSpan.FromMilliseconds(delay);
        animation.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        animation.Duration = TimeSpan.FromMilliseconds(duration);
        visual.StartAnimation("Scale", animation);
    }

    /// <summary>
    /// A file in the profile directory named for the wall's TMDb data.
    /// </summary>
    private string TmdbWallFile => Path.Combine(_profileDirectory, "startup-wall-tmdb.json");

    private Task LoadWallPostersAsync(Grid stage)
    {
        var slots = new List<Image>();
        // Slots are collected in _wallTiles order, so image i belongs to tile i.
        foreach (var (_, _, image) in _wallTiles)
            slots.Add(image);
        // The predicate stays true only while this stage is still the current wall, so the loader
        // can tell that a wall it was given has since been replaced.
        return LoadCoversAsync(slots, () => _wall == stage, _wallBitmaps);
    }
}
