/*
 * Small handler objects for MainWindow's login, profile, update, adult-content and catalog
 * screens, plus the busy ring drawn by PlaybackSpinner. Each class's creator fills in its public
 * fields, then subscribes its methods to control events or passes them as Func<Task> callbacks.
 * Most handlers dereference these fields without null checks, so every field a handler reads must
 * be set before the handler is attached. Much of the work goes back through the owner MainWindow:
 * line switches, Run, chrome updates, navigation and provider setup. SignInForm, LoginStage and
 * LineTile share one gate: while signIn.IsEnabled is false during a submission, Back, tile clicks
 * and a second submit are all ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Border = Avalonia.Controls.Border;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class LoginStage
    {
        /// <summary>
        /// Shared by the line tiles through LineChoice.scope, which reach the window and the
        /// sign-in button through this stage.
        /// </summary>
        public MainWindow owner;
        public Grid root;
        public Canvas wallHost;
        public Viewbox formHost, whoHost;
        public Control view;
        public TextBlock footer;
        /// <summary>
        /// On a first start the footer stays hidden and Back does not leave the form.
        /// </summary>
        public bool firstStart;
        public TextBox user;
        public Button signIn, addTile;

        /// <summary>
        /// Swaps the sign-in form and the profile selector. It returns early when the requested
        /// panel is already showing, so a repeated request neither replays the animation nor moves
        /// focus.
        /// </summary>
        internal void ShowPanel(bool showForm)
        {
            if (formHost.IsVisible == showForm) return;
            var leaving = showForm ? whoHost : formHost;
            var entering = showForm ? formHost : whoHost;
            leaving.IsVisible = false;
            entering.IsVisible = true;
            // The footer only appears with the selector, and never on a first start.
            footer.IsVisible = !showForm && !firstStart;
            if (Motion.Enabled)
            {
                // Transitions are removed before the start values are set, so the jump to opacity
                // 0 and the offset happens at once instead of animating.
                entering.Transitions = null;
                entering.Opacity = 0;
                // The form rises from 18 px below, and the selector drops from 18 px above, each
                // starting at 98 % scale.
                entering.RenderTransform = TransformOperations.Parse(showForm ? "translateY(18px) scale(0.98)" : "translateY(-18px) scale(0.98)");
                entering.Transitions = new Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(380), Easing = new CubicEaseOut() },
                    new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(520), Easing = StartupOut }
                };
                // The end values are posted at Render priority, after the new transitions are
                // installed, so this second change is the one that animates.
                Avalonia.Threading.Dispatcher.UIThread.Post(delegate
                {
                    entering.Opacity = 1;
                    entering.RenderTransform = TransformOperations.Parse("none");
                }, Avalonia.Threading.DispatcherPriority.Render);
            }
            // Focus on the username is posted at Input priority, so it runs after this handler
            // returns. The add tile gets focus immediately.
            if (showForm)
                Dispatcher.UIThread.Post(delegate { user.Focus(); }, DispatcherPriority.Input);
            else
                addTile.Focus();
        }
        internal void OnAddProfile(object sender, RoutedEventArgs e)
        {
            ShowPanel(true);
        }
        internal void OnShowProfiles(object sender, RoutedEventArgs e)
        {
            ShowPanel(false);
        }
        // Back leaves the sign-in form for the profile selector, so the
        // remaining profiles are still reachable after starting "Add profile".
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only acts while the form is showing, outside a first start, and while no sign-in is
            // running (signIn is disabled during submission). The event is marked handled, so the
            // TextBox does not also delete a character.
            if (e.Key == Key.Back && formHost.IsVisible && !firstStart && signIn.IsEnabled)
            {
                e.Handled = true;
                ShowPanel(false);
            }
        }
        /// <summary>
        /// Sets the end state of the entry reveal: the wall and view become fully opaque and the
        /// view's transform is cleared. It is posted at Render priority so it lands in a later
        /// frame than the starting values.
        /// </summary>
        internal void FadeIn()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(delegate
            {
                wallHost.Opacity = 1;
                view.Opacity = 1;
                view.RenderTransform = TransformOperations.Parse("none");
            }, Avalonia.Threading.DispatcherPriority.Render);
        }
        internal void OnRootAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribes before fading, so the fade runs only on the first attach even if the
            // root is attached again.
            root.AttachedToVisualTree -= OnRootAttached;
            FadeIn();
        }
    }
    /// <summary>
    /// Binds one provider profile to the login stage so that a tile can switch to it.
    /// </summary>
    private sealed class LineChoice
    {
        public ProviderProfile line;
        public LoginStage scope;
        public Func<Task> switchLine;
        internal Task SwitchAsync()
        {
            return scope.owner.SwitchLineAsync(line);
        }
    }
    private sealed class LineTile
    {
        public Button tile;
        public LineChoice choice;
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a sign-in is in progress or a line switch is already under
            // way.
            if (!choice.scope.signIn.IsEnabled || choice.scope.owner._switchingLine)
                return;
            Busy(tile);
            // The delegate is created on the first click and cached in switchLine, so later clicks
            // hand Run the same instance.
            choice.scope.owner.Run(choice.switchLine ??= choice.SwitchAsync);
        }
    }
    internal sealed class SpinnerArc
    {
        public Arc arc;
        internal void StartSpin()
        {
            var visual = Avalonia.Rendering.Composition.ElementComposition.GetElementVisual(arc);
            // Without a composition visual there is nothing to animate, and the arc simply stays
            // still.
            if (visual == null) return;
            // Rotate around the arc's own centre.
            visual.CenterPoint = new Avalonia.Vector3D(66, 66, 0);
            var spin = visual.Compositor.CreateScalarKeyFrameAnimation();
            spin.InsertKeyFrame(0, 0);
            // Rotates from 0 to 2π radians with linear easing, one full turn each 900 ms,
            // repeating forever.
            spin.InsertKeyFrame(1, MathF.PI * 2, new LinearEasing());
            spin.Duration = TimeSpan.FromMilliseconds(900);
            spin.IterationBehavior = Avalonia.Rendering.Composition.Animations.AnimationIterationBehavior.Forever;
            visual.StartAnimation("RotationAngle", spin);
        }
        internal void OnArcAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Started from the attach event, so the arc is in a visual tree when its composition
            // visual is requested.
            StartSpin();
        }
    }
    private sealed class SignInForm
    {
        public TextBox password;
        public Button reveal;
        public Button signIn;
        public TextBox user;
        public TextBlock error;
        public LoginConnection connection;
        public MainWindow owner;
        public CancellationToken ct;
        public Grid root;
        internal void ToggleReveal(object sender, RoutedEventArgs e)
        {
            // PasswordChar '\0' shows the text in plain form, and '●' masks it. Each click flips
            // between the two.
            password.PasswordChar = password.PasswordChar == '\0' ? '●' : '\0';
            // The label names the next action: while the text is plain, the button offers to hide
            // it.
            var label = password.PasswordChar == '\0' ? L.T("Passwort verbergen", "Hide password") : L.T("Passwort anzeigen", "Show password");
            AutomationProperties.SetName(reveal, label);
            ToolTip.SetTip(reveal, label);
        }
        internal async Task SubmitAsync()
        {
            // signIn is disabled for the whole submission, so a second Enter or click returns here
            // without starting another one.
            if (!signIn.IsEnabled)
                return;
            // The username must have non-whitespace text. The password only needs to be non-empty,
            // so a password of spaces passes. Focus goes to the first missing field.
            if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrEmpty(password.Text))
            {
                error.Text = L.T("Bitte Benutzername und Passwort eingeben.", "Please enter your username and password.");
                error.IsVisible = true;
                (string.IsNullOrWhiteSpace(user.Text) ? user : password).Focus();
                return;
            }
            // Resolve the provider while the sign-in form is still in place so a
            // bad address reports beside the form it belongs to. Once commitment
            // begins the form steps back and the orchestrator owns reporting.
            string serverUrl = null;
            if (connection.CustomSelected)
            {
                if (!AppConfig.TryNormalizeServer(connection.Server.Text, out var custom))
                {
                    // An empty address and a malformed one get different messages. Either way the
                    // connection panel is expanded and the server box is focused.
                    error.Text = string.IsNullOrWhiteSpace(connection.Server.Text)
                        ? L.T("Bitte die Serveradresse deines Anbieters eingeben oder einen RALDEZA-Server wählen.", "Please enter your provider's server address or choose a RALDEZA server.")
                        : L.T("Bitte eine gültige Serveradresse eingeben, z. B. http://dns.anbieter.tv:8080.", "Please enter a valid server address, e.g. http://dns.provider.tv:8080.");
                    error.IsVisible = true;
                    connection.Expand();
                    connection.Server.Focus();
                    return;
                }
                // serverUrl stays null unless the custom option is chosen, and that null is what
                // ApplyProviderAsync receives.
                serverUrl = custom;
            }
            // Disabling signIn here is what the guards in SubmitAsync, LoginStage.OnKeyDown,
            // LineTile and SavedLine check.
            signIn.IsEnabled = user.IsEnabled = password.IsEnabled = false;
            connection.SetEnabled(false);
            signIn.Content = Ui.Row(10, new Control[]
            {
                new Viewbox { Width = 18, Height = 18, Child = new PlaybackSpinner() },
                Ui.Text(L.T("Wird verbunden …", "Connecting …"), 15, Ui.OnAction, FontWeight.SemiBold)
            });
            error.IsVisible = false;
            string endpointToPersist = null;
            try
            {
                await owner.ApplyProviderAsync(serverUrl);
                // Stored preferences are written only when they differ from the current values, so
                // an unchanged choice causes no write.
                if (!owner.IsCustomProvider)
                {
                    var alternative = connection.Selected();
                    // Saved only for a named RALDEZA endpoint; "auto" and "custom" persist as
                    // null so the stored preference falls back to automatic selection.
                    endpointToPersist = alternative is "auto" or "custom" ? null : connection.Selected();
                    if (owner._connectionPreferences.UseHttps != connection.UseHttps())
                        await owner._connectionPreferences.SetAsync(connection.UseHttps());
                    if (owner._connectionPreferences.Endpoint != endpointToPersist)
                        await owner._connectionPreferences.SetEndpointAsync(endpointToPersist);
                    endpointToPersist = null;
                }
                // The password is cleared only after a successful sign-in. After a failure it
                // stays for a retry.
                await owner.SignInAsync(user.Text, password.Text, ct);
                password.Text = "";
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // After cancellation or during shutdown no error is shown. The finally block still
                // restores the controls.
                if (ct.IsCancellationRequested || owner._shuttingDown)
                    return;
                // Only exceptions that are not ServiceException are recorded under "login" and
                // passed to LocalState.ClearSignedOut.
                if (exception is not ServiceException)
                {
                    Diagnostics.Record("login", exception);
                    LocalState.ClearSignedOut(owner._profileDirectory, false);
                }
                error.Text = owner.SignInFailureText(exception);
                error.IsVisible = true;
                // A bad address is only discoverable from the sign-in form, so
                // when that is what failed, expand the advanced option rather
                // than reporting the fault without showing how to repair it.
                if (exception is ServiceException provider &&
                    provider.Failure is ServiceFailure.CouldNotConnect or ServiceFailure.Unauthorized or ServiceFailure.InvalidResponse)
                {
                    connection.Expand();
                    // The advice in the message names the other candidates, so
                    // measure them without another round trip of the user's.
                    owner.CheckEndpointsAsync(true);
                }
                // The form may have stepped back while committing. Its root is put back as the
                // window content so the error appears beside it.
                if (owner.Content != root)
                    owner.Content = root;
            }
            finally
            {
                // Runs on success, failure and cancellation alike, restoring the inputs and the
                // normal "Sign in" label.
                signIn.IsEnabled = user.IsEnabled = password.IsEnabled = true;
                connection.SetEnabled(true);
                signIn.Content = Ui.Row(10, new Control[]
                {
                    Ui.Text(L.T("Anmelden", "Sign in"), 15, Ui.OnAction, FontWeight.SemiBold),
                    Ui.Icon("chevron-right", Ui.OnAction, 16)
                });
            }
        }
        internal async void OnSignInClick(object sender, RoutedEventArgs e)
        {
            // An async void event wrapper. The IsEnabled guard at the top of SubmitAsync is what
            // prevents overlapping runs.
            await SubmitAsync();
        }
        internal void OnUserKeyDown(object sender, KeyEventArgs e)
        {
            // From username, Enter moves to the password rather than submitting
            // while the password is still empty.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            password.Focus();
        }
        internal async void OnPasswordKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Enter in the password box submits, under the same guard as the button.
            await SubmitAsync();
        }
        internal void OpenWebsite()
        {
            owner.OpenUrl("https://portal.example");
        }
    }
    private sealed class SavedLine
    {
        public ProviderProfile line;
        public SignInForm form;
        public Func<Task> switchLine;
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Ignored while a sign-in is running.
            if (form.signIn.IsEnabled)
                form.owner.Run(SwitchAsync);
        }
        internal Task SwitchAsync()
        {
            return form.owner.SwitchLineAsync(line);
        }
    }
    private sealed class EntryFlag
    {
        public bool entered;
        internal void MarkEntered()
        {
            // Once set, the flag stays set: nothing in this class clears it.
            entered = true;
        }
    }
    private sealed class HeaderChrome
    {
        public MainWindow owner;
        public LayoutTransformControl scaledHeader;
        internal void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The scaled header's height is stored before UpdateChrome runs, so the recalculation
            // sees the new height.
            owner._headerHeight = scaledHeader.Bounds.Height;
            owner.UpdateChrome();
        }
        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            owner.UpdateChrome();
        }
        internal void OnHeaderPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Of all the header's property changes, only visibility causes a recalculation.
            if (e.Property == Visual.IsVisibleProperty)
                owner.UpdateChrome();
        }
    }
    private sealed class PendingRoute
    {
        public MainWindow owner;
        public string route;
        /// <summary>
        /// Holds a route so that navigating to it can be passed around as a Func&lt;Task&gt; and
        /// run later.
        /// </summary>
        internal Task Navigate()
        {
            return owner.NavigateAsync(route);
        }
    }
    private sealed class UpdateProgress
    {
        public Border fill;
        public Border track;
        public double fraction;
        public TextBlock percent;
        public TextBlock detail;
        public double megabytes;
        public MainWindow owner;
        internal void SizeFill()
        {
            // The fill width is the track width times the fraction, floored at 0. For example, a
            // 300 px track at 0.25 gives 75 px.
            fill.Width = Math.Max(0, track.Bounds.Width * fraction);
        }
        internal void OnTrackSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizing the track rescales the fill, so the bar keeps its proportion.
            SizeFill();
        }
        internal void Report(double value)
        {
            // Out-of-range progress values are clamped to 0–1 before use.
            fraction = Math.Clamp(value, 0, 1);
            SizeFill();
            // The percentage is rounded to a whole number, so 0.426 shows as "43 %".
            percent.Text = $"{Math.Round(fraction * 100)} %";
            // When the size is known, the text is the share of megabytes: 0.426 of 30 MB gives
            // "12.8 of 30.0 MB", formatted with L.Culture. Without a size it shows a generic
            // downloading text.
            detail.Text = megabytes > 0 ? (fraction * megabytes).ToString("0.0", L.Culture) + L.T(" von ", " of ") + megabytes.ToString("0.0", L.Culture) + " MB" : L.T("Wird heruntergeladen …", "Downloading …");
        }
        internal Task<string> DownloadAsync(AppRelease release, IProgress<double> progress, CancellationToken ct)
        {
            // Downloads into an "updates" folder under the profile directory, asking for ".dmg" on
            // macOS and ".exe" on every other system.
            return UpdateDownload.DownloadAsync(release, Path.Combine(owner._profileDirectory, "updates"), progress, ct, null, OperatingSystem.IsMacOS() ? ".dmg" : ".exe");
        }
    }
    private sealed class AdultArtwork
    {
        public Func<Control> reveal;
        public string url;
        public int decodeWidth;
        public Stretch stretch;
        public MainWindow owner;
        public Decorator host;
        public Border preview;
        internal Control CreateArtwork()
        {
            // Uses the reveal factory when one is set and returns a control. Otherwise it loads a
            // RemoteImage from url at decodeWidth.
            return reveal?.Invoke() ?? new RemoteImage(url, decodeWidth) { Stretch = stretch };
        }
        internal void RevealIfAllowed()
        {
            // Swaps only while the preview is still in place, so repeated access grants do not
            // rebuild artwork that is already shown.
            if (owner.AdultArtworkVisible && host.Child == preview)
                host.Child = CreateArtwork();
        }
        internal void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Subscribed only while attached, and removed on detach, so the owner's event holds no
            // handler for an image that is off screen. The immediate call covers access that was
            // granted before the attach.
            owner.AdultAccessGranted += RevealIfAllowed;
            RevealIfAllowed();
        }
        internal void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
        {
            owner.AdultAccessGranted -= RevealIfAllowed;
        }
    }
    private sealed class PinDialog
    {
        public Border errorRow;
        public TextBlock error;
        public Window dialog;
        public bool busy;
        public Button save;
        public PinAction action;
        public TextBox next;
        public TextBox confirm;
        public ProfileStore profile;
        public TextBox current;
        public MainWindow owner;
        internal void OnErrorPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Keeps the error row's visibility in step with the error text.
            if (e.Property == Visual.IsVisibleProperty)
                errorRow.IsVisible = error.IsVisible;
        }
        internal void Cancel()
        {
            dialog.Close(false);
        }
        internal async Task SaveAsync()
        {
            // busy blocks a second save and, through OnClosing, stops the dialog from closing
            // mid-save.
            if (busy) return;
            busy = true;
            save.IsEnabled = false;
            error.IsVisible = false;
            try
            {
                if (action == MainWindow.PinAction.Setup || action == MainWindow.PinAction.Change)
                {
                    // Setup and Change need the new PIN and its confirmation to match. A mismatch
                    // is reported as an ArgumentException, and its message is shown in the dialog.
                    if (next.Text != confirm.Text)
                        throw new ArgumentException(L.T("Die PINs stimmen nicht überein.", "The PINs do not match."));
                    await profile.SetAdultPinAsync(next.Text ?? "", current.Text);
                }
                else if (action == MainWindow.PinAction.Remove)
                {
                    await profile.RemoveAdultPinAsync(current.Text ?? "");
                }
                else if (!await profile.UnlockAdultContentAsync(current.Text ?? ""))
                {
                    // Any other action counts as an unlock. A rejected PIN throws with the
                    // profile's own failure message.
                    throw new ArgumentException(profile.PinFailureMessage());
                }
                // busy must be false before closing, because OnClosing cancels the close while
                // busy is set.
                busy = false;
                // If the window switched to another profile during the save, the dialog closes
                // with false and no access event is raised.
                if (!ReferenceEquals(owner._profile, profile))
                {
                    dialog.Close(false);
                    return;
                }
                dialog.Close(true);
                // AdultArtwork instances subscribed to this event reveal their images when it
                // fires.
                if (profile.AdultContentAccessible)
                    owner.AdultAccessGranted?.Invoke();
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // Validation messages are shown as they are, while file and permission errors get
                // a generic retry text. Other exception types are not caught here. The current-PIN
                // box is cleared, and focus returns to the new PIN for Setup or the current PIN
                // otherwise.
                error.Text = exception is ArgumentException ? exception.Message : L.T("Die PIN konnte nicht gespeichert werden. Bitte erneut versuchen.", "The PIN could not be saved. Please try again.");
                error.IsVisible = true;
                current.Text = "";
                (action == MainWindow.PinAction.Setup ? next : current).Focus();
            }
            finally
            {
                busy = false;
                save.IsEnabled = true;
            }
        }
        internal void OnSaveClick(object sender, RoutedEventArgs e)
        {
            owner.Run(SaveAsync);
        }
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                owner.Run(SaveAsync);
            }
            // Back closes the dialog only when no save is running. Enter is checked separately, so
            // both tests run on every key.
            if (e.Key == Key.Back && !busy)
            {
                e.Handled = true;
                dialog.Close(false);
            }
        }
        internal void OnClosing(object sender, WindowClosingEventArgs e)
        {
            // Never abandon a running save: its write may still land after the
            // dialog is gone.
            if (busy) e.Cancel = true;
        }
        internal void CloseIfIdle()
        {
            // A close request from outside is ignored while a save is running.
            if (!busy)
                dialog.Close(false);
        }
        internal void OnOpened(object sender, EventArgs e)
        {
            (action == MainWindow.PinAction.Setup ? next : current).Focus();
        }
    }
    private sealed class CatalogSource
    {
        public MainWindow owner;
        public MediaKind kind;
        public CancellationToken ct;
        /// <summary>
        /// Binds a media kind and a cancellation token so the two loaders can be passed as
        /// parameterless callbacks.
        /// </summary>
        internal Task<IReadOnlyList<CatalogItem>> LoadCatalogAsync()
        {
            return owner._xc.CatalogAsync(kind, ct);
        }
        internal Task<IReadOnlyList<Category>> LoadCategoriesAsync()
        {
            return owner._xc.CategoriesAsync(kind, ct);
        }
    }
    private sealed class CatalogSnapshot
    {
        public IReadOnlyList<CatalogItem> known;
        public IReadOnlyList<CatalogItem> items;
        public IReadOnlyList<Category> knownCategories;
        public IReadOnlyList<Category> categories;
        internal bool IsUnchanged()
        {
            // Compares element by element, in order, using each item's equality. All four lists
            // must be non-null, or SequenceEqual throws.
            return known.SequenceEqual(items) && knownCategories.SequenceEqual(categories);
        }
    }
}

/// <summary>The busy ring: an accent arc that turns once every 0.9 s while it is on screen.</summary>
internal sealed class PlaybackSpinner : Panel
{
    public PlaybackSpinner()
    {
        // 132 pixels matches the 66-pixel rotation centre used in SpinnerArc.StartSpin.
        Width = Height = 132;
        // A rounded 110-degree stroke in the action colour. It is not hit-testable, so it does not
        // take pointer input.
        var arc = new Arc
        {
            Width = 132, Height = 132, StartAngle = -90, SweepAngle = 110, StrokeThickness = 10,
            StrokeLineCap = PenLineCap.Round, Stroke = Ui.Action, IsHitTestVisible = false,
        };
        // The handler object is kept only by this subscription. It starts the spin when the arc is
        // attached.
        arc.AttachedToVisualTree += new MainWindow.SpinnerArc { arc = arc }.OnArcAttached;
        Children.Add(arc);
    }
}
