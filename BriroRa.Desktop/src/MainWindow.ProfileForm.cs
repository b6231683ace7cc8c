/*
 * Builds and runs the modal dialog that adds a provider line or edits one, and acts on the result
 * only after the dialog has closed. ShowLineFormAsync keeps local state that its lambdas and local
 * functions share: the chosen hue and scheme, the last test result, the running probe task and a
 * syncing flag. Field edits clear the test result and call UpdateForm, which recomputes the
 * normalized host and the button states. The test and save actions run through Run and read that
 * host. Follow-up work is parked in after and awaited once the modal has returned and LineForm is
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only one form can be open at a time. A second call brings the open dialog to the front and
    /// returns at once, without waiting for it to close.
    /// </summary>
    internal async Task ShowLineFormAsync(ProviderProfile? existing)
    {
        if (LineForm is not null)
        {
            LineForm.Activate();
            return;
        }

        bool edit = existing != null;
        // isActive is true only when editing the line whose Id equals _lines.ActiveId while
        // _xc.Account is set. It disables removal and makes a save reconnect with the new details.
        bool isActive = edit && existing!.Id == _lines.ActiveId && _xc.Account != null;
        // Save writes the form's values into this object before storing it. Until then, hue and
        // useHttps live in locals that the swatches and the scheme menu change.
        var line = existing?.Copy() ?? new ProviderProfile { Hue = _lines.NextHue() };
        int hue = line.Hue;
        bool useHttps = line.UseHttps;

        var title = edit ? L.T("Profil bearbeiten", "Edit profile") : L.T("Neues Profil", "New profile");
        var dialog = ModalWindow(title, 616);
        dialog.Name = "ProfileForm";
        // Set by Save or Remove and awaited only after ShowModalAsync returns, so switching or
        // redrawing happens with the dialog already gone.
        Func<Task>? after = null;
        // The verification panel and the form's buttons are refreshed by these once both exist;
        // a pasted link's fields are guessed after a short pause.
        Action UpdateCheck = null!, UpdateForm = null!;
        // Holds the pending 600 ms timer from ScheduleGuess; InvalidateLineGuess disposes it so
        // only the latest pause in typing can apply a link.
        IDisposable? guess = null;

        // Inputs with the line-input class lose their own background, border and padding, so the
        // surrounding well Border supplies the visible look.
        dialog.Styles.Add(new Style(s => s.OfType<TextBox>().Class("line-input"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                        new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0)),
                        new Setter(Layoutable.MinHeightProperty, 42d),
                        new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                        new Setter(TextBox.CaretBrushProperty, Ui.TextPrimary),
                        new Setter(TextBox.SelectionBrushProperty, Brush.Parse("#59FFFFFF")) }
        });
        // Adds one template style per state so PART_BorderElement stays transparent and borderless
        // at rest, on hover and on focus. The empty string builds the selector with no
        // pseudo-class.
        foreach (string state in new[] { "", ":pointerover", ":focus" })
        {
            dialog.Styles.Add(new Style(s => (state.Length == 0
                    ? s.OfType<TextBox>().Class("line-input")
                    : s.OfType<TextBox>().Class("line-input").Class(state))
                .Template()
                .OfType<Border>()
                .Name("PART_BorderElement"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent),
                            new Setter(Border.BorderThicknessProperty, new Thickness(0)) }
            });
        }

        Quiet.Look(dialog, s => s.OfType<Button>().Class("line-chip"), Brush.Parse("#0FFFFFFF"), Quiet.Hover);
        Quiet.Look(dialog, s => s.OfType<Button>().Class("line-plain"), Brushes.Transparent, Quiet.Rest);
        // Resting background shared by every well that FieldWell builds.
        var chipRest = Brush.Parse("#14FFFFFF");

        // ---- header ----
        var mark = LineMark(40, 12, 14);
        mark.VerticalAlignment = VerticalAlignment.Top;
        var name = new TextBox
        {
            Name = "ProfileName", Watermark = L.T("z. B. Zuhause, Ferienhaus", "e.g. Home, Holiday flat"),
            Text = line.Name, FontSize = 14, MaxLength = 40
        };
        var heading = Ui.Text(title, 24, Ui.TextPrimary, FontWeight.SemiBold);
        var subtitle = Ui.Text(edit ? L.T("Änderungen gelten sofort für dieses Profil.", "Changes apply to this profile right away.")
            : L.T("Füge eine weitere IPTV-Line hinzu. Du kannst jederzeit oben rechts wechseln.",
                "Add another IPTV line. You can switch at any time at the top right."), 14, Ui.TextSecondary);
        subtitle.LineHeight = 20;
        var close = Ui.IconButton("close", L.T("Dialog schließen", "Close dialog"),
            () => dialog.Close());
        close.VerticalAlignment = VerticalAlignment.Top;
        close.Width = close.Height = 36;
        close.MinWidth = close.MinHeight = 36;
        close.Padding = new Thickness(10);
        var titles = Ui.Stack(6, heading, subtitle);
        Grid.SetColumn(titles, 1);
        Grid.SetColumn(close, 2);
        // The mark and close button take Auto columns, so the titles in the star column get the
        // remaining width.
        var header = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 16,
            Margin = new Thickness(28, 28, 22, 0),
            Children = { mark, titles, close }
        };

        // ---- server ----
        var host = new TextBox { Name = "ProfileHost", Watermark = L.T("server.anbieter.tv:8080", "server.provider.tv:8080"),
            FontFamily = Ui.Mono, FontSize = 13 };
        // Both are filled by UpdateScheme from useHttps, so the chip always shows the current
        // scheme.
        var schemeIcon = new ContentControl();
        var schemeLabel = new TextBlock { FontFamily = Ui.Mono, FontSize = 12, Foreground = Ui.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center };
        var scheme = new Button
        {
            Name = "ProfileScheme",
            Content = Ui.Row(5, schemeIcon, schemeLabel, Ui.Icon("chevron-down", Ui.TextTertiary, 10)),
            Padding = new Thickness(8, 5), MinHeight = 0, CornerRadius = new CornerRadius(8)
        };
        scheme.Classes.Add("line-chip");
        var hostWell = FieldWell(host, scheme, null);
        // Set after FieldWell because FieldWell overwrites the leading control's margin with its
        // own default.
        scheme.Margin = new Thickness(7, 0, 4, 0);
        var hostNote = Ui.Text("", 12, Ui.TextTertiary);
        hostNote.IsVisible = false;
        var https = SchemeButton(true);
        var http = SchemeButton(false);
        var schemeMenu = Ui.Stack(2, https, http);
        Quiet.Look(schemeMenu, s => s.OfType<Button>().Class("line-plain"), Brushes.Transparent, Quiet.Rest);
        // The -44 horizontal offset cancels the border's 44 left margin, so the visible card lines
        // up with the chip's left edge while the margins leave the box shadow room inside the
        // popup.
        var flyout = new Popup
        {
            PlacementTarget = scheme, Placement = PlacementMode.BottomEdgeAlignedLeft,
            HorizontalOffset = -44,
            VerticalOffset = 6, IsLightDismissEnabled = true, ShouldUseOverlayLayer = true,
            Child = new Border
            {
                Margin = new Thickness(44, 0, 44, 52), Padding = new Thickness(6),
                CornerRadius = new CornerRadius(14), Background = MenuFill,
                BorderThickness = new Thickness(1), BorderBrush = LineHairline,
                BoxShadow = BoxShadows.Parse("0 12 32 0 #8C000000"),
                Child = schemeMenu
            }
        };
        // Stamped by SetScheme when it closes the menu; the pointer handler reads it to tell a
        // fresh press from the one that just chose a scheme.
        var schemeWasOpen = false;
        var schemeClosedAt = DateTimeOffset.MinValue;
        // Repaints the chip after the popup closes, whether by choice or light dismiss, posted at
        // Loaded priority so it runs after the current input pass.
        flyout.Closed += (_, _) => Dispatcher.UIThread.Post(() => UpdateScheme(), DispatcherPriority.Loaded);
        scheme.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // When the host text is a rooted file path, pressing the chip opens nothing.
            if (Path.IsPathRooted(host.Text))
            {
                return;
            }

            // A press counts as a reopen when the menu is already open or SetScheme closed it less
            // than 120 ms ago. For example, a choice made 50 ms earlier gives 50 < 120, so the
            // press is ignored instead of reopening the menu.
            bool reopen = flyout!.IsOpen || (DateTimeOffset.UtcNow - schemeClosedAt).TotalMilliseconds < 120;
            // Only unhandled left or right presses open the menu. Marking the event handled stops
            // it from bubbling further up the tree.
            if (!e.Handled
                && e.GetCurrentPoint(this).Properties.PointerUpdateKind is PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.RightButtonPressed
                && !reopen)
            {
                flyout.IsOpen = true;
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, false);
        // The click is swallowed so nothing above the chip reacts to it; the menu itself is opened
        // by the pointer handler.
        scheme.Click += (_, e) =>
        {
            e.Handled = true;
            schemeWasOpen = flyout!.IsOpen;
        };
        ((Grid)hostWell.Well.Child!).Children.Add(flyout);
        var user = new TextBox
        {
            Name = "ProfileUsername", Watermark = L.T("Benutzername", "Username"), Text = line.Username,
            FontSize = 14
        };
        var password = new TextBox
        {
            Name = "ProfilePassword", Watermark = L.T("Passwort", "Password"), Text = line.Password,
            PasswordChar = '●', FontSize = 14
        };
        var eye = new Button
        {
            Name = "ProfileRevealPassword",
            Content = Ui.Icon("eye", Ui.TextTertiary, 16),
            Width = 32, Height = 32, MinWidth = 0, MinHeight = 0, Padding = new Thickness(7),
            CornerRadius = new CornerRadius(8)
        };
        eye.Classes.Add("line-plain");
        AutomationProperties.SetName(eye, L.T("Passwort anzeigen", "Show password"));
        // A PasswordChar of '\0' shows plain text. A non-zero char therefore means the password is
        // hidden and this click reveals it; the next click hides it again.
        eye.Click += (_, e) => { e.Handled = true; SetPasswordReveal(password.PasswordChar != '\0'); };
        var nameCell = FieldWell(name, FieldIcon("tv"), null);
        var userWell = FieldWell(user, FieldIcon("user"), null);
        var passWell = FieldWell(password, FieldIcon("lock"), eye);
        AutomationProperties.SetName(name, L.T("Profilname", "Profile name"));
        AutomationProperties.SetName(host, L.T("Server-URL", "Server URL"));
        AutomationProperties.SetName(user, L.T("Benutzername", "Username"));
        AutomationProperties.SetName(password, L.T("Passwort", "Password"));

        // ---- accent colour ----
        var swatches = Ui.Row(8);
        swatches.VerticalAlignment = VerticalAlignment.Center;
        swatches.MinHeight = 44;
        // One swatch per hue in ProviderProfiles.Hues; Tag keeps the hue so UpdateSwatches can
        // find the selected one.
        foreach (int value in ProviderProfiles.Hues)
        {
            var swatch = new Button
            {
                Tag = value, Width = 34, Height = 34, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(2), CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(2),
                Content = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(8),
                    Background = ProviderProfiles.Mark(value), BorderThickness = new Thickness(1), BorderBrush = LineHairline
                }
            };
            swatch.Classes.Add("line-plain");
            // Choosing a colour changes only the local hue. The swatch borders, the check icon and
            // the mark follow at once, and the profile receives the hue on Save.
            swatch.Click += (_, e) => { e.Handled = true; hue = value; UpdateSwatches(); UpdateCheck(); UpdateForm(); };
            swatches.Children.Add(swatch);
        }

        // ---- "ready to use" verification panel ----
        var checkIcon = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), VerticalAlignment = VerticalAlignment.Center };
        var checkTitle = Ui.Text("", 14, Ui.TextPrimary, FontWeight.SemiBold);
        var checkSub = new TextBlock { FontSize = 12, Foreground = Ui.TextSecondary, TextWrapping = TextWrapping.Wrap, LineHeight = 17 };
        var checkAction = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        var checkText = Ui.Stack(2, checkTitle, checkSub);
        Grid.SetColumn(checkText, 1);
        Grid.SetColumn(checkAction, 2);
        // Stays hidden until a test leaves a result in verified.
        var check = new Border
        {
            Name = "ProfileCheck", IsVisible = false, CornerRadius = new CornerRadius(14),
            Background = Brush.Parse("#0DFFFFFF"), BorderThickness = new Thickness(1), BorderBrush = Ui.Hairline,
            Padding = new Thickness(16, 14),
            Child = new Grid { ColumnDefinitions = new("32,*,Auto"), ColumnSpacing = 12, Children = { checkIcon, checkText, checkAction } }
        };
        // The polite live setting lets assistive tools announce a new test result without
        // interrupting.
        AutomationProperties.SetLiveSetting(check, AutomationLiveSetting.Polite);

        // ---- quick setup ----
        var quick = new TextBox
        {
            Name = "ProfileQuickLink",
            Watermark = L.T("M3U- oder Xtream-Link einfügen – Felder füllen sich selbst",
                "Paste an M3U or Xtream link – the fields fill themselves"),
            FontFamily = Ui.Mono, FontSize = 13
        };
        quick.Classes.Add("line-input");
        AutomationProperties.SetName(quick, L.T("M3U- oder Xtream-Link", "M3U or Xtream link"));
        var apply = Ui.Button(L.T("Übernehmen", "Apply"), null, "primary");
        apply.Name = "ProfileQuickApply";
        apply.MinHeight = 36; apply.Padding = new Thickness(14, 0);
        apply.CornerRadius = new CornerRadius(10); apply.Margin = new Thickness(0, 6, 6, 6);
        var quickIcon = Ui.Icon("link", Signal, 18);
        quickIcon.Margin = new Thickness(14, 0, 6, 0);
        quickIcon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(quick, 1);
        Grid.SetColumn(apply, 2);
        var quickRow = new Border
        {
            CornerRadius = new CornerRadius(14), Background = Brush.Parse("#2445C6FF"),
            Child = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Children = { quickIcon, quick, apply } }
        };
        var quickHint = Ui.Text("", 12, Quiet.Error);
        quickHint.IsVisible = false;

        var sep = new Grid { ColumnDefinitions = new("*,Auto,*"), ColumnSpacing = 12 };
        var orText = Ui.Text(L.T("ODER MANUELL", "OR MANUALLY"), 11, Ui.TextTertiary, FontWeight.SemiBold);
        orText.LetterSpacing = 1.5;
        Grid.SetColumn(orText, 1);
        var orRightLine = new Border { Height = 1, Background = Ui.Hairline, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(orRightLine, 2);
        sep.Children.Add(new Border { Height = 1, Background = Ui.Hairline, VerticalAlignment = VerticalAlignment.Center });
        sep.Children.Add(orText);
        sep.Children.Add(orRightLine);
        // True while the form writes fields itself. It keeps TextChanged handlers from treating
        // those writes as user edits, so they reset no test result and start no guess timer.
        var syncing = false;
        // verified is null when there is nothing to show, and true or false for the outcome of the
        // last test. RunTest stores the server and username it tested in verifiedFor.
        bool? verified;
        string? verifiedFor;
        apply.Click += (_, e) => { e.Handled = true; ApplyQuickLink(); };

        // Each user edit of the link box restarts the 600 ms guess. Writes made while syncing,
        // such as clearing the box after applying, do not.
        quick.TextChanged += (_, e) =>
        {
            e.Handled = true;
            if (!syncing)
            {
                ScheduleGuess();
            }
        };
        // A user edit of the host clears the test result and any pending link guess. The scheme
        // chip and normalizedHost are refreshed on every change, synced ones included.
        host.TextChanged += (_, e) => { e.Handled = true; if (!syncing) { verified = null; verifiedFor = null; InvalidateLineGuess(); } UpdateScheme(); UpdateForm(); };
        name.TextChanged += (_, e) => { e.Handled = true; if (!syncing) verified = null; UpdateForm(); };

        // ---- footer ----
        verified = null;
        // These assignments must stay above UpdateCheck and RunTest: their lambdas read both
        // values, and C# requires captured locals to be definitely assigned first.
        verifiedFor = null;
        // Recomputed by UpdateForm from the host text. FormReady, FormServer and Save read it,
        // which is why RunTest and Save call UpdateForm before anything else.
        var normalizedHost = "";
        var test = Ui.Button(L.T("Verbindung testen", "Test connection"), null, "glass");
        test.Name = "ProfileTest";
        var save = Ui.Button(edit ? L.T("Speichern", "Save") : L.T("Speichern & wechseln", "Save & switch"), null, "primary");
        save.Name = "ProfileSave";
        foreach (var b in new[] { test, save })
        {
            b.MinHeight = 38; b.Padding = new Thickness(16, 0); b.CornerRadius = new CornerRadius(10);
        }
        // Holds the probe task while a test is in progress. While it is non-null, UpdateForm
        // disables test, save and remove, and their handlers return early.
        Task? running = null;
        test.Click += (_, e) => { e.Handled = true; RunTest(); };
        save.Click += (_, e) => { e.Handled = true; Save(); };

        var @remove = Ui.Button(L.T("Entfernen", "Remove"), null, "glass");
        @remove.Name = "ProfileRemove";
        @remove.MinHeight = 38; @remove.Padding = new Thickness(14, 0); @remove.CornerRadius = new CornerRadius(10);
        @remove.IsVisible = edit;
        @remove.Margin = new Thickness(20, 0, 0, 0);
        // The button's content is a TextBlock when it is text-only, so its foreground can be
        // tinted directly.
        if (@remove.Content is TextBlock deleteText) deleteText.Foreground = Quiet.Bad;
        // The active line cannot be removed. The tooltip is allowed on the disabled button so the
        // reason is still shown.
        if (isActive)
        {
            @remove.IsEnabled = false;
            ToolTip.SetTip(@remove, L.T("Das aktive Profil kann nicht entfernt werden. Wechsle vorher zu einem anderen Profil.",
                "The active profile cannot be removed. Switch to another profile first."));
            ToolTip.SetShowOnDisabled(@remove, true);
        }
        // Removal takes two clicks: the first turns the label into a confirmation question and the
        // second deletes.
        var confirmRemove = false;
        @remove.Click += (_, e) =>
        {
            e.Handled = true;
            // No removal while a test is still running.
            if (running != null) return;
            if (!confirmRemove)
            {
                confirmRemove = true;
                if (@remove.Content is TextBlock removeText) removeText.Text = L.T("Verbindung und alle Daten löschen?", "Delete this provider and all its data?");
                UpdateForm(); return;
            }
            // The removal is handed to Run and the dialog closes. Reconnect(null) afterwards only
            // redraws the sign-in page when no profile is loaded and no switch is in progress.
            Run(() => _lines.RemoveAsync(line.Id)); after = async () => await Reconnect(null); dialog.Close();
        };

        // The mark shows the typed name. With no name it shows the default name for the normalized
        // host, and with neither it shows "+".
        UpdateForm = () =>
        {
            normalizedHost = HostOf(host.Text?.Trim() ?? "");
            PaintMark(mark, name.Text?.Trim() is { Length: > 0 } shown ? shown : normalizedHost.Length > 0 ? ProviderProfiles.DefaultName(normalizedHost) : "+", hue);
            // Nothing runs twice while a test is open.
            test.IsEnabled = save.IsEnabled = running is null;
            @remove.IsEnabled = !isActive && running is null;
            // The label goes back to the plain text unless a confirmation is pending, so the
            // question survives later refreshes.
            if (!confirmRemove && @remove.Content is TextBlock removeText) removeText.Text = L.T("Entfernen", "Remove");
        };
        // Only called after a test, a scheme change, a link apply or a colour change; a successful
        // check icon uses the chosen hue's colour, a failed one uses Quiet.Bad.
        UpdateCheck = () =>
        {
            check.IsVisible = verified is not null;
            checkIcon.Background = verified == true ? ProviderProfiles.Mark(hue) : Quiet.Bad;
            checkIcon.Child = Ui.Icon(verified == true ? "check" : "warning", Brushes.White, 16);
            checkTitle.Text = verified == true ? L.T("Bereit zur Nutzung", "Ready to use") : L.T("Verbindung fehlgeschlagen", "Connection failed");
            // Only a failed result offers a retry button; success and no result leave the action
            // slot empty.
            checkAction.Content = verified == false ? Ui.Button(L.T("Erneut testen", "Test again"), "refresh", "glass", RunTest) : null;
        };

        var serverHead = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 8 };
        var hostOptional = Ui.Text(L.T("inkl. Port, falls nötig", "include the port if needed"), 12, Ui.TextTertiary);
        Grid.SetColumn(hostOptional, 1);
        serverHead.Children.Add(FieldLabel(L.T("Server-URL", "Server URL")));
        serverHead.Children.Add(hostOptional);
        var identity = Ui.Stack(8, FieldLabel(L.T("Profilname", "Profile name")), nameCell.Well, nameCell.Note);
        var accent = Ui.Stack(8, FieldLabel(L.T("Farbe", "Colour")), swatches);
        Grid.SetColumn(accent, 1);
        var identityGrid = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 18, Children = { identity, accent } };
        var credentials = Ui.Stack(8, FieldLabel(L.T("Benutzername", "Username")), userWell.Well, userWell.Note);
        var passwordBlock = Ui.Stack(8, FieldLabel(L.T("Passwort", "Password")), passWell.Well, passWell.Note);
        Grid.SetColumn(passwordBlock, 1);
        var accounts = new Grid
        {
            ColumnDefinitions = new("*,*"),
            ColumnSpacing = 14,
            Children = { credentials, passwordBlock }
        };
        var body = Ui.Stack(18);
        // The quick link setup and its separator appear only when adding a line, not when editing.
        if (!edit) body.Children.Add(Ui.Stack(8, FieldLabel(L.T("Schnell einrichten", "Quick setup")), quickRow, quickHint));
        if (!edit) body.Children.Add(sep);
        body.Children.Add(identityGrid);
        body.Children.Add(Ui.Stack(8, serverHead, hostWell.Well, hostWell.Note, hostNote));
        body.Children.Add(accounts);
        body.Children.Add(check);
        body.Margin = new Thickness(28, 24, 28, 24);

        var secure = Ui.Text(L.T("Nur lokal, verschlüsselt", "Stored locally, encrypted"), 12, Ui.TextTertiary);
        secure.TextWrapping = TextWrapping.NoWrap;
        secure.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(secure, L.T("Profile und Passwörter liegen nur auf diesem PC, verschlüsselt für dein Windows-Konto.",
            "Profiles and passwords stay on this PC, encrypted for your Windows account."));
        var lockIcon = Ui.Icon("lock", Ui.TextTertiary, 14);
        Grid.SetColumn(secure, 1);
        var lockNote = new Grid
        {
            ColumnDefinitions = new("Auto,*"), ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { lockIcon, secure }
        };
        var actions = new Grid
        {
            ColumnDefinitions = new("*,Auto,Auto,Auto"), ColumnSpacing = 10,
            Children = { lockNote },
        };
        Grid.SetColumn(@remove, 1);
        actions.Children.Add(@remove);
        Grid.SetColumn(test, 2);
        actions.Children.Add(test);
        Grid.SetColumn(save, 3);
        actions.Children.Add(save);
        var footer = new Border
        {
            Background = Ui.Canvas,
            BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = Ui.Hairline,
            Padding = new Thickness(28, 18),
            Child = actions
        };

        var content = new Grid { RowDefinitions = new("Auto,*,Auto") };
        var scroll = Ui.Scroll(body);
        // Caps the body height; taller content scrolls while the header and footer stay in place.
        scroll.MaxHeight = 640;
        Grid.SetRow(scroll, 1);
        Grid.SetRow(footer, 2);
        content.Children.Add(header);
        content.Children.Add(scroll);
        content.Children.Add(footer);

        var panel = new Border
        {
            Name = "ProfileFormCard", CornerRadius = new CornerRadius(24),
            Background = Ui.Surface,
            ClipToBounds = true, Child = content
        };
        // Stroke and shadow ignore hit tests so clicks reach the panel between them.
        var stroke = new Border { CornerRadius = new CornerRadius(24), BorderThickness = new Thickness(1), BorderBrush = LineHairline, IsHitTestVisible = false };
        var shadow = new Border
        {
            CornerRadius = new CornerRadius(24), Background = Brush.Parse("#01000000"),
            BoxShadow = BoxShadows.Parse("0 28 70 0 #A6000000, 0 4 14 0 #59000000"), IsHitTestVisible = false
        };
        // Children draw in order, so the shadow sits beneath the clipped panel and the stroke is
        // drawn over its edge.
        var frame = new Grid
        {
            Name = "ModalFrame", Margin = new Thickness(ModalShadow),
            Children = { shadow, panel, stroke }
        };

        // With motion on, the frame starts transparent at 0.96 scale. Setting the targets on
        // Opened lets the transitions fade it in over 180 ms and scale it up over 280 ms.
        if (Motion.Enabled)
        {
            frame.Opacity = 0; frame.RenderTransform = TransformOperations.Parse("scale(0.96)");
            frame.Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() },
                new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(280), Easing = new SplineEasing(0.22, 1, 0.36, 1) }
            };
            dialog.Opened += (_, _) => { frame.Opacity = 1; frame.RenderTransform = null; };
        }
        // A press on the frame whose source is not a Button moves focus to the name field.
        frame.PointerPressed += (_, e) => { if (e.Source is not Button) name.Focus(); };

        dialog.Content = frame;
        // Escape behaves like the close button.
        dialog.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; dialog.Close(); } };
        https.Click += (_, e) => { e.Handled = true; SetScheme(true); };
        http.Click += (_, e) => { e.Handled = true; SetScheme(false); };
        // An edited line starts with its host label and a new line with an empty box. SetHost
        // counts the write as syncing and then repaints the scheme chip.
        SetHost(edit ? LineHostLabel(line) : "", useHttps);
        // Sets the initial state in one pass: hint hidden, no guess pending, menu selection,
        // swatch border and form buttons.
        clearQuickHint(); InvalidateLineGuess(); UpdateFlyout(); UpdateSwatches(); UpdateForm();
        // A new line focuses the quick link box and an edit focuses the host, once the window
        // exists.
        dialog.Opened += (_, _) => { if (!edit) quick.Focus(); else host.Focus(); };
        // LineForm marks the open form for re-entrant calls; the finally clears it even if the
        // modal throws.
        LineForm = dialog;
        try
        {
            // The bool result is not read; what happens next depends on after.
            await ShowModalAsync<bool>(dialog);
        }
        finally
        {
            LineForm = null;
        }
        // Runs with the dialog closed, for example switching to a newly saved line.
        if (after != null) await after();

        // A field in its rounded well: an optional icon or chip before it, an optional button
        // after it, and a note line below for what is wrong with it.
        (Border Well, TextBlock Note) FieldWell(TextBox input, Control? leading, Control? trailing)
        {
            // The input gets line-input so the dialog styles strip its chrome. Leading goes in
            // column 0, the input in column 1 and trailing in column 2; a missing side leaves its
            // Auto column empty and zero-wide.
            input.Classes.Add("line-input");
            var row = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
            if (leading is not null)
            {
                leading.Margin = new Thickness(14, 0, 4, 0);
                leading.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(leading);
            }
            Grid.SetColumn(input, 1);
            row.Children.Add(input);
            if (trailing is not null)
            {
                trailing.Margin = new Thickness(0, 0, 6, 0);
                trailing.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(trailing, 2);
                row.Children.Add(trailing);
            }
            // Hidden until a caller sets text and shows it, as Save does for an invalid server.
            var note = Ui.Text("", 12, Quiet.Error);
            note.IsVisible = false;
            return (new Border { CornerRadius = new CornerRadius(14), Background = chipRest, BorderThickness = new Thickness(1), BorderBrush = LineHairline, Child = row }, note);
        }

        // An address typed with its scheme decides the scheme; the chip and the menu follow.
        void UpdateScheme()
        {
            var typed = host.Text?.Trim() ?? "";
            if (typed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) useHttps = true;
            else if (typed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) useHttps = false;
            // Plain http is flagged with the warning brush on an open lock.
            schemeIcon.Content = Ui.Icon(useHttps ? "lock" : "unlock", useHttps ? Ui.TextSecondary : Quiet.Warn, 12);
            schemeLabel.Text = useHttps ? "https://" : "http://";
            UpdateFlyout();
        }

        void UpdateFlyout()
        {
            // Exactly one of the two menu entries carries the selected class at any time.
            https.Classes.Set("selected", useHttps);
            http.Classes.Set("selected", !useHttps);
        }

        void SetScheme(bool secure)
        {
            // The menu closes and the time is stamped first, so a chip press right after choosing
            // does not reopen it even when the scheme stays the same.
            flyout.IsOpen = false;
            schemeClosedAt = DateTimeOffset.UtcNow;
            // Choosing the current scheme changes nothing else.
            if (secure == useHttps) return;
            useHttps = secure;
            verified = null;
            // A scheme typed into the address would take the choice back, so it is dropped.
            SetHost(HostOf(host.Text?.Trim() ?? ""), secure);
            UpdateCheck();
            UpdateForm();
        }

        // Writes the host as a synced change, so no guess is cancelled and no test result is
        // dropped, then repaints the chip.
        void SetHost(string value, bool secure)
        {
            syncing = true;
            // useHttps is set before the text so UpdateScheme keeps it for unprefixed text; a
            // prefix in the value still overrides it.
            try { useHttps = secure; host.Text = value; }
            finally { syncing = false; }
            UpdateScheme();
        }

        void SetPasswordReveal(bool reveal)
        {
            password.PasswordChar = reveal ? '\0' : '●';
            eye.Content = Ui.Icon(reveal ? "eye-off" : "eye", Ui.TextTertiary, 16);
            AutomationProperties.SetName(eye, reveal ? L.T("Passwort verbergen", "Hide password") : L.T("Passwort anzeigen", "Show password"));
        }

        void UpdateSwatches()
        {
            // Only the swatch whose Tag equals hue gets the visible border; all others go
            // transparent.
            foreach (var swatch in swatches.Children.OfType<Button>())
                swatch.BorderBrush = swatch.Tag is int value && value == hue ? Ui.TextPrimary : Brushes.Transparent;
        }

        void clearQuickHint() => quickHint.IsVisible = false;

        // A pasted M3U or Xtream link fills the server, scheme and credentials; a link without
        // them says so under the field.
        void ApplyQuickLink()
        {
            // Drops any pending guess so the timer cannot apply the same link again.
            InvalidateLineGuess();
            // When parsing yields nothing, the hint is shown only if the box holds text, so an
            // empty box shows no error.
            if (ProviderLink.Parse(quick.Text) is not { } link)
            {
                quickHint.Text = L.T("Der Link enthält keinen Server mit Benutzername und Passwort.", "The link holds no server with username and password.");
                quickHint.IsVisible = !string.IsNullOrWhiteSpace(quick.Text);
                return;
            }
            // The writes below are marked as syncing so they neither reset the test result nor
            // start a new guess; a name already typed is kept.
            syncing = true;
            try
            {
                user.Text = link.Username;
                password.Text = link.Password;
                if (string.IsNullOrWhiteSpace(name.Text)) name.Text = ProviderProfiles.DefaultName(link.Host);
                quick.Text = "";
            }
            finally { syncing = false; }
            // Runs after the finally, because SetHost sets and clears syncing itself and would end
            // the outer block's syncing early if called inside it.
            SetHost(link.Host, link.UseHttps);
            verified = null;
            clearQuickHint();
            UpdateCheck();
            UpdateForm();
        }

        // Typing a link waits for a pause; only a complete link is applied without asking.
        void ScheduleGuess()
        {
            // Each call replaces the previous timer and hides any old hint.
            InvalidateLineGuess();
            clearQuickHint();
            // After 600 ms without typing, only a link that parses is applied. An incomplete one
            // shows no hint until Apply is pressed.
            guess = DispatcherTimer.RunOnce(() => { if (ProviderLink.Parse(quick.Text) is not null) ApplyQuickLink(); }, TimeSpan.FromMilliseconds(600));
        }

        void InvalidateLineGuess()
        {
            guess?.Dispose();
            guess = null;
        }

        // Host, username and password are all needed; the first one missing takes the focus.
        bool FormReady()
        {
            // Checks host, then username, then password. A username of spaces counts as missing,
            // but the password only has to be non-empty.
            TextBox? missing = normalizedHost.Length == 0 ? host : string.IsNullOrWhiteSpace(user.Text) ? user : string.IsNullOrEmpty(password.Text) ? password : null;
            missing?.Focus();
            return missing is null;
        }

        string FormServer() => (useHttps ? "https://" : "http://") + normalizedHost;

        // Signs in once with the form's details on a throwaway client; the panel shows the result.
        void RunTest() => Run(async () =>
        {
            UpdateForm();
            // UpdateForm runs first so FormReady and FormServer see the current host. A test
            // already running, or a missing field, ends the call.
            if (running is not null || !FormReady()) return;
            var key = FormServer() + "|" + user.Text?.Trim();
            // The probe takes CancellationToken.None. A cancellation exception is left out of the
            // catch below, so it propagates.
            var probe = ProbeLineAsync(FormServer(), user.Text?.Trim() ?? "", password.Text ?? "", CancellationToken.None);
            running = probe;
            UpdateForm();
            try
            {
                var account = await probe;
                verified = true;
                // A successful sign-in shows the account's expiry status, measured against the
                // current UTC time.
                checkSub.Text = LineStatus(account.Expires, DateTimeOffset.UtcNow).Label;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                verified = false;
                checkSub.Text = SignInFailureText(ex);
            }
            finally
            {
                // Runs on success and failure, so running is always cleared and the buttons come
                // back.
                verifiedFor = key;
                running = null;
                UpdateCheck();
                UpdateForm();
            }
        });

        // Stores the line; a new line is switched to once the dialog has closed, and an edited
        // active line reconnects with its new details.
        void Save() => Run(async () =>
        {
            UpdateForm();
            if (running is not null || !FormReady()) return;
            // A server that fails normalization shows the note under the host and stops the save
            // with the dialog still open.
            if (!AppConfig.TryNormalizeServer(FormServer(), out var server))
            {
                hostWell.Note.Text = L.T("Bitte eine gültige Serveradresse eingeben, z. B. dns.anbieter.tv:8080.", "Please enter a valid server address, e.g. dns.provider.tv:8080.");
                hostWell.Note.IsVisible = true;
                return;
            }
            hostWell.Note.IsVisible = false;
            // An empty name falls back to the default name derived from the host.
            line.Name = name.Text?.Trim() is { Length: > 0 } given ? given : ProviderProfiles.DefaultName(normalizedHost);
            line.Hue = hue;
            line.BuiltIn = IsBuiltInHost(normalizedHost);
            // A built-in host is stored as an empty Host with BuiltIn set; any other host is taken
            // from the normalized server.
            line.Host = line.BuiltIn ? "" : HostOf(server);
            line.UseHttps = useHttps;
            line.Username = user.Text!.Trim();
            line.Password = password.Text!;
            await _lines.SaveAsync(line, false);
            // New lines and the active line reconnect after closing; editing an inactive line only
            // stores it.
            if (!edit || isActive) after = () => Reconnect(line);
            dialog.Close(true);
        });

        // Switches to the given line; without one, a signed-out window redraws its sign-in page
        // so the saved lines shown there are current.
        Task Reconnect(ProviderProfile? target)
        {
            // Switches to the given line; without one, a signed-out window redraws its sign-in
            // page so the saved lines shown there are current.
            if (target is not null) return SwitchLineAsync(target, force: true);
            if (_profile is null && !_switchingLine) ShowLogin();
            return Task.CompletedTask;
        }
    }
}
