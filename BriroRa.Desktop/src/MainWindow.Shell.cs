/*
 * Builds the titlebar line pill and its popup menu, switches the app between saved provider lines,
 * and installs the shell-wide keyboard routes. InitializeLines repaints the pill whenever the
 * profile list changes and adds tunnelling key and text handlers that either start SwitchLineAsync
 * or open a search. SwitchLineAsync leaves the current session, points the connection at the
 * chosen line, and signs in. If that fails, it tries to restore the previous line and, failing
 * that, falls back to the login screen; _switchingLine keeps two switches from overlapping.
 * LinePill creates the controls that RefreshLinePill and OpenLineMenu update, and both do nothing
 * until it has run.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using BriroRa.Core;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    // The titlebar pill and its line menu. A chip at the left of the bar showing the
    // current provider under a coloured initials mark, with a chevron for the menu.
    //
    // The key routes belong to the shell, so they live here:
    //   • Alt+1…9       — switch lines from anywhere;
    //   • Ctrl+F        — open the search.
    // "/" opens the search too, unless a text field has focus.

    private static async Task<Account> ProbeLineAsync(string server, string username, string password, CancellationToken ct)
    {
        // A throwaway client with a 12-second timeout is used only for this login attempt and is
        // disposed when the method returns; the live connection is not touched.
        using var probe = new XcClient(server, null, TimeSpan.FromSeconds(12));
        return await probe.LoginAsync(username, password, ct);
    }

    internal ProviderProfiles Lines => _lines;

    internal bool SwitchingLine => _switchingLine;

    private void InitializeLines()
    {
        // Post marshals the repaint onto the UI thread, so the pill can be refreshed safely even
        // when Changed is raised from another thread.
        _lines.Changed += () => Dispatcher.UIThread.Post(RefreshLinePill);

        // Tunnel routing lets the window see the key before a focused child such as a TextBox. The
        // route only acts on a bare Alt (Alt+Shift is ignored), after sign-in, with no player, and
        // while the stage is the window content.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Handled || e.KeyModifiers != KeyModifiers.Alt || _xc.Account == null || _player != null || Content != _stage)
                return;

            // Maps both digit rows to a zero-based index, e.g. D3 gives 2 and NumPad1 gives 0; any
            // other key gives -1.
            int index = e.Key switch { >= Key.D1 and <= Key.D9 => e.Key - Key.D1, >= Key.NumPad1 and <= Key.NumPad9 => e.Key - Key.NumPad1, _ => -1 };
            // Keys past the end of the list fall through unhandled, e.g. Alt+5 with two lines
            // gives index 4, which is at least 2.
            if (index < 0 || index >= _lines.All.Count) return;

            e.Handled = true;
            var line = _lines.All[index];
            Run(() => SwitchLineAsync(line));
        }, RoutingStrategies.Tunnel);

        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Requires Control alone, so Ctrl+Shift+F is not taken, and stays out of the way while
            // a player exists.
            if (e.Handled || e.Key != Key.F || e.KeyModifiers != KeyModifiers.Control || _player != null) return;
            // The delegate is read once into a local, so the null check and the call use the same
            // value.
            var search = _dockSearch;
            if (search != null)
            {
                // The shell decides where the search opens and takes focus.
                e.Handled = true;
                search(true);
            }
            else
            {
                // No shell: the header field, when it is visible.
                var field = _headerSearch;
                // The pattern needs a non-null field that is visible together with all its
                // ancestors; otherwise the event stays unhandled for other handlers.
                if (field is not { IsEffectivelyVisible: true }) return;
                e.Handled = true;
                field.Focus();
                field.SelectAll();
            }
        }, RoutingStrategies.Tunnel);

        AddHandler(TextInputEvent, (_, e) =>
        {
            // Matching TextInput rather than a key means the typed character decides, whatever the
            // keyboard layout. If FocusManager is null, the test yields null, which is not a
            // TextBox, so the search still opens.
            if (e.Handled || e.Text != "/" || _player != null || FocusManager?.GetFocusedElement() is TextBox) return;
            var search = _dockSearch;
            if (search != null)
            {
                e.Handled = true;
                search(true);
            }
            else
            {
                var field = _headerSearch;
                if (field is not { IsEffectivelyVisible: true }) return;
                e.Handled = true;
                field.Focus();
                field.SelectAll();
            }
        }, RoutingStrategies.Tunnel);
    }

    // The server a line connects to: the default server for built-in lines, else its own host.
    private string LineServer(ProviderProfile line) => line.BuiltIn
        ? _defaultServer
        : (line.UseHttps ? "https://" : "http://") + line.Host;

    // The server without its scheme and trailing slash.
    private static string HostOf(string server)
    {
        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (server.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                return server.Substring(scheme.Length).TrimEnd('/');
        }
        return server.TrimEnd('/');
    }

    /// <summary>
    /// Authority keeps a non-default port with the host. A default server that does not parse as an
    /// absolute URI is shown as it is.
    /// </summary>
    private string BuiltInHost => Uri.TryCreate(_defaultServer, UriKind.Absolute, out var uri)
        ? uri.Authority
        : _defaultServer;

    /// <summary>
    /// Prefixing a scheme lets a bare host parse. IdnHost gives the ASCII form of internationalised
    /// names, and the comparison ignores case and any port. An unparsable host counts as not
    /// built-in.
    /// </summary>
    internal bool IsBuiltInHost(string host) => Uri.TryCreate("http://" + host, UriKind.Absolute, out var uri)
        && _defaultEndpoints.Any(e => string.Equals(e.Host, uri.IdnHost, StringComparison.OrdinalIgnoreCase));

    private string LineHostLabel(ProviderProfile line) => line.BuiltIn ? BuiltInHost : line.Host;

    // Points the connection at the line's server; built-in lines also carry their transport preference.
    private async Task ApplyLineAsync(ProviderProfile line)
    {
        await ApplyProviderAsync(line.BuiltIn ? null : LineServer(line));
        // The preference is written only when it differs from the stored one, so re-applying a
        // line makes no needless SetAsync call.
        if (line.BuiltIn && _connectionPreferences.UseHttps != line.UseHttps)
            await _connectionPreferences.SetAsync(line.UseHttps);
    }

    internal async Task SwitchLineAsync(ProviderProfile line, bool force = false)
    {
        // A request that arrives during another switch or during shutdown is dropped, not queued.
        if (_switchingLine || _shuttingDown) return;
        // Choosing the already-active line while signed in does nothing unless force is set; with
        // no session, even the active line goes through a full sign-in.
        if (!force && _profile != null && _lines.ActiveId == line.Id) return;

        _switchingLine = true;
        // The previous line is captured only when a session exists, so the restore attempt below
        // happens only when there was something to go back to.
        var previous = _profile == null ? null : _lines.Active;
        try
        {
            if (_profile != null) await LeaveSessionAsync();

            // Activating a line is explicit user intent: clear any sign-out cutoff before connecting.
            LocalState.ClearSignedOut(_profileDirectory, false);
            // The same token is used for the new sign-in and for the fallback; once it is
            // cancelled, failures end the method quietly with no notice or login screen.
            var token = NextPage();
            _restoringRememberedSession = true;
            ShowStartup(L.T("Wechsle zu " + line.Name + " …", "Switching to " + line.Name + " …"));
            try
            {
                await ApplyLineAsync(line);
                // _pendingLine is set before each sign-in attempt and cleared when that attempt
                // fails.
                _pendingLine = line;
                await SignInAsync(line.Username, line.Password, token);
                // The toast names the line the profiles report as active after sign-in, and the
                // requested line only when none is active.
                ShowLineToast(_lines.Active ?? line);
                ScheduleJumpListRefresh();
                return;
            }
            catch (Exception e)
            {
                _pendingLine = null;
                if (_shuttingDown || token.IsCancellationRequested) return;
                // Service errors and cancellations are expected outcomes and are not recorded;
                // only other exceptions go to diagnostics.
                if (e is not ServiceException && e is not OperationCanceledException)
                    Diagnostics.Record("line-switch", e);

                var why = SignInFailureText(e);

                // A bad line must never strand the user: put the previous line back first.
                // The login screen is the fallback of the fallback.
                if (previous != null && previous.Id != line.Id)
                {
                    // The restore is skipped when the failed line is itself the previous one, as
                    // in a forced reconnect of the active line.
                    try
                    {
                        StartupProgress(L.T("Zurück zu " + previous.Name + " …", "Back to " + previous.Name + " …"));
                        await ApplyLineAsync(previous);
                        _pendingLine = previous;
                        await SignInAsync(previous.Username, previous.Password, token);
                        Notify(L.T("„" + line.Name + "“ konnte nicht verbunden werden: " + why + " Du bist wieder bei „" + previous.Name + "“.",
                                    "Could not connect “" + line.Name + "”: " + why + " You are back on “" + previous.Name + "”."));
                        return;
                    }
                    catch (Exception inner) when (inner is not OperationCanceledException)
                    {
                        // Reached for any restore failure except cancellation, which the filter
                        // lets escape the method after the finally clears the switching flag.
                        _pendingLine = null;
                        Diagnostics.Record("line-switch-back", inner);
                    }
                }

                // Checked again because the restore attempt awaited, and shutdown or cancellation
                // may have happened in the meantime.
                if (_shuttingDown || token.IsCancellationRequested) return;
                _restoringRememberedSession = false;
                ShowLogin(L.T("„" + line.Name + "“: ", "“" + line.Name + "”: ") + why);
            }
        }
        finally
        {
            // Runs on every exit, including the early returns and escaping exceptions, so a failed
            // switch never blocks later ones.
            _switchingLine = false;
        }
    }

    /// <summary>Confirms a finished line switch by the line's name.</summary>
    private void ShowLineToast(ProviderProfile line) =>
        Notify(L.T("Verbunden mit „" + line.Name + "“.", "Connected to “" + line.Name + "”."));

    /// <summary>
    /// The text is left empty here; PaintMark later fills in the initials and colour. The mark
    /// ignores hit testing, so pointer input reaches the pill button.
    /// </summary>
    private static Border LineMark(double size, double radius, double font) => new Border
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(radius),
        BorderThickness = new Thickness(1),
        BorderBrush = LineHairline,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
        Child = new TextBlock
        {
            FontSize = font,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            LetterSpacing = 0.3,
        },
    };

    private static void PaintMark(Border mark, string name, int hue)
    {
        mark.Background = ProviderProfiles.Mark(hue);
        // The whole child is replaced, not just its text, so the font size is picked again from
        // the mark's current width.
        mark.Child = new TextBlock
        {
            Text = ProviderProfiles.Initials(name),
            FontSize = mark.Width >= HeaderSolidOffset ? 14 : 12,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            LetterSpacing = 0.3,
        };
    }

    private Control LinePill(bool glass = false)
    {
        // These fields are what RefreshLinePill and OpenLineMenu check before acting; calling
        // LinePill again replaces them with new controls.
        _linePillMark = LineMark(32, radius: 10, font: 12);
        _linePillName = Ui.Text("", 13, Ui.TextPrimary, FontWeight.SemiBold);
        _linePillName.Name = "ProfileName";
        _accountExpiryDot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        _accountExpiryLabel = Ui.Text("", 12, Ui.TextSecondary, FontWeight.Medium);
        _accountExpiryLabel.Name = "AccountExpiry";
        _accountExpiryDate = new TextBlock
        {
            FontFamily = Ui.Mono,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ui.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "AccountExpiryDate",
        };
        // Name and expiry label are capped at 180 units with an ellipsis, while the date keeps its
        // full width.
        foreach (var row in new TextBlock[] { _linePillName, _accountExpiryLabel })
        {
            row.TextWrapping = TextWrapping.NoWrap;
            row.TextTrimming = TextTrimming.CharacterEllipsis;
            row.MaxWidth = 180;
        }
        var expiryRow = Ui.Row(5, _accountExpiryDot, _accountExpiryLabel, _accountExpiryDate);
        _accountExpiryStatus = new Border
        {
            Name = "AccountExpiryStatus",
            Child = Ui.Stack(2, _linePillName, expiryRow),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var chevron = Ui.Icon("chevron-down", Ui.TextTertiary, 13);
        chevron.Width = chevron.Height = 13;
        _linePillChevron = chevron;
        // Without Motion the chevron's rotation changes in one step instead of easing over 280 ms.
        if (Motion.Enabled)
            chevron.Transitions =
            [
                new TransformOperationsTransition
                {
                    Property = RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(280),
                    Easing = new SplineEasing(0.22, 1, 0.36, 1),
                }
            ];

        _linePill = new Button
        {
            Name = "ProfilePill",
            Content = Ui.Row(10, _linePillMark, _accountExpiryStatus, chevron),
            Padding = new Thickness(5, 0, 12, 0),
            MinHeight = 44,
            Height = 44,
            CornerRadius = new CornerRadius(14),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _linePill.Classes.Add("profile-pill");

        var menu = new Popup
        {
            Name = "ProfileMenu",
            PlacementTarget = _linePill,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            HorizontalOffset = 30,
            VerticalOffset = -2,
            IsLightDismissEnabled = true,
            ShouldUseOverlayLayer = true
        };
        // Flips the chevron to point up while the menu is open; Closed restores it.
        menu.Opened += (_, _) =>
        {
            chevron.RenderTransform = TransformOperations.Parse("rotate(180deg)");
            // A transparent popup is not enough: the OS window behind it is black. Set the
            // window's own transparency too so only the panel's paint is visible.
            if (menu.Host is PopupRoot popup)
            {
                popup.TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
                popup.Background = Brushes.Transparent;
            }
        };
        menu.Closed += (_, _) =>
        {
            chevron.RenderTransform = TransformOperations.Parse("none");
            // The close time feeds the 400 ms window checked at pointer-down.
            _lineMenuClosedAt = DateTimeOffset.UtcNow;
        };
        _lineMenu = menu;

        // Light dismiss closes the menu before Click fires, so remember at pointer-down whether it was open.
        bool wasOpen = false;
        // If light dismiss closed the menu during this press, or up to 400 ms before it, wasOpen
        // is true. Click then treats the press as a close request instead of reopening the menu.
        _linePill.AddHandler(PointerPressedEvent, (_, _) => wasOpen = menu.IsOpen || DateTimeOffset.UtcNow - _lineMenuClosedAt < TimeSpan.FromMilliseconds(400), RoutingStrategies.Tunnel);
        _linePill.Click += (_, _) =>
        {
            bool open = menu.IsOpen || wasOpen;
            // The flag is reset after every click so it cannot affect the next one.
            wasOpen = false;
            if (open) CloseLineMenu(); else OpenLineMenu();
        };

        var host = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            BorderBrush = LineHairline,
            Child = _linePill,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        if (glass)
        {
            host.Background = DockFill;
            host.BoxShadow = BoxShadows.Parse("0 10 32 0 #40000000");
        }
        // The popup sits in the same panel as the pill, so it is in the visual tree next to its
        // placement target.
        var panel = new Panel();
        panel.Children.Add(host);
        panel.Children.Add(menu);
        Quiet.Look(panel, s => s.OfType<Button>().Class("profile-pill"), Brushes.Transparent, Quiet.Rest);
        // An initial paint, so the pill shows a name and expiry before any change event arrives.
        RefreshLinePill();
        RefreshAccountExpiryLabel(DateTimeOffset.UtcNow);
        return panel;
    }

    private void CompactLinePill(bool compact)
    {
        // Compact mode hides the name and expiry stack, leaving just the mark and chevron.
        if (_accountExpiryStatus != null)
            _accountExpiryStatus.IsVisible = !compact;
    }

    private void RefreshLinePill()
    {
        // Does nothing until LinePill has created the controls.
        if (_linePillMark is null || _linePillName is null || _linePill is null) return;

        var line = _lines.Active;
        // Without an active line, a custom provider is named from its configured host and the
        // built-in one gets a fixed name; the hue falls back to the first in the list.
        var name = line?.Name ?? (IsCustomProvider ? ProviderProfiles.DefaultName(HostOf(_config.Server)) : "RALDEZA");
        PaintMark(_linePillMark, name, line?.Hue ?? ProviderProfiles.Hues[0]);
        _linePillName.Text = name;
        var accessibleName = L.T(
            "Profil " + name + " · Profile wechseln und verwalten",
            "Profile " + name + " · Switch and manage profiles");
        // Screen readers hear both the current profile and what the button does, since the visible
        // text shows only the name.
        AutomationProperties.SetName(_linePill, accessibleName);
    }

    private void OpenLineMenu()
    {
        if (_lineMenu is null || _linePill is null) return;
        // Over a playing video the menu leaves the overlay layer and sits wrapped in its own panel.
        var overPlayer = _player is { IsPictureInPicture: false };
        // The menu is rebuilt on every open, so it always reflects the current lines.
        var panel = BuildLineMenu();
        _lineMenu.ShouldUseOverlayLayer = !overPlayer;
        _lineMenu.Child = overPlayer ? new Panel { Children = { panel } } : panel;
        _lineMenu.IsOpen = true;
    }

    private void CloseLineMenu()
    {
        var menu = _lineMenu;
        // Only an open menu is closed; a missing or already closed menu is left as it is.
        if (menu is { IsOpen: true }) menu.IsOpen = false;
    }
}
