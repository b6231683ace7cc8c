/*
 * Manages the sign-in and session connection: which server addresses to try, the sign-in panel
 * that picks an endpoint and transport, advice derived from endpoint health probes, switching
 * provider or HTTPS/HTTP at runtime, a diagnostics line, and the modal dialog frame. The shared
 * state is _connectionPreferences (pinned endpoint and HTTPS choice), _config (server addresses),
 * the client _xc and the flags _usingHttpFallback and _changingConnection. ApplyProviderAsync
 * rebuilds the preferences, client target and session store together, so they stay keyed to the
 * same server. Advice feeds both the login panel and SignInFailureText, and AdviceText turns it
 * into words.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using BriroRa.Core;
using Timer = System.Timers.Timer;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Orders every known address for sign-in. Secure and plain addresses are each ordered with the
    /// pinned endpoint's address first, the preferred transport's list comes first, and Distinct
    /// drops case-insensitive repeats while keeping the first one. Example: UseHttps, endpoints
    /// A(sA,hA) and B(sB,hB), pinned B whose addresses include sB and hB: secure [sB,sA], web
    /// [hB,hA], result [sB,sA,hB,hA].
    /// </summary>
    internal IReadOnlyList<string> LoginCandidates()
    {
        var endpoints = ProviderEndpoints;
        var pinned = _connectionPreferences.Endpoint;
        // Endpoints without a secure address add nothing to the secure list; the next line does
        // the same for plain servers.
        var secure = LoginCandidates([.. from endpoint in endpoints where endpoint.SecureServer is not null select endpoint.SecureServer], pinned);
        var web = LoginCandidates([.. from endpoint in endpoints where endpoint.Server is not null select endpoint.Server], pinned);
        return _connectionPreferences.UseHttps ? secure.Concat(web).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : web.Concat(secure).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>The servers in their given order, with the pinned endpoint's address first.</summary>
    private IReadOnlyList<string> LoginCandidates(IReadOnlyList<string> servers, string? pinned)
    {
        // first stays null when nothing is pinned, the id matches no endpoint, or none of that
        // endpoint's addresses is in this list.
        var first = ProviderEndpoints.FirstOrDefault(e => e.Id == pinned)?.Addresses.FirstOrDefault(servers.Contains);
        // Only the matched address moves to the front; the rest keep their given order, and an
        // unmatched list is returned as is.
        return first is null ? servers : [first, .. servers.Where(s => s != first)];
    }

    /// <summary>The sign-in form's connection part: a summary line that opens the server choice
    /// (automatic, each bundled endpoint, your own server), HTTPS or HTTP, the endpoint health
    /// and the advice for a blocked network.</summary>
    private LoginConnection BuildLoginConnection(TextBlock error)
    {
        // saved becomes "auto" when no endpoint is pinned, so the selection logic below always has
        // an id to compare.
        var login = new Login
        {
            owner = this, error = error, cards = new(), useHttps = _connectionPreferences.UseHttps,
            saved = _connectionPreferences.Endpoint ?? "auto", choices = Ui.Stack(6),
        };
        // A custom provider always shows "custom"; otherwise the saved id is kept only if some
        // bundled endpoint passes login.IsSaved, so an id that no longer exists falls back to
        // automatic.
        login.selected = IsCustomProvider ? "custom" : _defaultEndpoints.Any(login.IsSaved) ? login.saved : "auto";
        login.refresh = login.OnEndpointHealthChanged;
        // The ids passed to AddChoice ("auto", each endpoint Id, "custom") are the same values
        // that login.selected takes above.
        login.AddChoice("auto", L.T("Automatisch", "Automatic"), L.T("Der erste erreichbare Server", "The first reachable server"), login.ChooseAuto);
        foreach (var endpoint in _defaultEndpoints)
            login.AddChoice(endpoint.Id, EndpointLabel(endpoint), endpoint.Host, () => login.Choose(endpoint.Id));
        login.AddChoice("custom", L.T("Eigener Server", "Custom server"), L.T("Die Adresse deines Anbieters", "Your provider's address"), login.ChooseCustom);

        // The address box is filled only for a custom provider, so the default server's address
        // never shows up in it.
        login.provider = new TextBox { Name = "LoginServer", Watermark = "http://dns.anbieter.tv:8080", Text = IsCustomProvider ? _config.Server : "" };
        AutomationProperties.SetName(login.provider, L.T("Serveradresse", "Server address"));
        login.clear = Ui.IconButton("close", L.T("Adresse löschen", "Clear address"), login.ClearProvider);
        // The clear button starts visible only if the box already holds non-blank text.
        login.clear.IsVisible = !string.IsNullOrWhiteSpace(login.provider.Text);
        login.provider.InnerRightContent = login.clear;
        // Both handlers listen to the same event and run in the order they are added here.
        login.provider.PropertyChanged += login.ProviderPropertyChanged;
        login.provider.PropertyChanged += login.CustomAddressChanged;
        login.providerSection = Ui.Stack(8, FieldLabel(L.T("Serveradresse", "Server address")), login.provider);

        login.https = new ToggleButton { Name = "LoginHttps", Content = "HTTPS" };
        login.http = new ToggleButton { Name = "LoginHttp", Content = "HTTP" };
        login.https.Click += login.HttpsClicked;
        login.http.Click += login.HttpClicked;
        login.transport = new Border { Child = Ui.Row(6, login.https, login.http) };
        login.transportHint = Ui.Text("", 12, Ui.TextSecondary);
        login.transportHint.TextWrapping = TextWrapping.Wrap;

        login.dot = new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        login.health = Ui.Text("", 12, Ui.TextSecondary);
        login.adviceTitle = Ui.Text("", 13, Ui.TextPrimary, FontWeight.SemiBold);
        login.adviceBody = Ui.Text("", 12, Ui.TextSecondary);
        login.adviceBody.TextWrapping = TextWrapping.Wrap;
        // The advice button says "Use HTTP" and its click goes to login.AdviceActionClicked.
        login.adviceAction = Ui.Button(L.T("HTTP verwenden", "Use HTTP"), null, "glass");
        login.adviceAction.Click += login.AdviceActionClicked;
        // The advice card starts hidden and only shows once there is advice to give.
        login.advice = new Border { Name = "LoginAdvice", Background = Ui.SurfaceRaised, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10),
                                    IsVisible = false, Child = Ui.Stack(6, login.adviceTitle, login.adviceBody, login.adviceAction) };
        login.check = Ui.Button(L.T("Verbindung prüfen", "Check connection"), "refresh", "glass");
        login.check.Name = "LoginCheck";
        login.check.Click += login.CheckClicked;
        // The details start collapsed; the summary button below toggles them through
        // login.ToggleDetails.
        login.details = new Border
        {
            Name = "LoginConnectionDetails", IsVisible = false, Padding = new Thickness(0, 8, 0, 0),
            Child = Ui.Stack(12, login.choices, login.providerSection, login.transport, login.transportHint,
                             Ui.Row(8, login.dot, login.health), login.advice, login.check)
        };

        // The status text lives in a window field rather than on login, so code outside this panel
        // can reach it.
        _loginConnectionStatus = Ui.Text("", 12, Ui.TextSecondary, FontWeight.SemiBold);
        login.chevron = Ui.Icon("chevron-right", Ui.TextSecondary, 12);
        login.summary = new Button
        {
            Name = "LoginConnection", Background = Brushes.Transparent, Padding = new Thickness(0, 4),
            Content = Ui.Row(8, Ui.Text(L.T("Verbindung", "Connection"), 12, Ui.TextTertiary), _loginConnectionStatus, login.chevron)
        };
        AutomationProperties.SetName(login.summary, L.T("Verbindung einstellen", "Connection settings"));
        login.summary.Click += login.ToggleDetails;

        var view = Ui.Stack(4, login.summary, login.details);
        // The panel's attach and detach handlers follow the view entering and leaving the visual
        // tree.
        view.AttachedToVisualTree += login.Attached;
        view.DetachedFromVisualTree += login.Detached;
        // Rendering once here gives the controls their initial state before the view is shown.
        login.Render();
        // The caller gets the view, the address box and delegates into login, so it reads the
        // selection and transport without holding the Login object.
        return new LoginConnection
        {
            View = view, Server = login.provider, Selected = login.SelectedPath, UseHttps = login.UsesHttps,
            Expand = login.OpenDetails, SetEnabled = login.SetEnabled
        };
    }

    /// <summary>
    /// Non-main endpoints read "Alternative server", plus the name in brackets when it is not
    /// empty: Name "EU" gives "Alternative server (EU)", and an empty name gives just "Alternative
    /// server". The main endpoint reads "Custom server" only when a custom provider is set and the
    /// endpoint is not one of the bundled defaults.
    /// </summary>
    internal string EndpointLabel(ProviderEndpoint endpoint)
    {
        if (endpoint.Id is not "main")
        {
            return L.T("Alternativer Server", "Alternative server") + (endpoint.Name.Length > 0 ? $" ({endpoint.Name})" : "");
        }
        return IsCustomProvider && !_defaultEndpoints.Contains(endpoint)
            ? L.T("Eigener Server", "Custom server") : L.T("Hauptserver", "Main server");
    }

    /// <summary>
    /// Matches the host of the client's current server against each endpoint's Host, ignoring case.
    /// IdnHost gives the ASCII form, so hosts are compared in that form. The result is null when
    /// the server is not an absolute URI or no host matches.
    /// </summary>
    internal ProviderEndpoint? ActiveEndpoint =>
        Uri.TryCreate(_xc.Server, UriKind.Absolute, out var active)
            ? ProviderEndpoints.FirstOrDefault(endpoint => string.Equals(endpoint.Host, active.IdnHost, StringComparison.OrdinalIgnoreCase)) : null;

    internal ConnectionAdvice Advice(IReadOnlyList<ProviderEndpoint>? endpoints = null, bool? preferHttps = null)
    {
        // One probe per address of every endpoint; Health returns null for an address that has no
        // result yet.
        var probes = (endpoints ?? ProviderEndpoints).SelectMany(endpoint => endpoint.Addresses).Select(Health).ToArray();
        // Until every address has a result, no advice is given.
        if (probes.Any(probe => probe is null))
        {
            return ConnectionAdvice.None;
        }
        var answers = probes.Select(probe => probe!).ToArray();
        // HTTPS probes are picked by the scheme of their probed address.
        var intercept = answers.Where(probe => new Uri(probe.Server).Scheme == Uri.UriSchemeHttps).ToArray();
        // Interception is reported only when HTTPS is preferred, every HTTPS probe is intercepted
        // and some address still answers. Example: two endpoints whose HTTPS probes are both
        // Intercepted and whose HTTP probes are reachable give HttpsIntercepted with HTTPS
        // preferred, but None with HTTP preferred, through the next check.
        if ((preferHttps ?? _connectionPreferences.UseHttps) && intercept.Length > 0 &&
            intercept.All(probe => probe.Issue == EndpointIssue.Intercepted) && answers.Any(probe => probe.Reachable))
        {
            // A program speaks TLS on behalf of the server (a web shield or its local
            // certificate): HTTPS fails while HTTP still works.
            return ConnectionAdvice.HttpsIntercepted;
        }
        // Any other reachable address means the network works, so there is nothing to advise.
        if (answers.Any(probe => probe.Reachable))
        {
            return ConnectionAdvice.None;
        }
        // Only when every address fails to resolve is the cause DNS; a mix of failures falls
        // through to the checks below.
        if (answers.All(probe => probe.Issue == EndpointIssue.Unresolvable))
        {
            return ConnectionAdvice.DnsBlocked;
        }
        // A single blocked answer is enough to report a block page.
        if (answers.Any(probe => probe.Issue == EndpointIssue.Blocked))
        {
            return ConnectionAdvice.BlockPage;
        }
        // Every address failed with something other than all unresolvable or any blocked.
        return ConnectionAdvice.Interrupted;
    }

    /// <summary>
    /// None and any unknown value map to empty strings, and callers treat an empty title as "no
    /// advice".
    /// </summary>
    internal static (string Title, string Detail) AdviceText(ConnectionAdvice advice) => advice switch
    {
        ConnectionAdvice.DnsBlocked => (L.T("Serveradresse wird nicht aufgelöst", "Server address cannot be resolved"),
            L.T("Dein Internetanbieter oder DNS-Server sperrt vermutlich die Adresse. Prüfe deine Internetverbindung oder trage in Windows einen anderen DNS-Server ein, z. B. 1.1.1.1 oder 8.8.8.8.",
                "Your internet provider or DNS server is probably blocking the address. Check your internet connection or set another DNS server in Windows, e.g. 1.1.1.1 or 8.8.8.8.")),
        ConnectionAdvice.BlockPage => (L.T("Eine Sperrseite antwortet statt des Servers", "A block page answers instead of the server"),
            L.T("Vermutlich eine Länder-Sperre (Geo-Block) oder ein Filter in deinem Netzwerk. Ein anderes Netzwerk oder ein VPN kann helfen.",
                "Probably a geo block or a filter in your network. Another network or a VPN can help.")),
        ConnectionAdvice.Interrupted => (L.T("Die Verbindung wird unterbrochen", "The connection is being interrupted"),
            L.T("Eine Firewall, ein Antivirenprogramm oder eine Länder-Sperre blockiert die Server. Erlaube RALDEZA PLAY in Firewall und Antivirenprogramm oder teste ein anderes Netzwerk.",
                "A firewall, antivirus program or geo block is blocking the servers. Allow RALDEZA PLAY in your firewall and antivirus, or try another network.")),
        ConnectionAdvice.HttpsIntercepted => (L.T("HTTPS wird abgefangen", "HTTPS is being intercepted"),
            L.T("Ein Programm auf deinem PC (oft der Web-Schutz eines Antivirenprogramms) prüft verschlüsselte Verbindungen. Mit HTTP kannst du dich trotzdem anmelden.",
                "A program on your PC (often an antivirus web shield) inspects encrypted connections. You can still sign in using HTTP.")),
        _ => ("", ""),
    };

    /// <summary>
    /// Turns a sign-in exception into a message for the user. Connection and time-out failures use
    /// the current probe advice, falling back to the service's own message while the advice is None
    /// (probes incomplete or some server reachable). File access errors get a local-data hint, and
    /// anything else shows only the exception's type name.
    /// </summary>
    internal string SignInFailureText(Exception ex)
    {
        if (ex is ServiceException service)
        {
            if (service.Failure is ServiceFailure.CouldNotConnect or ServiceFailure.TimedOut)
            {
                var (title, detail) = AdviceText(Advice());
                return title.Length > 0 ? $"{title}. {detail}" : service.Message;
            }
            return service.Message;
        }
        if (ex is IOException or UnauthorizedAccessException)
        {
            return L.T("Lokale Daten konnten nicht gelesen oder gespeichert werden. Bitte erneut versuchen. Blockiert ein Antivirenprogramm den Ordner von RALDEZA PLAY, bitte eine Ausnahme hinzufügen.",
                       "Local data could not be read or saved. Please try again. If an antivirus program blocks the RALDEZA PLAY folder, please add an exception.");
        }
        return L.T($"Anmeldung nicht möglich. Bitte erneut versuchen. (Fehler: {ex.GetType().Name})",
                   $"Unable to sign in. Please try again. (Error: {ex.GetType().Name})");
    }

    /// <summary>
    /// Posting makes the body run on the UI thread whatever thread reports the change. It is
    /// skipped while shutting down or when signed out.
    /// </summary>
    private void OnEndpointChanged(string server)
    {
        // The pool fell back to another server: say so.
        Dispatcher.UIThread.Post(() =>
        {
            if (_shuttingDown || _xc.Account is null)
            {
                return;
            }
            _usingHttpFallback = _connectionPreferences.UseHttps && new Uri(server).Scheme == Uri.UriSchemeHttp;
            var active = ActiveEndpoint;
            // A bundled endpoint is named by its label; an unknown host is shown as the raw host.
            var name = active is not null ? EndpointLabel(active) : new Uri(server).Host;
            Notify(L.T($"Der Server war gestört. Die Verbindung läuft jetzt automatisch über: {name}.",
                       $"The server was disrupted. You are now connected automatically through: {name}."));
        });
    }

    /// <summary>
    /// Any server that differs from the default, apart from trailing slashes and case, counts as
    /// custom.
    /// </summary>
    internal bool IsCustomProvider => !IsDefaultProvider(_config.Server);

    private bool IsDefaultProvider(string server)
        => string.Equals(server.TrimEnd('/'), _defaultServer.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Points the app at your own provider, or back at the default one (null).
    /// Only while signed out: the current session stays valid on the old server.
    /// </summary>
    internal async Task ApplyProviderAsync(string? custom)
    {
        // A live session with a profile refuses the change; a session without a profile is logged
        // out first.
        if (_xc.Account is not null)
        {
            if (_profile is not null)
            {
                throw new InvalidOperationException("Sign out before changing the provider.");
            }
            // Signed out, but the connection still holds the session: drop it, or the
            // old credentials would go out against the new provider.
            _xc.Logout();
        }
        // Entering the default address as "custom" is stored as the default (null).
        if (custom is not null && IsDefaultProvider(custom))
        {
            custom = null;
        }
        // Nothing is saved or rebuilt when the server would not change.
        if (string.Equals(_config.Server, custom ?? _defaultServer, StringComparison.Ordinal))
        {
            return;
        }
        // The preference is saved before the in-memory config changes, so a failed save leaves the
        // running config on the old server.
        await _providerPreferences.SetAsync(custom);
        _config.Server = custom ?? _defaultServer;
        // Only the default provider gets an HTTPS address here; a custom one gets none.
        _config.HttpsServer = custom is null ? _defaultHttpsServer : null;
        // Connection preferences and the session store are recreated for the new server, so their
        // saved state belongs to that server.
        _connectionPreferences = new ConnectionPreferences(Path.Combine(_profileDirectory, "connection"), _config.Server);
        // The client uses the secure address only when HTTPS is preferred and one exists,
        // otherwise the plain server.
        _xc.UseProvider(_connectionPreferences.UseHttps ? _config.SecureServer ?? _config.Server : _config.Server);
        _sessionStore = new SessionStore(Path.Combine(_profileDirectory, "session"), _config.Server);
        _usingHttpFallback = false;
        // The endpoint check is started without being awaited, so this method returns before the
        // probes finish.
        CheckEndpointsAsync(true);
    }

    /// <summary>
    /// Falls back to the first endpoint when the active server matches none of them. HTTPS is
    /// offered when the endpoint has a secure address, and HTTP when its plain server really uses
    /// http. With fewer than two options the box is disabled, and if the current scheme is not
    /// offered nothing is selected.
    /// </summary>
    private Control ConnectionSelector()
    {
        var endpoint = ActiveEndpoint ?? ProviderEndpoints[0];
        var activeHttps = new Uri(_xc.Server).Scheme == Uri.UriSchemeHttps;
        var options = new List<Category>();
        if (endpoint.SecureServer is not null)
        {
            options.Add(new("https", $"HTTPS · {L.T("Verschlüsselt", "Encrypted")}", false));
        }
        if (new Uri(endpoint.Server).Scheme == Uri.UriSchemeHttp)
        {
            options.Add(new("http", $"HTTP · {L.T("Unverschlüsselt", "Unencrypted")}", false));
        }
        var selector = new ComboBox
        {
            Name = "ProviderConnection",
            Width = 252,
            ItemsSource = options,
            SelectedItem = options.FirstOrDefault(option => option.Id == (activeHttps ? "https" : "http")),
            IsEnabled = options.Count > 1,
        };
        AutomationProperties.SetName(selector, L.T("Verbindung zum Anbieter", "Provider connection"));
        // The fallback note shows only while the connection runs over HTTP instead of the
        // preferred HTTPS.
        var feedback = Ui.Text(_usingHttpFallback ? L.T("HTTP-Ersatzverbindung · HTTPS beim nächsten Login", "HTTP fallback · HTTPS at next sign-in") : "", 12, Ui.TextSecondary);
        feedback.IsVisible = _usingHttpFallback;
        feedback.MaxWidth = 252;
        // The selector bindings get the current page's cancellation token.
        BindConnectionSelector(selector, feedback, options, activeHttps, _pageCts.Token);
        // The host is added only for a custom provider; bundled endpoints show just their label.
        var label = Ui.Text(L.T("Verbunden über: ", "Connected through: ") + EndpointLabel(endpoint) + (IsCustomProvider ? $" · {endpoint.Host}" : ""), 12, Ui.TextSecondary);
        label.Name = "ProviderEndpoint";
        label.MaxWidth = 252;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var stack = Ui.Stack(8, selector, label, feedback);
        stack.HorizontalAlignment = HorizontalAlignment.Right;
        return stack;
    }

    /// <summary>
    /// Switches the signed-in session between HTTPS and HTTP on the active endpoint, or on the
    /// first endpoint if none matches.
    /// </summary>
    internal async Task ChangeConnectionAsync(bool useHttps, CancellationToken ct = default)
    {
        // A second request while the app is switching or refreshing the catalog would
        // replace the client mid-flight.
        if (_changingConnection || _refreshingCatalog)
        {
            throw new ServiceException(L.T("Bitte warte, bis die laufende Aktualisierung abgeschlossen ist.", "Please wait for the current update to finish."));
        }
        // Without a profile or account there is no session to switch, so the call returns quietly.
        if (_profile is not { } profile || _xc.Account is null)
        {
            return;
        }
        var endpoint = ActiveEndpoint ?? ProviderEndpoints[0];
        // Asking for HTTPS where the endpoint has no secure address throws before any state is
        // touched.
        var server = useHttps ? endpoint.SecureServer ?? throw new ServiceException(L.T("Für diesen Anbieter ist keine HTTPS-Adresse eingerichtet.", "No HTTPS address is configured for this provider.")) : endpoint.Server;
        _changingConnection = true;
        // The guide timer is stopped so it cannot fire against the client while the server is
        // being switched.
        _guideTimer.Stop();
        try
        {
            // The callback aborts with OperationCanceledException if the profile was replaced or
            // the app is closing; otherwise it saves the HTTPS choice.
            await _xc.SwitchServerAsync(server, ct, async () =>
            {
                if (!ReferenceEquals(profile, _profile) || _shuttingDown)
                {
                    throw new OperationCanceledException();
                }
                ct.ThrowIfCancellationRequested();
                await _connectionPreferences.SetAsync(useHttps);
            });
            // The fallback flag is cleared only after a successful switch; an exception skips this
            // line.
            _usingHttpFallback = false;
        }
        finally
        {
            // The finally block always clears the busy flag, and restarts the timer only if the
            // app is still open and signed in.
            _changingConnection = false;
            if (!_shuttingDown && _xc.Account is not null)
            {
                _guideTimer.Start();
            }
        }
    }

    /// <summary>
    /// Builds a one-line state summary joined with " · ", for example "signed in · view … · playing
    /// on demand · guide 40 · endpoint main https fallback".
    /// </summary>
    private string DiagnosticsState()
    {
        var parts = new List<string>
        {
            _xc.Account is null ? "signed out" : "signed in",
            $"view {_route}",
            _player is null ? "playing nothing"
                : !_player.IsStreaming ? "playing a download"
                : _player.IsLiveStream ? $"playing live {(_player.LiveFormat == LiveStreamFormat.Hls ? "hls" : "ts")}"
                : "playing on demand",
        };
        // The catalog part appears only when there are catalogs. It copies the pairs first, then
        // writes each as the lowercase key and its count.
        if (_catalog.Count > 0)
        {
            parts.Add("catalogs " + string.Join(", ", _catalog.ToArray().Select(pair => $"{pair.Key.ToString().ToLowerInvariant()} {pair.Value.Count}")));
        }
        parts.Add($"guide {_guide.Count}");
        // Which connection is in use.
        var scheme = Uri.TryCreate(_xc.Server, UriKind.Absolute, out var uri) ? uri.Scheme : "?";
        // The endpoint part reads "custom" for a custom provider, otherwise the active id or
        // "unknown". The scheme is "?" when the server is not an absolute URI, and " fallback" is
        // added during HTTP fallback.
        parts.Add($"endpoint {(IsCustomProvider ? "custom" : ActiveEndpoint?.Id ?? "unknown")} {scheme}{(_usingHttpFallback ? " fallback" : "")}");
        if (_shuttingDown)
        {
            parts.Add("closing");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The window is widened by ModalShadow on each side so the shadow has room, sizes its height
    /// to the content, and is borderless and transparent so the frame draws its own chrome.
    /// </summary>
    private static Window ModalWindow(string title, double width)
    {
        var dialog = new Window
        {
            Title = title,
            Width = width + ModalShadow * 2,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.None,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Background = Brushes.Transparent,
            Icon = Ui.WindowIcon(),
        };
        return dialog;
    }

    /// <summary>
    /// The tint must be a solid colour brush, or the cast below throws InvalidCastException.
    /// </summary>
    private static Control ModalFrame(Window dialog, string icon, IBrush tint, string title, string description,
        Control? content, IReadOnlyList<Button> actions, Action dismiss, bool alert = false)
    {
        // The card's light rim borrows its colour from the tint: a neutral (grey or
        // charcoal) colour has no hue, so a charcoal accent reads as a muddy grey ring in the new design.
        var hue = ((ISolidColorBrush)tint).Color;
        // A colour counts as neutral when its largest and smallest channels differ by less than
        // 24. For example (60,60,64) has a spread of 4 and is replaced in the new design, while
        // (200,40,40) has a spread of 160 and is kept.
        if (NavigationPreferences.NewDesign && Math.Max(hue.R, Math.Max(hue.G, hue.B)) - Math.Min(hue.R, Math.Min(hue.G, hue.B)) < 24)
        {
            hue = Accent.Light;
            tint = new SolidColorBrush(hue);
        }
        // Alert dialogs get a larger, centred badge; its fill fades the hue from alpha 71 to 20.
        var badge = new Border
        {
            Name = "ModalIcon",
            Width = alert ? 60 : 50,
            Height = alert ? 60 : 50,
            CornerRadius = new CornerRadius(alert ? 30 : 25),
            HorizontalAlignment = alert ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            Background = Ui.Gradient(false,
                (Color.FromArgb(71, hue.R, hue.G, hue.B), 0),
                (Color.FromArgb(20, hue.R, hue.G, hue.B), 1)),
            BorderThickness = new Thickness(1),
            BorderBrush = Ui.Gradient(false,
                (Color.Parse("#73FFFFFF"), 0), (Color.Parse("#0DFFFFFF"), .55), (Color.Parse("#26FFFFFF"), 1)),
            BoxShadow = BoxShadows.Parse("0 6 18 0 #40000000, inset 0 1 0 0 #33FFFFFF"),
            Child = new Viewbox
            {
                Width = alert ? 26 : 22,
                Height = alert ? 26 : 22,
                Child = Ui.Icon(icon, tint, 22),
            },
        };
        var close = Ui.IconButton("close", L.T("Dialog schließen", "Close dialog"), dismiss);
        close.Classes.Add("modal-close");
        // The close button is a fixed 32-pixel square in the top-right corner, sharing the head
        // grid cell with the badge.
        close.Width = close.Height = close.MinWidth = close.MinHeight = 32;
        close.Padding = new Thickness(9);
        close.VerticalAlignment = VerticalAlignment.Top;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        var head = new Grid();
        head.Children.Add(badge);
        head.Children.Add(close);
        var heading = Ui.Text(title, alert ? 23 : 22, null, FontWeight.Bold);
        heading.LineHeight = alert ? 29 : 28;
        var text = Ui.Stack(8, heading);
        // An empty description adds no caption.
        if (description.Length > 0)
        {
            var caption = Ui.Text(description, 14, Brush.Parse("#C7C7CF"));
            caption.LineHeight = 21;
            text.Children.Add(caption);
        }
        if (alert)
        {
            // Covers the heading and, when present, the caption.
            foreach (var paragraph in text.Children.OfType<TextBlock>())
            {
                paragraph.TextAlignment = TextAlignment.Center;
                paragraph.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }
        var body = Ui.Stack(alert ? 16 : 20, head, text);
        if (content is not null)
        {
            body.Children.Add(content);
        }
        if (alert)
        {
            // Each action gets an equal star column, so two actions split the width evenly.
            var row = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 8, 0, 0) };
            for (var index = 0; index < actions.Count; index++)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                actions[index].HorizontalAlignment = HorizontalAlignment.Stretch;
                Grid.SetColumn(actions[index], index);
                row.Children.Add(actions[index]);
            }
            body.Children.Add(row);
        }
        else
        {
            // Outside alerts the actions keep their natural widths and sit right-aligned.
            var row = Ui.Row(10, actions.ToArray());
            row.HorizontalAlignment = HorizontalAlignment.Right;
            row.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(row);
        }
        // The left inset is ModalRadius, while the other sides use 22 or 24, so the
        // padding is uneven on purpose.
        body.Margin = alert ? new Thickness(ModalRadius, 22, 22, 26)
            : new Thickness(ModalRadius, 24, 24, 24);
        return GlassFrame(dialog, body, ModalRadius);
    }
}

/// <summary>What the endpoint probes say about a network that reaches no server.</summary>
internal enum ConnectionAdvice { None, DnsBlocked, BlockPage, Interrupted, HttpsIntercepted }
