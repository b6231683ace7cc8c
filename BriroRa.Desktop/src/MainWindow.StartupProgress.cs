/*
 * Drives the main window's startup screen, from the status line and progress bar through the
 * completion finale to the reveal of the app shell behind the veil. StartupFrame moves the
 * displayed value `_startupShown` toward a slowly creeping target, then calls
 * PaintStartupProgress. That method sizes the fill, updates the percentage and ticks, and calls
 * StartupChapter or StartupFinale only when the chapter index or the finished state changes. While
 * `_wall` is set, status and painting go to WallStatus and PaintWall instead. FinishStartupAsync
 * waits for the bar before fading the HUD, StageShellReveal arms a fallback that calls
 * RevealShell, and RestoreSessionAsync loads a saved session and signs in, showing a retry page on
 * failure.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private void StartupStatus(string step)
    {
        // Stored first so StartupStep reports the current step even when no startup visuals exist.
        _startupStep = step;
        if (_wall != null)
        {
            WallStatus(step);
            return;
        }
        if (_startupWords == null)
            return;
        // The visual splits the sentence into separate word blocks, so the accessible name carries
        // the whole sentence.
        AutomationProperties.SetName(_startupWords, step);
        _startupWords.Children.Clear();
        // Without motion, or while the panel is detached, words are added at full opacity with no
        // transitions.
        var animate = Motion.Enabled && _startupWords.IsAttachedToVisualTree();
        // RemoveEmptyEntries keeps repeated spaces from producing empty word blocks.
        var words = step.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var word = Ui.Text(words[i], 17, StartupStatusInk);
            word.TextWrapping = TextWrapping.NoWrap;
            word.Margin = new Thickness(0, 0, 5, 0);
            _startupWords.Children.Add(word);
            if (!animate)
                continue;
            // Staggers the words, so the third word (i = 2) starts 110 ms after the first.
            var delay = TimeSpan.FromMilliseconds(i * 55);
            const double duration = 750;
            var ease = StartupOut;
            // The starting pose is set before Transitions is assigned, so these values apply at
            // once rather than animating.
            word.Opacity = 0;
            word.RenderTransform = TransformOperations.Parse("translateY(7px)");
            word.Effect = new BlurEffect { Radius = 6 };
            word.Transitions =
            [
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(duration), Delay = delay, Easing = ease },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(duration), Delay = delay, Easing = ease },
                new EffectTransition { Property = Visual.EffectProperty, Duration = TimeSpan.FromMilliseconds(duration), Delay = delay, Easing = ease }
            ];
        }
        if (!animate)
            return;
        // A snapshot, so the posted callback and the timer touch exactly these words even if a
        // later call clears the panel.
        var shown = _startupWords.Children.OfType<Control>().ToArray();
        // Posting at Render priority lets the starting pose take effect first, so the move to the
        // final values runs through the transitions.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var word in shown)
            {
                word.Opacity = 1;
                word.RenderTransform = TransformOperations.Parse("translateY(0px)");
                word.Effect = new BlurEffect { Radius = 0 };
            }
        }, DispatcherPriority.Render);
        // Cleanup after the last word settles: with 4 words the timer fires at 4 × 55 + 800 = 1020
        // ms, after the last word's 165 ms delay plus 750 ms duration. The transitions and blur
        // are then dropped.
        DispatcherTimer.RunOnce(() =>
        {
            foreach (var word in shown)
            {
                word.Transitions = null;
                word.Effect = null;
            }
        }, TimeSpan.FromMilliseconds(words.Length * 55 + 800));
    }

    // Ease the bar and the percentage toward the next milestone: between steps each one glides,
    // decelerating toward the next ceiling, until the next step lands.
    private void StartupFrame()
    {
        var now = Environment.TickCount64;
        // Clamped so the easing step below never runs backwards.
        var dt = Math.Max(0, now - _startupFrameAt);
        _startupFrameAt = now;
        // The next milestone above the reported value, or 100 when none remains.
        var ceiling = StartupMilestones.FirstOrDefault(m => m > _startupValue, 100);
        // Creeps at most halfway toward the ceiling, with a 4 s time constant since the last real
        // update. With value 20 and ceiling 40, after 4 s it gives 20 + 20 × 0.5 × 0.632 ≈ 26.3.
        var crawl = _startupValue >= 100 ? 100 : _startupValue + (ceiling - _startupValue) * 0.5 * (1 - Math.Exp(-(now - _startupUpdatedAt) / 4000d));
        // Per-frame smoothing with a 180 ms time constant: a 16 ms frame closes about 8.5% of the
        // remaining gap.
        var target = _startupShown + (crawl - _startupShown) * (1 - Math.Exp(-dt / 180d));
        // Snaps to 100 once done, since the exponential approach would never reach it.
        if (_startupValue >= 100 && 100 - target < 0.05)
            target = 100;
        // Skips repainting for changes too small to see.
        if (Math.Abs(target - _startupShown) < 0.001)
            return;
        _startupShown = target;
        PaintStartupProgress();
    }

    private void PaintStartupProgress()
    {
        if (_wall != null)
        {
            PaintWall();
            return;
        }
        if (_startupFill == null || _startupLine == null || _startupPercent == null)
            return;
        var value = Math.Clamp(_startupShown, 0, 100);
        // Width follows the line's laid-out width: a 400 px line at 37.6 gives 150.4 px, and the
        // label shows "37".
        _startupFill.Width = _startupLine.Bounds.Width * value / 100;
        _startupPercent.Text = Math.Floor(value).ToString(L.Culture);
        for (var i = 0; i < _startupTicks.Count; i++)
        {
            var tick = _startupTicks[i];
            // Tick i lights at the start of step i + 1, so StartupStepStarts needs at least one
            // more entry than there are ticks.
            var lit = value >= StartupStepStarts[i + 1];
            // Tag caches the lit state, so brushes and shadows are reassigned only on change. A
            // Tag that is not yet a bool compares unequal, so the first paint sets every tick.
            if (!Equals(tick.Tag, lit))
            {
                tick.Tag = lit;
                tick.Height = lit ? 10 : 6;
                tick.Background = lit ? Ui.Action : StartupTickRest;
                tick.BoxShadow = lit ? BoxShadows.Parse("0 0 8 0 #CCFFFFFF") : default;
            }
        }
        var finished = value >= 100;
        // The last step whose start has been reached; when finished it is
        // StartupStepStarts.Length, past the final step. FindLastIndex gives -1 below the first
        // start, which is passed on as 0.
        var chapter = finished ? StartupStepStarts.Length : Array.FindLastIndex(StartupStepStarts, start => value >= start);
        if (chapter != _startupChapterIndex)
            StartupChapter(Math.Max(chapter, 0));
        // `_startupFinished` starts as null, so the first paint always reaches StartupFinale.
        if (finished != _startupFinished)
            StartupFinale(finished);
    }

    private void StartupChapter(int chapter)
    {
        if (_startupChapterNumber == null || _startupChapter == null)
            return;
        // A negative index means no chapter has been shown yet; the first label appears without
        // animation.
        var firstChapter = _startupChapterIndex < 0;
        _startupChapterIndex = chapter;
        string[] names =
        [
            L.T("Sender", "Channels"),
            L.T("Filme", "Movies"),
            L.T("Serien", "Series"),
            L.T("TV-Programm", "TV guide"),
            L.T("Player", "Player"),
            L.T("Bereit", "Ready")
        ];
        // The number is capped at 05, so the finished chapter shows "05 / 05" with the last name.
        _startupChapterNumber.Text = $"0{Math.Min(chapter + 1, 5)} / 05";
        _startupChapter.Text = names[chapter].ToUpper(L.Culture);
        if (firstChapter || !Motion.Enabled || !_startupChapter.IsAttachedToVisualTree())
            return;
        var label = _startupChapter;
        // Transitions are cleared first so the label jumps to its starting pose instead of
        // animating backwards.
        label.Transitions = null;
        label.Opacity = 0;
        label.RenderTransform = TransformOperations.Parse("translateX(-8px)");
        label.Transitions =
        [
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(600), Easing = StartupOut },
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(600), Easing = StartupOut }
        ];
        Dispatcher.UIThread.Post(() =>
        {
            label.Opacity = 1;
            label.RenderTransform = TransformOperations.Parse("translateX(0px)");
        }, DispatcherPriority.Render);
    }

    // Completion reads as a receipt: the hairline turns green, a check draws on and a light
    // flash spends itself.
    private void StartupFinale(bool finished)
    {
        // Null means the finale has never run; that first call sets state without animation.
        var first = _startupFinished == null;
        _startupFinished = finished;
        if (_startupLine == null || _startupHead == null || _startupCheck == null || _startupFlash == null)
            return;
        _startupLine.Background = finished ? StartupLineDone : StartupLineRest;
        _startupHead.Opacity = finished ? 0 : 1;
        _startupCheck.IsVisible = finished;
        var flash = _startupFlash;
        var check = _startupCheck;
        // The flash's RenderTransform must be a ScaleTransform, or this cast throws.
        var scale = (ScaleTransform)flash.RenderTransform!;
        // Every part returns to rest with no transitions, so repeated calls start from the same
        // state.
        flash.Transitions = null;
        scale.Transitions = null;
        check.Transitions = null;
        flash.Opacity = 0;
        scale.ScaleX = 0;
        // An offset of 10 holds the check undrawn, so the move to 0 below draws it on.
        check.StrokeDashOffset = finished && Motion.Enabled && !first ? 10 : 0;
        if (!finished || first || !Motion.Enabled)
            return;
        check.Transitions =
        [
            new DoubleTransition
            {
                Property = Shape.StrokeDashOffsetProperty,
                Duration = TimeSpan.FromMilliseconds(600),
                Delay = TimeSpan.FromMilliseconds(150),
                Easing = new SplineEasing(0.65, 0, 0.35, 1)
            }
        ];
        flash.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(450) }];
        scale.Transitions = [new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(1500), Easing = StartupOut }];
        // The page captured here lets the delayed callbacks do nothing once Content has been
        // replaced.
        var stage = Content;
        Dispatcher.UIThread.Post(() => check.StrokeDashOffset = 0, DispatcherPriority.Render);
        // The flash fires at 250 ms, and only while the state is still finished.
        DispatcherTimer.RunOnce(() =>
        {
            if (Content == stage && _startupFinished == true)
            {
                flash.Opacity = 1;
                scale.ScaleX = 1;
            }
        }, TimeSpan.FromMilliseconds(250));
        // At 700 ms the flash switches to a slower 1050 ms fade and fades out.
        DispatcherTimer.RunOnce(() =>
        {
            if (Content != stage)
                return;
            flash.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(1050), Easing = new CubicEaseOut() }];
            flash.Opacity = 0;
        }, TimeSpan.FromMilliseconds(700));
    }

    // The HUD lingers until it finishes itself off, then steps aside and fades out.
    private async Task FinishStartupAsync(CancellationToken ct = default)
    {
        // Returns at once unless the startup page is showing and its clock is running.
        if (!Motion.Enabled || Content is not Grid stage || stage.Name != "StartupPage"
            || _startupClock is not { IsEnabled: true })
            return;
        if (_wall != null)
        {
            var waited = 0;
            // Waits in 16 ms polls, about one frame, for the bar to nearly finish, bounded by
            // 1100 ms so a stalled bar cannot block the reveal.
            while (_startupShown < 98.5 && waited < 1100)
            {
                await Task.Delay(16, ct);
                waited += 16;
            }
            // On the wall path, it pauses briefly and leaves the HUD as it is.
            await Task.Delay(280, ct);
            return;
        }
        var elapsed = 0;
        // Same 1100 ms bound, but this path waits for a full 100.
        while (_startupShown < 100 && elapsed < 1100)
        {
            await Task.Delay(16, ct);
            elapsed += 16;
        }
        await Task.Delay(480, ct);
        // Stops if the page was replaced during the waits.
        if (Content != stage)
            return;
        var duration = TimeSpan.FromMilliseconds(320);
        var ease = new SplineEasing(0.4, 0, 1, 1);
        // The HUD and line fade and sink 10 px over 320 ms. Cancelling `ct` makes the Task.Delay
        // calls throw OperationCanceledException.
        foreach (var part in new Control?[] { _startupHud, _startupLine })
        {
            if (part == null)
                continue;
            part.Transitions =
            [
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = duration, Easing = ease },
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = duration, Easing = ease }
            ];
            part.Opacity = 0;
            part.RenderTransform = TransformOperations.Parse("translateY(10px)");
        }
        // Waits out the fade so the caller swaps content only after it.
        await Task.Delay(duration, ct);
    }

    private void StageShellReveal(Control shell, Control chrome)
    {
        // Sets the starting pose: the shell slightly enlarged about its centre, and the chrome
        // hidden and raised by 14 px.
        shell.RenderTransformOrigin = RelativePoint.Center;
        shell.RenderTransform = TransformOperations.Parse("scale(1.035)");
        chrome.Opacity = 0;
        chrome.RenderTransform = TransformOperations.Parse("translateY(-14px)");
        // The startup veil takes precedence over the wall veil.
        var veil = (Control?)_startupVeil ?? _wallVeil;
        // Arm-time fallback (3 s): if the reveal owner neither fires the transition nor settles,
        // release the veil rather than stranding the shell at scale(1.035) behind it forever.
        DispatcherTimer.RunOnce(() =>
        {
            // Fires only if that same veil is still installed; once it has been released or
            // replaced, nothing happens.
            if (veil != null && (_startupVeil == veil || _wallVeil == veil))
                RevealShell();
        }, TimeSpan.FromSeconds(3));
    }

    private void RevealShell()
    {
        // A wall veil is handled entirely by RevealFromWall.
        var wall = _wallVeil;
        if (wall != null)
        {
            RevealFromWall(wall);
            return;
        }
        var veil = _startupVeil;
        if (veil == null)
            return;
        var frame = _startupVeilFrame;
        // The fields are cleared before handing off, so a second call, such as the 3 s fallback,
        // finds no veil and returns.
        _startupVeil = null;
        _startupVeilFrame = null;
        var shell = _shell;
        var chrome = _chrome;
        // Without motion the veil finishes at once; otherwise the fade is posted at Background
        // priority.
        if (!Motion.Enabled)
        {
            new StartupVeil { owner = this, veil = veil, frame = frame!, shell = shell!, chrome = chrome! }.Finish();
            return;
        }
        Dispatcher.UIThread.Post(new StartupVeil { owner = this, veil = veil, frame = frame!, shell = shell!, chrome = chrome! }.FadeOut, DispatcherPriority.Background);
    }

    private void ReleaseStartupFrame()
    {
        var wall = _wallVeil;
        if (wall != null)
        {
            // The field is cleared before removal so no other path can reveal from this wall
            // again.
            _wallVeil = null;
            _stage.Children.Remove(wall);
            ReleaseWall(wall);
        }
        var veil = _startupVeil;
        if (veil != null)
        {
            _stage.Children.Remove(veil);
            // Detaches the image before the frame is disposed below.
            veil.Source = null;
        }
        _startupVeilFrame?.Dispose();
        _startupVeil = null;
        _startupVeilFrame = null;
    }

    private event Action? GuideChanged;
    /// <summary>
    /// Empty until the first step is reported.
    /// </summary>
    internal string StartupStep => _startupStep ?? "";
    /// <summary>
    /// Starts as an already completed task.
    /// </summary>
    internal Task RestoreCompletion { get; private set; } = Task.CompletedTask;
    internal int GuideChannelCount => _guide.Count;

    internal async Task RestoreSessionAsync()
    {
        // The page token is checked after each await, so shutdown or a newer page makes this
        // method stop quietly.
        var ct = NextPage();
        _restoringRememberedSession = true;
        ShowStartup(L.T("Anmeldung wird geladen …", "Restoring your session …"), 0);
        try
        {
            var saved = await _sessionStore.LoadAsync();
            if (_shuttingDown || ct.IsCancellationRequested)
                return;
            // With no saved session, the restoring flag is cleared and the login page is shown.
            if (saved == null)
            {
                _restoringRememberedSession = false;
                ShowLogin();
                return;
            }
            await SignInAsync(saved.Username, saved.Password, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (_shuttingDown || ct.IsCancellationRequested)
                return;
            Diagnostics.Record("session-restore", ex);
            // Retry reruns the whole method, which takes a fresh page token.
            var retry = Ui.Button(L.T("Erneut versuchen", "Try again"), "refresh", "primary", () => Run(RestoreSessionAsync));
            retry.Classes.Add("hero");
            // Switching accounts clears the stored session, the signed-out state and the startup
            // wall before showing login.
            var alternate = Ui.Button(L.T("Mit anderem Zugang anmelden", "Sign in with another account"), null, "glass", () =>
            {
                _sessionStore.Clear();
                LocalState.ClearSignedOut(_profileDirectory, false);
                ForgetStartupWall();
                _restoringRememberedSession = false;
                ShowLogin();
            });
            alternate.Classes.Add("hero");
            var icon = Quiet.Glyph("info", 56, Ui.SurfaceRaised);
            var panel = Ui.Stack(18, Ui.Brand(30), icon,
                Ui.Text(L.T("Verbindung nicht möglich", "Unable to connect"), 30, Ui.TextPrimary, weight: FontWeight.Bold),
                Ui.Text(SignInFailureText(ex), 15, Ui.TextSecondary),
                Ui.Row(10, retry, alternate));
            panel.MaxWidth = 560;
            panel.HorizontalAlignment = HorizontalAlignment.Center;
            panel.VerticalAlignment = VerticalAlignment.Center;
            // The brand and icon, the first two children, are left-aligned inside the centred
            // panel.
            foreach (var child in panel.Children.OfType<Control>().Take(2))
                child.HorizontalAlignment = HorizontalAlignment.Left;
            var layer = new Grid { Background = Ui.Canvas };
            layer.Children.Add(panel);
            Content = layer;
        }
    }
}
