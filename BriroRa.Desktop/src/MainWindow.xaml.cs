/*
 * Two nested helpers of the main window hold the controls and state of the sign-in screen. Login
 * builds the connection choice cards, turns the owner's endpoint health results into status pills
 * and a summary line, and writes endpoint and transport choices to the connection preferences.
 * Render rebuilds all of that from `selected`, `useHttps` and the current health, and runs again
 * after each choice, each custom address edit and each health change while attached. Wall drives
 * the cover backdrop: a timer slides the plane upward, covers load on attach, and their bitmaps
 * are disposed shortly after detach unless the wall has been attached again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    sealed class Login
    {
        public string saved;
        /// <summary>
        /// Keyed by "auto", "custom" or an endpoint Id and filled by AddChoice; ShowState and
        /// Render index it directly, so every id they use must have been added first or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, (Button Card, Control Mark,
            Border Pill, Ellipse Dot, TextBlock Ms)> cards;
        public StackPanel choices;
        public TextBox provider;
        public Button clear;
        public MainWindow owner;
        /// <summary>
        /// Preferred transport for the built-in endpoints; Render only honours it when some default
        /// endpoint has a SecureServer.
        /// </summary>
        public bool useHttps;
        /// <summary>
        /// Holds "auto", "custom" or an endpoint Id; Render and IsSelected compare against it.
        /// </summary>
        public string selected;

        public StackPanel providerSection;
        public Border transport;
        public ToggleButton https, http;
        public TextBlock transportHint;
        public Ellipse dot;
        public TextBlock health;
        public Border advice;
        public TextBlock adviceTitle, adviceBody;
        public Button adviceAction, check;
        public TextBlock error;
        public Border details;
        public Control chevron;
        /// <summary>
        /// The same delegate instance is added in Attached and removed in Detached, which is what
        /// lets the unsubscribe take effect.
        /// </summary>
        public Action refresh;

        public Button summary;

        public bool IsSaved(ProviderEndpoint e) => e.Id == saved;

        /// <summary>
        /// Builds a three-column card: the text stretches, then the status pill and the check mark
        /// take their natural width. Adding an id twice replaces its dictionary entry but leaves
        /// both cards in the panel.
        /// </summary>
        public void AddChoice(string id, string title, string subtitle, Action pick)
        {
            var mark = Ui.Icon("check", Ui.Action, 14);
            // Stays hidden until Render marks this card as selected.
            mark.IsVisible = false;
            var markHost = new Border { Width = 18, Child = mark, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(markHost, 2);

            var name = Ui.Text(title, 13, Ui.TextPrimary, FontWeight.SemiBold);
            var detail = Ui.Text(subtitle, 12, Ui.TextSecondary, null);
            // Long subtitles are cut with an ellipsis on one line instead of widening the card.
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            detail.TextWrapping = TextWrapping.NoWrap;
            var text = Ui.Stack(1, [name, detail]);

            var dot = new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
            var ms = Ui.Text("", 11, Ui.TextPrimary, FontWeight.Medium);
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Quiet.Rest,
                Padding = new Thickness(8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Ui.Row(6, [dot, ms]),
            };
            Grid.SetColumn(pill, 1);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 12,
            };
            grid.Children.Add(text);
            grid.Children.Add(pill);
            grid.Children.Add(markHost);

            var card = new Button
            {
                Name = "LoginEndpoint-" + id,
                Content = grid,
            };
            card.Classes.Add("connection-choice");
            // Screen readers get the plain title rather than the text of the whole grid.
            AutomationProperties.SetName(card, title);
            card.Click += (_, _) => pick();
            cards[id] = (card, mark, pill, dot, ms);
            choices.Children.Add(card);
        }

        public void ClearProvider()
        {
            provider.Text = "";
            provider.Focus();
        }

        public void ProviderPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // The clear button shows only while the address holds non-whitespace text.
            if (e.Property == TextBox.TextProperty)
                clear.IsVisible = !string.IsNullOrWhiteSpace(provider.Text);
        }

        public void CheckClicked(object sender, RoutedEventArgs e) => _ = owner.CheckEndpointsAsync(true);

        /// <summary>
        /// Probes the preferred address: with HTTPS on, SecureServer, falling back to Server when
        /// that is null. The alternate is the first address that differs from it. No result yet
        /// gives "Checking" while a check runs and null otherwise, which hides the pill.
        /// </summary>
        public (IBrush Dot, string Label)? EndpointState(ProviderEndpoint endpoint)
        {
            var preferred = useHttps ? endpoint.SecureServer ?? endpoint.Server : endpoint.Server;
            var alternate = endpoint.Addresses.FirstOrDefault(address => address != preferred);
            var result = owner.Health(preferred);
            var alternateResult = alternate is null ? null : owner.Health(alternate);
            if (result is null)
                return owner.EndpointHealthChecking
                    ? (Quiet.Idle, L.T("Prüfe …", "Checking …"))
                    : null;
            if (result.Reachable)
                return (Quiet.Good, $"{Math.Max(1, (int)result.Latency.TotalMilliseconds)} ms");
            if (alternateResult?.Reachable == true)
                return (Quiet.Warn,
                    new Uri(alternateResult.Server).Scheme == Uri.UriSchemeHttp
                        ? L.T("Nur HTTP", "HTTP only")
                        : L.T("Nur HTTPS", "HTTPS only"));
            return (Quiet.Bad, L.T("Gesperrt", "Blocked"));
        }

        public void ShowState(string id, (IBrush Dot, string Label)? state)
        {
            var card = cards[id];
            // A null state hides the pill and leaves its old dot and label in place.
            card.Pill.IsVisible = state.HasValue;
            if (state is { } s) { card.Dot.Fill = s.Dot; card.Ms.Text = s.Label; }
        }

        public void Render()
        {
            foreach (var (key, card) in cards)
            {
                // Only the selected card gets the "selected" class and the visible check mark.
                card.Card.Classes.Set("selected", key == selected);
                card.Mark.IsVisible = key == selected;
            }
            providerSection.IsVisible = selected == "custom";

            // Endpoint Ids must be unique, since ToDictionary throws on duplicate keys.
            var states = owner._defaultEndpoints.ToDictionary(e => e.Id, EndpointState);
            foreach (var endpoint in owner._defaultEndpoints)
                ShowState(endpoint.Id, states[endpoint.Id]);

            // Counts only measured results, leaving out unknown (null) and checking (Idle) ones;
            // Warn counts as ready. Three endpoints that are good, HTTP-only and blocked give "2/3
            // ready".
            var measured = states.Values.Where(s => s.HasValue && s.Value.Dot != Quiet.Idle).Select(s => s.Value).ToArray();
            var ready = measured.Count(s => s.Dot != Quiet.Bad);

            (IBrush Dot, string Label)? automatic;
            if (owner.EndpointHealthChecking && measured.Length == 0)
                automatic = (Quiet.Idle, L.T("Prüfe …", "Checking …"));
            else if (measured.Length != 0)
                automatic = ready > 0
                    ? (Quiet.Good, L.T($"{ready}/{owner._defaultEndpoints.Count} bereit", $"{ready}/{owner._defaultEndpoints.Count} ready"))
                    : (Quiet.Bad, L.T("Keiner erreichbar", "None reachable"));
            else
                automatic = null;
            ShowState("auto", automatic);

            // Custom health is looked up only when the owner reports a custom provider, and shown
            // only while the custom card is selected.
            var custom = owner.IsCustomProvider ? owner.Health(owner._config.Server) : null;
            (IBrush Dot, string Label)? own = null;
            if (selected == "custom" && custom is not null)
                own = custom.Reachable
                    ? (Quiet.Good, $"{Math.Max(1, (int)custom.Latency.TotalMilliseconds)} ms")
                    : (Quiet.Bad, L.T("Nicht erreichbar", "Unreachable"));
            ShowState("custom", own);

            var isCustom = selected == "custom";
            // The transport toggle is disabled for a custom server and when no default endpoint
            // offers a secure address; HTTP then shows as checked whatever useHttps holds.
            var secureAvailable = !isCustom && owner._defaultEndpoints.Any(e => e.SecureServer != null);
            transport.IsEnabled = secureAvailable;
            https.IsChecked = secureAvailable && useHttps;
            http.IsChecked = !(secureAvailable && useHttps);
            transportHint.Text = isCustom
                ? L.T("Die Verschlüsselung ergibt sich aus der Adresse (http:// oder https://).",
                    "Encryption follows the address (http:// or https://).")
                : useHttps
                    ? L.T("Empfohlen. Ist HTTPS nirgends erreichbar, wird automatisch HTTP versucht.",
                        "Recommended. If HTTPS cannot be reached anywhere, HTTP is tried automatically.")
                    : L.T("Unverschlüsselt. Nur verwenden, wenn HTTPS blockiert wird, z. B. durch ein Antivirenprogramm.",
                        "Unencrypted. Only use this when HTTPS is blocked, e.g. by an antivirus program.");

            string label;
            if (isCustom)
                label = L.T("Eigener Server", "Custom server");
            else if (selected == "auto")
                label = L.T("Automatisch", "Automatic");
            else
            {
                var selectedEndpoint = owner._defaultEndpoints.FirstOrDefault(IsSelected);
                // Falls back to "Automatic" when the selected id matches no default endpoint.
                label = selectedEndpoint != null ? owner.EndpointLabel(selectedEndpoint) : L.T("Automatisch", "Automatic");
            }
            // For a custom server the scheme comes from the typed prefix, ignoring leading spaces
            // and case; empty or other text counts as HTTP.
            var scheme = isCustom
                ? (provider.Text?.TrimStart().StartsWith("https://", StringComparison.OrdinalIgnoreCase) ?? false) ? "HTTPS" : "HTTP"
                : useHttps && secureAvailable ? "HTTPS" : "HTTP";
            owner._loginConnectionStatus.Text = label + " · " + scheme;

            // Advice is computed only for the built-in endpoints.
            var verdict = isCustom ? ConnectionAdvice.None : owner.Advice(owner._defaultEndpoints, useHttps);

            // The health line takes the first match in this order: custom server, nothing measured
            // yet, HTTPS intercepted, nothing ready, then the state of the "main" endpoint.
            if (isCustom)
            {
                if (custom is null)
                { dot.Fill = Quiet.Idle; health.Text = L.T("Adresse deines Anbieters", "Your provider's address"); }
                else if (custom.Reachable)
                { dot.Fill = Quiet.Good; health.Text = L.T("Server erreichbar", "Server reachable"); }
                else
                { dot.Fill = Quiet.Bad; health.Text = L.T("Server nicht erreichbar", "Server unreachable"); }
            }
            else if (measured.Length == 0)
            {
                dot.Fill = Quiet.Idle;
                health.Text = owner.EndpointHealthChecking
                    ? L.T("Verbindung wird geprüft …", "Checking connection …")
                    : L.T("Automatische Serverwahl", "Automatic server choice");
            }
            else if (verdict == ConnectionAdvice.HttpsIntercepted)
            {
                dot.Fill = Quiet.Warn;
                health.Text = L.T("HTTPS wird abgefangen · HTTP möglich", "HTTPS is intercepted · HTTP available");
            }
            else if (ready == 0)
            {
                dot.Fill = Quiet.Bad;
                health.Text = L.T("Kein Server erreichbar · Details anzeigen", "No server reachable · Show details");
            }
            else
            {
                var mainServer = states.GetValueOrDefault("main");
                // If "main" is missing or not Good while others are ready, the line reports the
                // main server as disrupted.
                if (mainServer is { } main && main.Dot == Quiet.Good)
                { dot.Fill = Quiet.Good; health.Text = L.T("Server erreichbar · ", "Server reachable · ") + main.Label; }
                else { dot.Fill = Quiet.Warn; health.Text = L.T("Hauptserver gestört · Alternative bereit", "Main server disrupted · Alternative ready"); }
            }

            advice.IsVisible = verdict != ConnectionAdvice.None;
            if (advice.IsVisible)
            {
                (adviceTitle.Text, adviceBody.Text) = MainWindow.AdviceText(verdict);
                // The action button appears only for intercepted HTTPS; AdviceActionClicked then
                // switches to HTTP.
                adviceAction.IsVisible = verdict == ConnectionAdvice.HttpsIntercepted;
            }
            // Blocks starting a second check while one is running.
            check.IsEnabled = !owner.EndpointHealthChecking;
        }

        public bool IsSelected(ProviderEndpoint e) => e.Id == selected;

        /// <summary>
        /// Saves nothing while the owner uses a custom provider. Only IO and access errors show the
        /// error text; other exceptions end up in the task that callers discard.
        /// </summary>
        public async Task SaveAsync(Func<Task> change)
        {
            // Path and transport preferences apply to the built-in setup; your own
            // server is always dialled exactly as typed.
            if (owner.IsCustomProvider) return;
            try { await change(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { error.Text = L.T("Verbindungseinstellung konnte nicht gespeichert werden.", "Could not save the connection setting."); error.IsVisible = true; }
        }

        public void Choose(string id)
        {
            selected = id;
            // Rendering before saving updates the screen at once, without waiting for the write.
            Render();
            // Choosing custom only focuses the address box; nothing is saved until the address
            // itself is used. "auto" is stored as a null endpoint.
            if (id == "custom")
            {
                provider.Focus();
                return;
            }
            _ = SaveAsync(() => owner._connectionPreferences.SetEndpointAsync(id == "auto" ? null : id));
        }

        public void SetTransport(bool secure)
        {
            // The flag is set before Render so the toggle and hint reflect the new choice right
            // away.
            useHttps = secure;
            Render();
            _ = SaveAsync(() => owner._connectionPreferences.SetAsync(secure));
        }

        public void ChooseAuto() => Choose("auto");
        public void ChooseCustom() => Choose("custom");
        public void HttpsClicked(object sender, RoutedEventArgs e) => SetTransport(true);
        public void HttpClicked(object sender, RoutedEventArgs e) => SetTransport(false);
        public void AdviceActionClicked(object sender, RoutedEventArgs e) => SetTransport(false);

        public void CustomAddressChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TextBox.TextProperty && selected == "custom")
                Render();
        }

        public void SetDetailsOpen(bool open)
        {
            details.IsVisible = open;
            // The chevron turns 90 degrees to point down while the details are open.
            chevron.RenderTransform = TransformOperations.Parse(open ? "rotate(90deg)" : "none");
        }

        public void ToggleDetails(object sender, RoutedEventArgs e) => SetDetailsOpen(!details.IsVisible);

        public void OnEndpointHealthChanged() => Render();

        public void Attached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Render runs on every attach so the screen catches up with health changes that came
            // in while detached.
            owner.EndpointHealthChanged += refresh;
            Render();
        }

        public void Detached(object sender, VisualTreeAttachmentEventArgs e)
        {
            owner.EndpointHealthChanged -= refresh;
        }

        public string SelectedPath() => selected;

        public bool UsesHttps() => useHttps;

        public void OpenDetails() => SetDetailsOpen(true);

        public void SetEnabled(bool enabled)
        {
            // Disables both the details panel and the summary button together.
            details.IsEnabled = enabled;
            summary.IsEnabled = enabled;
        }
    }

    sealed partial class Wall
    {
        public Canvas plane;
        public TranslateTransform drift;
        public long started;
        public DispatcherTimer clock;
        public List<Image> arts;
        public MainWindow owner;
        public Grid root;
        public List<Bitmap> bitmaps;
        public Button signIn;
        public Viewbox formHost;
        public Viewbox whoHost;
        public TextBlock footer;
        public bool firstStart;
        public TextBox user;
        public Button addTile;
        public Canvas wallHost;
        public Control view;

        public void CenterPlane(object sender, SizeChangedEventArgs e)
        {
            // Centres the plane on the host; a larger plane gets negative offsets, e.g. a
            // 2000-wide plane in a 1200-wide host sits at left -400.
            Canvas.SetLeft(plane, (e.NewSize.Width - plane.Width) / 2);
            Canvas.SetTop(plane, (e.NewSize.Height - plane.Height) / 2);
        }

        public void Drift(object sender, EventArgs e)
        {
            // Y starts at 160 and falls 6 px per second for the first 120 s, then stays at 160 −
            // 720 = −560; after 30 s it is 160 − 180 = −20.
            drift.Y = 160 - Math.Min((Environment.TickCount64 - started) / 1000d, 120) * 6;
        }

        public void Attached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // The timer restarts on each attach, and covers load only when the first image has no
            // source: on first show, or after ReleaseCovers cleared them.
            clock?.Start();
            if (arts[0].Source == null)
                _ = owner.LoadCoversAsync(arts, IsShown, bitmaps);
        }

        /// <summary>
        /// Passed to LoadCoversAsync so it can tell whether the window still shows this wall.
        /// </summary>
        public bool IsShown() => owner.Content == root;

        public void Detached(object sender, VisualTreeAttachmentEventArgs e)
        {
            clock?.Stop();
            // Release waits 2 s, so a quick switch away and back keeps the loaded bitmaps.
            DispatcherTimer.RunOnce(ReleaseCovers, TimeSpan.FromSeconds(2));
        }

        public void ReleaseCovers()
        {
            // Re-attached within the delay, so the covers are still in use.
            if (root.IsAttachedToVisualTree())
                return;
            foreach (var art in arts)
                art.Source = null;
            // The list is copied and emptied first, so it holds no disposed bitmap while they are
            // being released.
            var released = bitmaps.ToArray();
            bitmaps.Clear();
            foreach (var bitmap in released)
                bitmap.Dispose();
        }

        public void OpenSite(object sender, RoutedEventArgs e)
        {
            // Opens the external site through the owner's OpenUrl.
            owner.OpenUrl("https://RALDEZA.example");
        }
    }
}
