/*
 * Builds and shows a borderless modal dialog that edits one provider profile, serving a blank new
 * profile and an existing one alike. Local closures share mutable state (the chosen hue, the
 * http/https flag, a syncing guard and per-field error flags) and repaint the colour mark,
 * swatches, scheme chip and notes whenever an input changes. A provider link pasted into the quick
 * field or the address field is parsed and spread over address, scheme, username, password and, if
 * it is empty, the name. The returned task is the dialog's own: it closes with true after a
 * removal and with false on cancel or Escape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using BriroRa.Core;
using Avalonia.VisualTree;
using static BriroRa.Core.L;
using LibVLCSharp.Shared;
using SIcon = BriroRa.Core.Icon;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    // ---------------- provider form ---------------------------

    // One profile editor for both "new" and "edit" — the first card on the
    // wall is the blank one, so there is exactly one editing experience.
    private Task EditProfileAsync(ProviderProfile? existing, bool isActive, Func<Task>? after = null)
    {
        // Edit mode is decided by Id > 0, not by whether a profile was passed in, so a passed-in
        // profile with Id 0 opens as a new one.
        var line = existing ?? new ProviderProfile();
        var edit = line.Id > 0;

        // The window is borderless and transparent, so the card, the close button and dragging are
        // all drawn below. Edit mode is taller (728 against 566).
        var dialog = new Window
        {
            Title = edit ? TL("profile-edit", line) : L.T("Neuen Provider hinzufügen", "Add a new provider"),
            Width = 520, Height = edit ? 728 : 566, MinWidth = 520,
            MaxWidth = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false, ShowInTaskbar = false, Background = Brushes.Transparent,
            SystemDecorations = SystemDecorations.None, TransparencyLevelHint = OpaqueWindowTransparency,
            TransparencyBackgroundFallback = Ui.Canvas,
        };

        // Idle border brush, used whenever a field is neither focused nor showing an error.
        var rest = Ui.LineInput;

        // ── identity: colour reflects the entered name (the same colour the
        //    wall painted last time, because the hash is the same), or is
        //    picked by hand from the shared palette.
        var name = new TextBox { Text = line.Name, Watermark = L.T("Name", "Name") };
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Starting hue comes from the profile; a swatch click overwrites this local, and
        // refreshMark and refreshSwatches both read it.
        var hue = ProviderProfiles.HueOf(line);
        var mark = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(20),
                                VerticalAlignment = VerticalAlignment.Center };
        // An empty or whitespace-only name shows a plus icon on the plain hue; otherwise PaintMark
        // draws the mark from the trimmed name and the hue.
        void refreshMark()
        {
            var title = name.Text?.Trim() ?? "";
            if (title.Length == 0)
            {
                mark.Background = ProviderProfiles.Mark(hue);
                mark.Child = Ui.Icon(SIcon.Plus, Brushes.White, 16);
            }
            else
            {
                PaintMark(mark, title, hue);
            }
        }
        void refreshSwatches()
        {
            foreach (var swatch in swatches.Children.OfType<Button>())
            {
                // Tag always holds the int hue given to the swatch when it was created, so it can
                // be compared with the current hue.
                var chosen = (int)swatch.Tag! == hue;
                swatch.BorderBrush = chosen ? Ui.Action : Brushes.Transparent;
                // The accessible name is the 1-based palette position, e.g. the third hue reads
                // "Colour 3", plus ", selected" on the chosen swatch.
                AutomationProperties.SetName(swatch, L.T($"Farbe {Array.IndexOf(ProviderProfiles.Hues, (int)swatch.Tag!) + 1}",
                                                         $"Colour {Array.IndexOf(ProviderProfiles.Hues, (int)swatch.Tag!) + 1}") + (chosen ? L.T(", gewählt", ", selected") : ""));
            }
        }
        // One round button per palette hue, each filled with that hue's mark brush.
        for (var i = 0; i < ProviderProfiles.Hues.Length; i++)
        {
            var value = ProviderProfiles.Hues[i];
            var swatch = new Button
            {
                Classes = { "reset" }, Tag = value, Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12), Background = ProviderProfiles.Mark(value),
                BorderThickness = new Thickness(2), Padding = new Thickness(0),
            };
            AutomationProperties.SetName(swatch, L.T($"Farbe {i + 1}", $"Colour {i + 1}"));
            // value is declared inside the loop, so each click handler captures its own hue rather
            // than the last one.
            swatch.Click += (_, _) =>
            {
                // The hue is set before both refreshes, which read it.
                hue = value;
                refreshSwatches();
                refreshMark();
            };
            swatches.Children.Add(swatch);
        }
        // Shared framing for the login controls: the label|value hairline, the
        // scheme chip in the trailing gutter, and quiet per-field feedback
        // that appears right under the control it belongs to.
        (Border Frame, TextBlock Message, Action<string?> Show) framed(TextBox box, Control lead,
                                                                        Control? trailing = null)
        {
            // Lays out lead icon, text box and optional trailing control in a three-column grid
            // inside a rounded border, and returns that border with an error line and a show
            // callback.
            box.Classes.Add("line-input");
            lead.Margin = new Thickness(14, 0, 6, 0);
            lead.VerticalAlignment = VerticalAlignment.Center;
            var field = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            field.Children.Add(lead);
            Grid.SetColumn(box, 1);
            field.Children.Add(box);
            if (trailing is not null)
            {
                Grid.SetColumn(trailing, 2);
                trailing.Margin = new Thickness(0, 0, 6, 0);
                trailing.VerticalAlignment = VerticalAlignment.Center;
                field.Children.Add(trailing);
            }
            var frame = new Border { Child = field, MinHeight = 44, CornerRadius = new CornerRadius(12),
                                     Background = Ui.SurfaceRaised, BorderThickness = new Thickness(1), BorderBrush = rest };
            // Hidden error line placed directly below the frame by the caller; show fills and
            // reveals it.
            var hint = Ui.Text("", 12, Quiet.Error);
            hint.IsVisible = false;
            // Per-field error flag, shared by the focus handlers and show, so leaving focus
            // restores a red border instead of the idle one.
            var invalid = false;
            box.GotFocus += (_, _) => frame.BorderBrush = Ui.Action;
            box.LostFocus += (_, _) => frame.BorderBrush = invalid ? Quiet.Bad : rest;
            void show(string? message)
            {
                invalid = message is not null;
                hint.Text = message ?? "";
                hint.IsVisible = invalid;
                // Border priority: error red first, then the focus colour if the box has focus,
                // then the idle brush.
                frame.BorderBrush = invalid ? Quiet.Bad : box.IsFocused ? Ui.Action : rest;
            }
            // The first edit after an error clears it; while no error is showing, typing does
            // nothing here.
            box.TextChanged += (_, _) => { if (invalid) show(null); };
            return (frame, hint, show);
        }

        // ── login box: quick-fill link over a plain username/password block.
        var scheme = new Button
        {
            Classes = { "reset" }, MinWidth = 28, Height = 28, Padding = new Thickness(4, 0),
            Cursor = new Cursor(StandardCursorType.Hand), CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Chip label starts from the saved scheme; refreshScheme keeps it in step with useHttps
        // afterwards.
        var schemeLabel = Ui.Text(line.UseHttps ? "https://" : "http://", 13, Ui.TextPrimary);
        var schemeIcon = new ContentControl { HorizontalAlignment = HorizontalAlignment.Center,
                                              VerticalAlignment = VerticalAlignment.Center };
        scheme.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
                                          VerticalAlignment = VerticalAlignment.Center,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          Children = { schemeLabel, schemeIcon } };
        // Local scheme flag, changed by the chip's popup, by pasted links and by a typed scheme
        // prefix.
        var useHttps = line.UseHttps;
        // The password starts masked with a dot character; the eye button swaps it.
        TextBox host = new TextBox { Watermark = "panel.example.com:8080", Text = line.Host },
                 user = new TextBox { Watermark = L.T("Benutzername", "Username"), Text = line.Username },
                 password = new TextBox { Watermark = L.T("Passwort", "Password"), Text = line.Password,
                                          PasswordChar = '●' },
                 quick = new TextBox { Watermark = L.T("Provider-Link einfügen", "Paste a provider link") };
        // Plain and single: the address is typed on its own, with the scheme
        // as a tappable chip at its end — there is exactly one address source.
        var hostWell = framed(host, Ui.Icon(SIcon.Link, Ui.TextSecondary, 16), scheme);
        // The downside of plain HTTP is only worth naming where the user can
        // act on it – on the address itself, next to where the scheme is set.
        var hostNote = Ui.Text("", 12, Ui.TextTertiary);
        // Hidden until refreshScheme gives it text.
        hostNote.IsVisible = false;
        var eye = new Button
        {
            Classes = { "reset" }, Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Ui.Icon(SIcon.Eye, Ui.TextTertiary, 16),
        };
        AutomationProperties.SetName(eye, L.T("Passwort anzeigen", "Show password"));
        eye.Click += (_, _) =>
        {
            // A non-zero PasswordChar means the password is masked; setting it to '\0' shows plain
            // text, and the icon and accessible name flip to match.
            var hidden = password.PasswordChar != '\0';
            password.PasswordChar = hidden ? '\0' : '●';
            eye.Content = Ui.Icon(hidden ? SIcon.EyeOff : SIcon.Eye, Ui.TextTertiary, 16);
            AutomationProperties.SetName(eye, hidden ? L.T("Passwort verbergen", "Hide password") : L.T("Passwort anzeigen", "Show password"));
        };
        // The username field has no trailing control; the password field carries the eye button.
        var userWell = framed(user, Ui.Icon(SIcon.Person, Ui.TextSecondary, 16));
        var passWell = framed(password, Ui.Icon(SIcon.Lock, Ui.TextSecondary, 16), eye);

        // ── test: one inline row below the fields, in the login status language.
        var check = new Border { Background = Ui.SurfaceRaised, CornerRadius = new CornerRadius(10),
                                 Padding = new Thickness(10, 8), Margin = new Thickness(0, 12, 0, 0),
                                 IsVisible = false };
        var checkIcon = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8) };
        var checkTitle = Ui.Text("", 13, Ui.TextPrimary, FontWeight.SemiBold);
        var checkSub = new TextBlock { FontSize = 12, Foreground = Ui.TextSecondary, TextWrapping = TextWrapping.Wrap };
        var checkAction = new ContentControl { Margin = new Thickness(4, 0, 0, 0) };
        var checkPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        checkPanel.Children.Add(checkTitle);
        checkPanel.Children.Add(checkSub);
        var checkRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        checkRow.Children.Add(checkIcon);
        Grid.SetColumn(checkPanel, 1);
        checkRow.Children.Add(checkPanel);
        Grid.SetColumn(checkAction, 2);
        checkRow.Children.Add(checkAction);
        check.Child = checkRow;
        // Shows the status row. "ok", "error" and "warn" pick good, bad and warn colours and
        // anything else a neutral one; "testing" shows a spinner, every other non-ok state a
        // warning icon.
        void showCheck(string state, string title, IEnumerable<Inline> sub, Button? action = null)
        {
            check.IsVisible = true;
            var color = state switch { "ok" => Quiet.Good, "error" => Quiet.Bad, "warn" => Quiet.Warn, _ => Ui.TextSecondary };
            // The tint behind the icon is the state colour at 0.14 opacity, or 0.08 while testing;
            // the cast assumes these brushes are solid colour brushes.
            checkIcon.Background = new SolidColorBrush(((ISolidColorBrush)color).Color, state == "testing" ? 0.08 : 0.14);
            checkIcon.Child = state == "testing"
                ? new Viewbox { Width = 16, Height = 16, Child = new PlaybackSpinner() }
                : Ui.Icon(state == "ok" ? SIcon.Check : SIcon.Warning, color, 16);
            checkTitle.Text = title;
            // Only the "error" state turns the title red.
            checkTitle.Foreground = state == "error" ? Quiet.Bad : Ui.TextPrimary;
            // Old inlines are cleared first so repeated calls replace the subtitle rather than
            // append to it.
            checkSub.Inlines!.Clear();
            checkSub.Inlines.AddRange(sub);
            checkAction.Content = action;
            // The status block is as informative as its words are — name it.
            AutomationProperties.SetName(check, $"{title}. {checkSub.Inlines.Text}");
        }

        // Guard that makes the address TextChanged handler ignore text written by reformat, so a
        // programmatic write cannot loop back into link parsing.
        var syncing = false;
        // Writes the address without retriggering parsing and optionally sets the scheme, e.g.
        // reformat("tv.example:8080", true) leaves that text in the box and selects https.
        void reformat(string value, bool? secure = null)
        {
            syncing = true;
            host.Text = value;
            syncing = false;
            // A null secure leaves the current scheme unchanged.
            if (secure is bool s) useHttps = s;
            refreshScheme();
        }

        var quickHint = Ui.Text("", 12, Ui.TextQuaternary); quickHint.IsVisible = false;
        // A full provider link fills address, username and password at once.
        bool tryProviderDraft(string? text, bool explain)
        {
            // Parse returns null when the text is not a recognised provider link.
            var link = ProviderLink.Parse(text);
            if (link is null)
            {
                // Only an explicit Apply or Enter explains a failure; live typing and pasting fail
                // silently.
                if (explain)
                {
                    quickHint.Text = L.T("Link nicht erkannt. Er muss Benutzername und Passwort enthalten, z. B. …/get.php?username=…&password=…",
                                         "Link not recognised. It needs a username and password, e.g. …/get.php?username=…&password=…");
                    quickHint.IsVisible = true;
                }
                return false;
            }
            quickHint.IsVisible = false;
            // Host and scheme go through reformat so the address handler does not parse the link a
            // second time.
            reformat(link.Host, link.UseHttps);
            user.Text = link.Username;
            password.Text = link.Password;
            // Suggest a name only into an empty field.
            if (string.IsNullOrWhiteSpace(name.Text))
                name.Text = IsBuiltInHost(link.Host) ? "RALDEZA" : ProviderProfiles.DefaultName(link.Host);
            // Repaints the mark even when the name field was already filled and so raised no
            // change event.
            refreshMark();
            return true;
        }
        var apply = Ui.Button(L.T("Übernehmen", "Apply"), null, "nav", null);
        apply.Click += (_, _) => tryProviderDraft(quick.Text, true);
        var quickWell = framed(quick, Ui.Icon(SIcon.Search, Ui.TextSecondary, 16), apply);
        // Every edit hides an earlier explanation; an automatic parse is tried only once the text
        // is longer than 12 characters.
        quick.TextChanged += (_, _) =>
        {
            quickHint.IsVisible = false;
            if (quick.Text?.Length > 12) tryProviderDraft(quick.Text, false);
        };
        host.TextChanged += (_, _) =>
        {
            // Text written by reformat is ignored here.
            if (syncing) return;
            var value = host.Text?.Trim() ?? "";
            // A whole provider link typed or pasted into the address fills the form.
            if (value.Contains("username=", StringComparison.OrdinalIgnoreCase) || value.Count(c => c == '/') >= 4)
            {
                if (tryProviderDraft(value, false)) return;
            }
            // A typed scheme moves onto the chip.
            foreach (var (prefix, secure) in new[] { ("https://", true), ("http://", false) })
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    reformat(value.Substring(prefix.Length), secure);
                    // After the text is replaced the caret goes to its end, so typing continues
                    // after the stripped address.
                    host.CaretIndex = host.Text?.Length ?? 0;
                    return;
                }
            }
            // Without a prefix only the chip and the note are refreshed, since a change of address
            // can change whether it is the built-in host.
            refreshScheme();
        };
        name.TextChanged += (_, _) => refreshMark();

        // Trimmed address without trailing slashes, e.g. " tv.example:8080/ " becomes
        // "tv.example:8080".
        string hostText() => (host.Text ?? "").Trim().TrimEnd('/');
        bool builtIn() => IsBuiltInHost(hostText());
        string endpointText(bool secure)
        {
            // The built-in provider keeps its fixed connection spot behind a
            // friendly address.
            if (builtIn())
            {
                // The built-in host maps to the first default endpoint. Secure mode prefers
                // SecureServer and falls back to Server when that is null; insecure mode always
                // uses Server.
                var endpoint = _defaultEndpoints[0];
                return secure ? endpoint.SecureServer ?? endpoint.Server : endpoint.Server;
            }
            return (secure ? "https://" : "http://") + hostText();
        }
        // Joins endpoint, trimmed username and untrimmed password with newlines into one string.
        string key() => endpointText(useHttps) + "\n" + (user.Text ?? "").Trim() + "\n" + password.Text;
        // Set only by a successful validate and not cleared when a later validation fails.
        string? normalizedHost = null;
        // Checks every field without stopping at the first failure, so all errors show at once;
        // returns true only if none failed.
        bool validate()
        {
            var ok = true;
            if (hostText().Length == 0)
            {
                hostWell.Show(L.T("Bitte die Serveradresse deines Anbieters eingeben.", "Please enter your provider's server address."));
                ok = false;
            }
            else if (!AppConfig.TryNormalizeServer((useHttps ? "https://" : "http://") + hostText(), out var normalized))
            {
                hostWell.Show(L.T("Diese Adresse ist ungültig, z. B. server.anbieter.tv:8080.", "This address is invalid, e.g. server.provider.tv:8080."));
                ok = false;
            }
            else
            {
                normalizedHost = HostOf(normalized);
            }
            if (string.IsNullOrWhiteSpace(user.Text))
            {
                userWell.Show(L.T("Bitte Benutzername eingeben.", "Please enter a username."));
                ok = false;
            }
            // Unlike the username, a password of only spaces counts as entered, because
            // IsNullOrEmpty is used here.
            if (string.IsNullOrEmpty(password.Text))
            {
                passWell.Show(L.T("Bitte Passwort eingeben.", "Please enter a password."));
                ok = false;
            }
            // Re-run so the address note hides itself whenever the address error line is now
            // visible.
            refreshScheme();
            return ok;
        }

        Account? verified = null;
        string? verifiedFor = null;
        // Held so that closing the dialog can cancel whatever is running.
        var running = (CancellationTokenSource?)null;
        // Each call builds a new compact Retry button whose click starts testAsync without
        // awaiting it.
        Button retryButton()
        {
            var retry = Ui.Button(L.T("Erneut", "Retry"), null, "nav", null);
            retry.Name = "ProfileRetry";
            retry.Padding = new Thickness(10, 6);
            retry.MinHeight = 0;
            retry.Click += (_, _) => testAsync();
            return retry;
        }

        // ── actions: both ghost-styled, the same panel colour as the control
        //    they stand directly above.
        var test = Ui.Button(L.T("Prüfung ausführen", "Check"), SIcon.Shield, "secondary", null);
        test.Name = "ProfileTest";
        // The handlers await the operations, so an exception in them surfaces in the async click
        // handler.
        test.Click += async (_, _) => await testAsync();
        var save = Ui.Button(L.T("Sichern", "Save"), SIcon.Edit, "secondary", null);
        save.Name = "ProfileSave";
        save.Click += async (_, _) => await saveAsync();
        var body = new StackPanel { Spacing = 10 };
        // The editor describes these controls, so the identity section is
        // labelled as well.
        var etikette = Ui.Text(L.T("Name", "Label"), 12, Ui.TextSecondary);
        // Ties the label above to the name box for assistive technology.
        AutomationProperties.SetLabeledBy(name, etikette);
        body.Children.Add(etikette);
        var identity = new StackPanel { Spacing = 8, Children = { name, swatches } };
        Grid.SetColumn(mark, 1);
        mark.Margin = new Thickness(12, 0, 0, 0);
        // The name and swatches fill the stretching column; the mark sits in the auto column on
        // the right.
        body.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { identity, mark },
        });
        // Insertion order is visual order: each message line follows its own frame, and the
        // address note follows the address error.
        body.Children.Add(quickWell.Frame);
        body.Children.Add(quickHint);
        body.Children.Add(Header(L.T("Anmeldung", "Login"), Ui.Icon(SIcon.Shield, Ui.TextQuaternary, 14)));
        body.Children.Add(hostWell.Frame);
        body.Children.Add(hostWell.Message);
        body.Children.Add(hostNote);
        body.Children.Add(userWell.Frame);
        body.Children.Add(userWell.Message);
        body.Children.Add(passWell.Frame);
        body.Children.Add(passWell.Message);
        body.Children.Add(check);
        body.Children.Add(new Border { Height = 1, Background = Ui.Hairline });
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // Removing a login is a small destructive act that does not belong
        // among the routine actions: it leads into a confirming two-step.
        var confirmRemove = false;
        var remove = Ui.Button(L.T("Entfernen", "Remove"), SIcon.Delete, "danger");
        remove.Name = "ProfileRemove";
        AutomationProperties.SetName(remove, TL("profile-remove", line));
        remove.Click += async (_, _) =>
        {
            // The first click only arms and relabels the button (when its content is a TextBlock);
            // the second click removes the profile and closes with true.
            if (!confirmRemove) { confirmRemove = true; if (remove.Content is TextBlock l) l.Text = L.T("Wirklich entfernen?", "Really remove?"); return; }
            // A file or permission failure is recorded and the dialog stays open.
            try { await _lines.RemoveAsync(line.Id); dialog.Close(true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { Diagnostics.Record("profiles-save", e); }
        };
        // New profiles get an empty placeholder in the first column, so Check and Save stay on the
        // right.
        actions.Children.Add(edit ? remove : new Border());
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(test); buttons.Children.Add(save);
        Grid.SetColumn(buttons, 2); actions.Children.Add(buttons);
        body.Children.Add(actions);
        // Initial paint of swatches, mark and chip. refreshScheme is a local function declared
        // below, and C# allows calling it before its declaration.
        refreshSwatches();
        refreshMark();
        refreshScheme();

        void refreshScheme()
        {
            schemeLabel.Text = useHttps ? "https://" : "http://";
            schemeIcon.Content = Ui.Icon(useHttps ? SIcon.Lock : SIcon.Unlock,
                                         useHttps ? Ui.TextSecondary : Quiet.Warn, 11);
            var label = useHttps ? L.T("HTTPS · verschlüsselt. Klicken, um HTTP zu wählen.", "HTTPS · encrypted. Click to choose HTTP.")
                                 : L.T("HTTP · unverschlüsselt. Klicken, um HTTPS zu wählen.", "HTTP · unencrypted. Click to choose HTTPS.");
            AutomationProperties.SetName(scheme, label);
            ToolTip.SetTip(scheme, label);
            // Only whitespace is trimmed here, unlike builtIn(), which also strips trailing
            // slashes.
            var builtIn = IsBuiltInHost(host.Text?.Trim() ?? "");
            hostNote.Text = builtIn ? L.T("RALDEZA-Server · bei Störungen automatisch über Ausweichserver", "RALDEZA server · switches to backup servers automatically")
                       : useHttps ? "" : L.T("Unverschlüsselt: Zugangsdaten und Inhalte gehen im Klartext übers Netz. Nur nutzen, wenn dein Anbieter kein HTTPS anbietet.", "Unencrypted: credentials and content travel in plain text. Only use it when your provider offers no HTTPS.");
            // The note hides while the address error shows, so only one line ever sits under the
            // address.
            hostNote.IsVisible = hostNote.Text.Length > 0 && !hostWell.Message.IsVisible;
        }
        DateTimeOffset schemeClosedAt = default;
        var schemeWasOpen = false;
        var flyout = new Popup
        {
            PlacementTarget = scheme, Placement = PlacementMode.Bottom, IsLightDismissEnabled = true,
        };
        flyout.Child = new Border
        {
            Width = 112, Background = Ui.Panel, BorderThickness = new Thickness(1),
            BorderBrush = Ui.Border, CornerRadius = new CornerRadius(10), Padding = new Thickness(4),
            Child = new StackPanel { Spacing = 2, Children =
            {
                SchemeItem("https://", Ui.TextPrimary, (_, _) => { useHttps = true;  refreshScheme(); flyout.IsOpen = false; }),
                SchemeItem("http://",  Quiet.Warn,     (_, _) => { useHttps = false; refreshScheme(); flyout.IsOpen = false; }),
            }},
        };
        flyout.Closed += (_, _) => schemeClosedAt = DateTimeOffset.UtcNow;
        // A press on the chip while the popup is open first light-dismisses it. This records
        // whether it was open or closed within the last 400 ms, so the following Click keeps it
        // closed.
        scheme.PointerPressed += (_, _) => schemeWasOpen = flyout.IsOpen || DateTimeOffset.UtcNow - schemeClosedAt < TimeSpan.FromMilliseconds(400);
        scheme.Click += (_, _) =>
        {
            // E.g. with the popup open, a press closes it and sets schemeWasOpen, so IsOpen ends
            // false; the flag is then reset for the next click.
            flyout.IsOpen = !(flyout.IsOpen || schemeWasOpen); schemeWasOpen = false;
        };

        // The card grid layers the scrolling body, the scheme popup and the close button.
        var frame = new Grid();
        frame.Children.Add(Scroller(body));
        frame.Children.Add(flyout);
        var cancel = new Button { Content = Ui.Text("✕", 14, Ui.TextTertiary), Classes = { "reset" },
                                  Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Top,
                                  HorizontalAlignment = HorizontalAlignment.Right,
                                  Cursor = new Cursor(StandardCursorType.Hand) };
        cancel.Click += (_, _) => dialog.Close(false);
        frame.Children.Add(cancel);
        // A quiet rise on open: the frame starts transparent and 10px lower
        // and settles once the dialog has been shown.
        void primeOpen() { frame.Opacity = 0; frame.RenderTransform = TransformOperations.Parse("translateY(10px)"); }
        primeOpen();
        void settleOpen()
        {
            frame.Opacity = 1;
            frame.RenderTransform = TransformOperations.Parse("none");
        }
        // Posted at render priority from Opened rather than applied at once, so the starting state
        // is set first.
        dialog.Opened += (_, _) => Dispatcher.UIThread.Post(settleOpen, DispatcherPriority.Render);
        // A 12px drag area sits above the card.
        var surface = new Grid();
        surface.Children.Add(frame);
        var bar = new Grid { Height = 12, VerticalAlignment = VerticalAlignment.Top };
        // Only a left-button press starts a window drag, and not when it lands on a button, text
        // box or scrollbar or anything inside one. A failing BeginMoveDrag is ignored.
        void drag(object? _, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(frame).Properties.IsLeftButtonPressed) return;
            for (Visual? v = e.Source as Visual; v is not null && v != frame; v = v.GetVisualParent())
                if (v is Button or TextBox or ScrollBar) return;
            try { dialog.BeginMoveDrag(e); } catch (InvalidOperationException) { }
        }
        bar.PointerPressed += drag; frame.PointerPressed += drag;
        // Escape closes with false. Enter in the quick field applies the link with an explanation
        // on failure; Enter in any other text box runs the save.
        frame.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; dialog.Close(false); }
            else if (e.Key == Key.Enter && e.Source is TextBox tb)
            {
                e.Handled = true;
                if (tb == quick) tryProviderDraft(quick.Text, true);
                else await saveAsync();
            }
        };
        surface.Children.Add(bar);
        dialog.Content = surface;
        // Editing focuses the name; a new profile focuses the link field.
        dialog.Opened += (_, _) => (edit ? name : quick).Focus();
        // Closing cancels any operation still running.
        dialog.Closed += (_, _) => running?.Cancel();
        // The bool? dialog result is returned as a plain Task.
        return dialog.ShowDialog<bool?>(this);
    }
}
