/*
 * Styles and animates the window's notice toast, and gates 18+ artwork and playback behind a
 * per-profile PIN. StyleNotice switches the shared notice controls between a floating card and a
 * full-width bar. ShowNoticeToast animates the card in and arms one reusable DispatcherTimer
 * through HideNoticeAfter, and the timer's tick, HideNotice, fades the card out. IsAdultContent
 * keeps a cached set of adult item keys that MediaPreview, IsPlaybackAuthorized and
 * EnsureContentAccessAsync consult together with _profile. EnsureContentAccessAsync may open
 * ShowPinDialogAsync, whose submit and key handling belong to PinDialog, and censored previews
 * listen on AdultAccessGranted to swap in their real artwork.
 */
using System.Net.Http;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using BriroRa.Core;
using SkiaSharp;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Both branches set every property the other one touches, so switching design in either
    /// direction leaves no stale style. The classic branch also resets the opacity and transform
    /// left by the toast animation and stops the timer so the bar is never hidden later.
    /// </summary>
    private void StyleNotice(bool newDesign)
    {
        // The icon is inserted into the toast's grid once; later calls only restyle it.
        if (_noticeBox.Child is Grid grid && _noticeIcon is null)
        {
            _noticeIcon = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(9),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Insert(0, _noticeIcon);
            // Hovering pauses the auto-hide, and leaving starts a fresh 3 s countdown, but only
            // while the toast is shown in the new design.
            _noticeBox.PointerEntered += (_, _) => _noticeTimer?.Stop();
            _noticeBox.PointerExited += (_, _) => { if (_noticeBox.IsVisible && NavigationPreferences.NewDesign) HideNoticeAfter(TimeSpan.FromSeconds(3)); };
        }
        if (_noticeIcon is not null)
        {
            _noticeIcon.IsVisible = newDesign;
            if (newDesign)
            {
                _noticeIcon.Background = Accent.Fill(0.9);
                _noticeIcon.BoxShadow = Accent.Glow(0.45, 12);
                _noticeIcon.Child = Ui.Icon("info", Brushes.White, 15);
            }
        }
        // In the new design the text is pushed right by 40 px to clear the 28 px icon at the
        // grid's left edge, leaving a 12 px gap.
        _notice.Margin = new Thickness(newDesign ? 40 : 0, 0, 0, 0);
        _notice.FontSize = newDesign ? 14 : 13;
        if (newDesign)
        {
            _noticeBox.Background = Ui.Gradient(false,
                ("#F21B1B22", 0), ("#F2111116", 1));
            _noticeBox.BorderThickness = new Thickness(1);
            _noticeBox.BorderBrush = Accent.Rim(1.2);
            _noticeBox.CornerRadius = new CornerRadius(16);
            _noticeBox.Padding = new Thickness(14, 8, 8, 8);
            // Two shadows, a dark drop shadow and an accent glow. The glow colour is written as
            // eight AARRGGBB hex digits in invariant culture, so BoxShadows.Parse reads the same
            // string under any locale.
            _noticeBox.BoxShadow = BoxShadows.Parse("0 18 44 0 #8C000000, "
                + FormattableString.Invariant($"0 0 24 0 #{Accent.With(Accent.Main, 0.18).ToUInt32():X8}"));
            _noticeBox.HorizontalAlignment = HorizontalAlignment.Center;
            _noticeBox.VerticalAlignment = VerticalAlignment.Bottom;
            // The 28 px bottom margin lifts the floating toast above the window edge.
            _noticeBox.Margin = new Thickness(24, 0, 24, 28);
            _noticeBox.MinWidth = 360;
            _noticeBox.MaxWidth = 720;
            _noticeBox.ZIndex = 5;
            // Without these transitions, the opacity and transform values set when showing or
            // hiding apply at once.
            _noticeBox.Transitions = Motion.Enabled ? new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(220), Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(380), Easing = new SplineEasing(0.22, 1, 0.36, 1) },
            } : null;
        }
        else
        {
            _noticeBox.Background = Ui.SurfaceRaised;
            _noticeBox.BorderThickness = default;
            _noticeBox.BorderBrush = null;
            _noticeBox.CornerRadius = default;
            _noticeBox.Padding = new Thickness(30, 12);
            _noticeBox.BoxShadow = default;
            _noticeBox.Transitions = null;
            _noticeBox.RenderTransform = null;
            _noticeBox.Opacity = 1;
            _noticeBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            _noticeBox.VerticalAlignment = VerticalAlignment.Stretch;
            _noticeBox.Margin = default;
            _noticeBox.MinWidth = 0;
            _noticeBox.MaxWidth = double.PositiveInfinity;
            _noticeBox.ZIndex = 0;
            _noticeTimer?.Stop();
        }
    }

    private void ShowNoticeToast(TimeSpan visible)
    {
        // In the classic design the bar is neither animated nor hidden automatically.
        if (!NavigationPreferences.NewDesign) return;
        if (Motion.Enabled)
        {
            // The start pose is set now and the end pose is posted at Render priority, so a frame
            // with the start values is laid out first and the transitions have something to
            // animate from. Setting both in one pass would show the toast with no motion.
            _noticeBox.Opacity = 0;
            _noticeBox.RenderTransform = TransformOperations.Parse("translateY(16px) scale(0.97)");
            Dispatcher.UIThread.Post(() =>
            {
                _noticeBox.Opacity = 1;
                _noticeBox.RenderTransform = TransformOperations.Parse("none");
            }, DispatcherPriority.Render);
        }
        HideNoticeAfter(visible);
    }

    private void HideNoticeAfter(TimeSpan delay)
    {
        // The timer is created once and reused. Stopping it before setting the interval restarts
        // the countdown from zero. Removing the handler before adding it keeps exactly one
        // HideNotice subscription however often this runs.
        _noticeTimer ??= new DispatcherTimer();
        _noticeTimer.Stop();
        _noticeTimer.Interval = delay;
        _noticeTimer.Tick -= HideNotice;
        _noticeTimer.Tick += HideNotice;
        _noticeTimer.Start();
    }

    private void HideNotice(object? sender, EventArgs e)
    {
        _noticeTimer?.Stop();
        // A tick can arrive after the design was switched or the toast was already hidden, and
        // then there is nothing to do.
        if (!NavigationPreferences.NewDesign || !_noticeBox.IsVisible) return;
        if (!Motion.Enabled)
        {
            _noticeBox.IsVisible = false;
            return;
        }
        // Fade out first; the toast is collapsed only once the fade has finished.
        _noticeBox.Opacity = 0;
        _noticeBox.RenderTransform = TransformOperations.Parse("translateY(12px) scale(0.98)");
        // 260 ms outlasts the 220 ms opacity transition, so the toast collapses only after it is
        // fully transparent.
        DispatcherTimer.RunOnce(() =>
        {
            if (_noticeBox.Opacity == 0) _noticeBox.IsVisible = false; // unless a new notice reopened
        }, TimeSpan.FromMilliseconds(260));
    }

    private bool IsAdultContent(CatalogItem item)
    {
        // While the categories for the item's kind are not loaded, the item counts as adult, so it
        // stays censored and locked until they arrive.
        if (!_categories.ContainsKey(item.Kind)) return true;
        // The key set is built on the first call from every loaded catalog list and then reused. A
        // kind without loaded categories contributes only items that ContentFilter.IsAdult flags
        // on their own.
        if (_adultKeys is null)
        {
            _adultKeys = [];
            foreach (var entry in _catalog)
            {
                var adultCategories = _categories.GetValueOrDefault(entry.Key, [])
                    .Where(ContentFilter.IsAdultCategory).Select(c => c.Id).ToHashSet();
                foreach (var candidate in entry.Value)
                    if (adultCategories.Contains(candidate.CategoryId) || ContentFilter.IsAdult(candidate, []))
                        _adultKeys.Add(candidate.Key);
            }
        }
        // An item missing from the cached set can still be adult through its own kind's
        // categories, so the direct check runs as well.
        return _adultKeys.Contains(item.Key) || ContentFilter.IsAdult(item, _categories.GetValueOrDefault(item.Kind, []));
    }
    /// <summary>
    /// No profile or no loaded categories means no playback. A non-adult item needs nothing more,
    /// and an adult item also needs the profile's AdultContentAccessible.
    /// </summary>
    private bool IsPlaybackAuthorized(CatalogItem item) =>
        _profile is not null && _categories.ContainsKey(item.Kind) && (!IsAdultContent(item) || _profile.AdultContentAccessible);

    private bool AdultArtworkVisible => _profile?.AdultContentAccessible == true;
    private event Action? AdultAccessGranted;

    private Control MediaPreview(CatalogItem item,
        string url, int decodeWidth, Stretch stretch = Stretch.UniformToFill,
        bool compact = false, Func<Control>? reveal = null)
    {
        Control Revealed() => new AdultArtwork { reveal = reveal!, url = url, decodeWidth = decodeWidth, stretch = stretch }.CreateArtwork();
        if (AdultArtworkVisible || !IsAdultContent(item))
            return Revealed();
        // Compact tiles show only the "18+" label, while larger previews add a lock icon above it.
        Control content = compact
            ? Ui.Text("18+", 12, Ui.TextSecondary, FontWeight.SemiBold)
            : Ui.Stack(10, Ui.Icon("lock", Ui.TextTertiary, 24), Ui.Text("18+", 18, Ui.TextSecondary, FontWeight.SemiBold));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        var preview = new Border
        {
            Name = "CensoredAdultPreview", ClipToBounds = true, Background = Ui.SurfaceRaised,
            Child = new Viewbox { Child = content, Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(compact ? 2 : 12) }
        };
        AutomationProperties.SetName(preview, L.T("Zensierte Vorschau · 18+", "Censored preview · 18+"));
        var host = new Decorator { Child = preview };
        // The swap happens at most once, so a repeated grant finds the artwork already in place
        // and does nothing.
        void Reveal() { if (host.Child == preview) host.Child = Revealed(); }
        // The placeholder listens only while it is in the visual tree. Detached previews drop
        // their handler, and reattached ones subscribe again.
        host.AttachedToVisualTree += (_, _) => AdultAccessGranted += Reveal;
        host.DetachedFromVisualTree += (_, _) => AdultAccessGranted -= Reveal;
        return host;
    }

    private async Task<bool> EnsureContentAccessAsync(CatalogItem item)
    {
        if (_profile is null) return false;
        // The profile is captured before any await. If the user switches profile or signs out in
        // the meantime, the reference check below returns false.
        var profile = _profile;
        var token = _pageCts!.Token;
        // Missing categories are loaded first so the adult check works on real data. A cancelled
        // page token throws here instead of returning false.
        if (!_categories.ContainsKey(item.Kind)) await CategoriesAsync(item.Kind, token);
        token.ThrowIfCancellationRequested();
        if (!ReferenceEquals(profile, _profile)) return false;
        if (IsPlaybackAuthorized(item)) return true;
        // A locked item on a profile without a PIN cannot be unlocked from here.
        if (!profile.HasAdultPin) return false;
        // After the dialog closes, everything is checked again, because the page, the profile or
        // the access may have changed while it was open.
        return await ShowPinDialogAsync(PinAction.Unlock) && !token.IsCancellationRequested
            && ReferenceEquals(profile, _profile) && IsPlaybackAuthorized(item);
    }

    private async Task<bool> ShowPinDialogAsync(PinAction action)
    {
        var profile = _profile;
        // Only one PIN dialog can be open at a time, and a second request returns false at once.
        if (profile is null || _pinDialogOpen) return false;
        _pinDialogOpen = true;
        var dialog = ModalWindow(action switch
        {
            PinAction.Setup => L.T("Adult-PIN festlegen", "Set adult PIN"),
            PinAction.Change => L.T("Adult-PIN ändern", "Change adult PIN"),
            PinAction.Remove => L.T("Adult-PIN entfernen", "Remove adult PIN"),
            _ => L.T("18+-Inhalte freigeben", "Unlock 18+ content")
        }, 480);
        var current = PinBox(L.T("Aktuelle PIN", "Current PIN"), "CurrentAdultPin");
        var next = PinBox(L.T("Neue PIN · 4–8 Ziffern", "New PIN · 4–8 digits"), "NewAdultPin");
        var confirm = PinBox(L.T("PIN wiederholen", "Confirm PIN"), "ConfirmAdultPin");
        var error = Ui.Text("", 13, Quiet.Error);
        var errorRow = new Border { Background = new SolidColorBrush(((ISolidColorBrush)Quiet.Bad).Color, 0.12),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9), IsVisible = false,
            Child = Ui.Row(9, Ui.Icon("info", Quiet.Error, 16), error) };
        // The error row follows the error text: it shows when text is set and hides when the text
        // is cleared.
        error.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) errorRow.IsVisible = !string.IsNullOrEmpty(error.Text); };
        error.IsVisible = false;
        var message = action switch
        {
            PinAction.Setup => L.T("Wähle 4 bis 8 Ziffern. Danach sind 18+-Vorschaubilder zensiert und die Wiedergabe gesperrt, bis du die PIN einmal pro App-Start eingibst.", "Choose 4 to 8 digits. 18+ artwork is then censored and playback locked until you enter the PIN once per app start."),
            PinAction.Unlock => L.T("Gib deine PIN ein. Danach sind 18+-Inhalte samt Vorschaubildern bis zum Beenden der App, zur Abmeldung oder bis du sie wieder sperrst freigegeben.", "Enter your PIN. 18+ content and artwork then stay unlocked until you close the app, sign out or lock them again."),
            PinAction.Remove => L.T("Bestätige deine aktuelle PIN. Ohne PIN sind 18+-Inhalte und ihre Vorschaubilder frei zugänglich.", "Confirm your current PIN. Without a PIN, 18+ content and its artwork are freely accessible."),
            _ => L.T("Bestätige zuerst deine aktuelle PIN und wähle dann eine neue PIN.", "Confirm your current PIN, then choose a new one.")
        };
        var form = Ui.Stack(14);
        Quiet.Inputs(form, Ui.SurfaceRaised);
        if (action is not PinAction.Setup) form.Children.Add(Ui.Stack(7, Ui.Text(L.T("Aktuelle PIN", "Current PIN"), 13, Ui.TextSecondary, FontWeight.SemiBold), current));
        if (action is PinAction.Setup or PinAction.Change)
        {
            form.Children.Add(Ui.Stack(7, Ui.Text(L.T("Neue PIN", "New PIN"), 13, Ui.TextSecondary, FontWeight.SemiBold), next));
            form.Children.Add(Ui.Stack(7, Ui.Text(L.T("PIN bestätigen", "Confirm PIN"), 13, Ui.TextSecondary, FontWeight.SemiBold), confirm));
        }
        // The empty click callback is a placeholder; PinDialog.OnSaveClick is attached to the
        // button below.
        var save = ModalButton(action switch { PinAction.Unlock => L.T("Freigeben", "Unlock"), PinAction.Remove => L.T("PIN entfernen", "Remove PIN"), _ => L.T("PIN speichern", "Save PIN") }, action == PinAction.Remove ? "remove" : "lock", "primary", () => { });
        save.Name = "SubmitAdultPin";
        var cancel = ModalButton(L.T("Abbrechen", "Cancel"), null, "glass", () => dialog.Close(false));
        cancel.IsCancel = true;
        // The save, its busy guard and the keys are PinDialog's.
        var pin = new PinDialog { owner = this, profile = profile, dialog = dialog, action = action, current = current, next = next, confirm = confirm, error = error, errorRow = errorRow, save = save };
        save.Click += pin.OnSaveClick;
        // Escape closes with false, and Enter is forwarded to PinDialog so it can submit the form.
        dialog.KeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(false); else if (e.Key == Key.Enter) pin.OnKeyDown(dialog, e); };
        dialog.Closing += pin.OnClosing;
        // Opened from the line-setup modal, focus returns to that modal.
        dialog.Closing += (_, e) => { if (e.Cancel) return; _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (LineForm is not null && LineForm != dialog) LineForm.Focus();
        }, DispatcherPriority.Input); };
        form.Children.Add(errorRow);
        dialog.Content = ModalFrame(dialog, "lock", action == PinAction.Remove ? Quiet.Error : Ui.TextPrimary, action switch
        {
            PinAction.Setup => L.T("Adult-PIN festlegen", "Set adult PIN"),
            PinAction.Change => L.T("Adult-PIN ändern", "Change adult PIN"),
            PinAction.Remove => L.T("Adult-PIN entfernen", "Remove adult PIN"),
            _ => L.T("18+-Inhalte freigeben", "Unlock 18+ content")
        }, message, form, [cancel, save], () => current.Text = next.Text = confirm.Text = "");
        // Setup has no current-PIN field, so focus goes to the new-PIN box. Every other action
        // starts on the current PIN.
        dialog.Opened += (_, _) => _ = Dispatcher.UIThread.InvokeAsync(() => (action == PinAction.Setup ? next : current).Focus(), DispatcherPriority.Input);
        // The finally block runs even if showing the dialog throws, so the fields are cleared and
        // the open flag is released either way.
        try { return await ShowModalAsync<bool>(dialog); }
        finally
        {
            current.Text = next.Text = confirm.Text = ""; // PINs never hang around in dialog controls
            _pinDialogOpen = false;
        }
    }

    internal Window? LineForm { get; private set; }

    /// <summary>
    /// The dialog is modal to this window, and its result is the value passed to Close. Cancel and
    /// Escape pass false.
    /// </summary>
    private Task<T> ShowModalAsync<T>(Window dialog) => dialog.ShowDialog<T>(this);
}
