using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Data;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    internal async Task SignInAsync(string username, string password, CancellationToken ct)
    {
        var entry = new EntryFlag();
        try { await SignInCoreAsync(username, password, entry.MarkEntered, ct); }
        catch when (!entry.entered && !_shuttingDown)
        {
            // A sign-in that never reached the shell leaves no half-open session behind, so the
            // next attempt (or another provider) starts clean.
            CancelCatalogLoading();
            await StopDownloadSessionAsync();
            _xc.Logout();
            _profile = null;
            _detailsCache = null;
            throw;
        }
    }

    /// <summary>Registers this device with the panel once per account and sends the heartbeat;
    /// the panel's personal messages come back with it.</summary>
    private async Task SendPresenceAsync()
    {
        if (_panel is not { } panel || _shuttingDown || !_managementPrefs.SharePresence || _xc.Account is not { } account) return;
        await _presenceGate.WaitAsync();
        try
        {
            if (_registration is null)
            {
                _panelSession = new(Path.Combine(_profileDirectory, "panel-sessions"),
                    _config.PanelUrl + "|" + ManagementPreferences.AccountKey(_config.Server, account.Username));
                if (await _panelSession.LoadAsync() is { } saved) _registration = new(saved.Username, saved.Password);
                else
                {
                    _registration = await panel.RegisterAsync(account.Username, AppVersion, _managementCts.Token);
                    await _panelSession.SaveAsync(_registration.Id, _registration.Token);
                }
            }
            var messages = await panel.HeartbeatAsync(_registration.Token, AppVersion, _player is not null, _managementCts.Token);
            _personalMessages.Clear();
            _personalMessages.AddRange(messages.Messages);
            RefreshAnnouncements();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Diagnostics.Record("panel-presence", ex); }
        finally { _presenceGate.Release(); }
    }

    private async Task SignInCoreAsync(string username, string password, Action entered, CancellationToken ct)
    {
        _xc.UseEndpoints(ProviderEndpoints.SelectMany(e => e.Addresses));
        _xc.EndpointChanged -= OnEndpointChanged;
        _xc.EndpointChanged += OnEndpointChanged;
        await Task.WhenAny(CheckEndpointsAsync(false), Task.Delay(TimeSpan.FromSeconds(2.5), ct));
        ct.ThrowIfCancellationRequested();
        var route = await _xc.LoginWithFailoverAsync(username, password, LoginCandidates(), ct,
            // The client reports from its own thread, so the screen is updated on the UI thread.
            status => Dispatcher.UIThread.Post(() =>
            {
                string text = L.T("Server gestört · anderer Server wird versucht …", "Server disrupted · trying another server …");
                if (_loginConnectionStatus is not null) _loginConnectionStatus.Text = text;
                StartupProgress(text, 0);
            }));
        _usingHttpFallback = route.Downgraded;
        ShowStartup(L.T("Zugang bestätigt …", "Account verified …"), 0);
        // A new account must never inherit the previous account's offline catalog,
        // which would make the first Live TV click appear to ignore its category.
        ClearHomeCache();
        BeginCatalogSession(true);
        _profile = new ProfileStore(_profileDirectory, _config.Server, username);
        _detailsCache = new DetailsCache(Path.ChangeExtension(_profile.CompanionPath("details-cache"), null));
        // Stored catalog files from older versions are removed off the UI thread.
        ObserveBackground(Task.Run(() => CatalogRefresh.RemoveStoredCatalog(
            Path.ChangeExtension(_profile.CompanionPath("catalog-cache"), null))));
        await LoadProfileAsync(_profile);
        ct.ThrowIfCancellationRequested();
        try { await StartDownloadSessionAsync(_profile); }
        catch (Exception ex) when (ex is not OperationCanceledException) { Diagnostics.Record("login-downloads", ex); }
        CancellationTokenSource startup = CancellationTokenSource.CreateLinkedTokenSource(ct, _catalogSessionCts.Token);
        try
        {
        var generation = _catalogGeneration;
        try
        {
            CatalogReady = PreloadAsync(startup.Token, true);
            await CatalogReady;
            startup.Token.ThrowIfCancellationRequested();
            // Remember the catalog the moment it is available. A user who signs out before
            // the wall finishes would otherwise lose everything rendered so far,
            // ending up back at the spinner.
            ObserveBackground(SaveStartupWallAsync());
        }
        catch
        {
            if (generation == _catalogGeneration) CancelCatalogLoading();
            throw;
        }
        if (_rememberSession)
        {
            try { await _sessionStore.SaveAsync(username, password); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or CryptographicException)
            { Diagnostics.Record("session-save", ex); }
        }
        await RememberLineAsync(username, password);
        ResetCatalogNavigation();
        ResetLiveNavigation();
        _restoringRememberedSession = false;
        ShowShell();
        entered();
        await SafeAsync(() => NavigateAsync("Start"));
        // Content space stays reserved from the first frame, but fades in once,
        // whole. Leaving it hidden until this point made the fade look
        // "interrupted"; laying it out blind meant a window not visible at 100 %
        // could cover its first rows before the reveal.
        RevealShell();
        ShellReady();
        if (_usingHttpFallback)
            Notify(L.T("HTTPS war nicht erreichbar. Du nutzt vorübergehend HTTP; Zugangsdaten und Inhalte werden unverschlüsselt übertragen. Beim nächsten Anmelden wird HTTPS erneut versucht.",
                       "HTTPS was unavailable. You are temporarily using HTTP; credentials and content are sent unencrypted. HTTPS will be tried again at your next sign-in."));
        else if (ActiveEndpoint is ProviderEndpoint reached && reached.Id != "main")
            Notify(L.T("Der Hauptserver ist aus deinem Netzwerk nicht erreichbar. Du bist über " + EndpointLabel(reached) + " verbunden.",
                       "The main server cannot be reached from your network. You are connected through " + EndpointLabel(reached) + "."));
        _guideTimer.Start();
        _accountTimer.Start();
        await SafeAsync(() => CheckAccountExpiryAsync());
        _ = SafeAsync(SendPresenceAsync);
        }
        finally { startup?.Dispose(); }
    }

    /// <summary>A moved save file may still be held by the OS or a backup tool for a moment (Dropbox,
    /// OneDrive). Three short retries cover that without making a genuinely stuck file look like a hang.</summary>
    private static async Task LoadProfileAsync(ProfileStore profile)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { await profile.LoadAsync(); return; }
            catch (IOException) when (attempt < 4) { await Task.Delay(250 * attempt); }
        }
    }

    /// <summary>Keeps the startup screen over the shell being built: the live wall itself, or a
    /// snapshot of the classic startup page; null when no startup screen is showing.</summary>
    private Control? HoldStartupFrame()
    {
        if (Content is not Grid { Name: "StartupPage" } page) return null;
        if (ReferenceEquals(page, _wall))
        {
            Content = null;
            return _wallVeil = page;
        }
        var size = PixelSize.FromSize(page.Bounds.Size, RenderScaling);
        if (size.Width < 1 || size.Height < 1) return null;
        var frame = new RenderTargetBitmap(size, new Vector(96 * RenderScaling, 96 * RenderScaling));
        frame.Render(page);
        _startupVeilFrame = frame;
        return _startupVeil = new Image { Source = frame, Stretch = Stretch.Fill, RenderTransformOrigin = RelativePoint.Center };
    }

    /// <summary>The header's search field narrows with the header, at the same steps as the line pill.</summary>
    private static double SearchFieldWidth(double header) => header < 1240 ? 220 : header < 1500 ? 280 : 340;

    private void ShowShell()
    {
        Control? holdFrame = HoldStartupFrame();
        _navigation.Clear();
        if (_noticeBox.Child is Grid noticeRoot && noticeRoot.Children.OfType<Button>().FirstOrDefault() is { } noticeClose)
        {
            string close = L.T("Hinweis schließen", "Dismiss notification");
            AutomationProperties.SetName(noticeClose, close);
            ToolTip.SetTip(noticeClose, close);
        }
        var shell = new Grid();
        // Rebuilt with the header on era switches; release handles that still
        // point at the discarded tree, so each build re-registers its own.
        _dockIndicator = null; _dockSearch = null;
        _headerSearch = null;
        _applySidebar = null;
        _sidebar = null;
        var newDesign = NavigationPreferences.NewDesign;
        var dock = !newDesign && NavigationPreferences.Dock;
        var header = newDesign
            ? NewDesignHeader()
            : dock ? DockHeader() : ClassicHeader();
        // Remove the catalogue-loading indicator from an old header before
        // parenting it in the new chrome.
        if (_chrome is not null) _chrome.Children.Remove(_catalogStatus);
        if (_noticeBox.Parent is Panel noticeParent) noticeParent.Children.Remove(_noticeBox);
        StyleNotice(newDesign);
        if (_body.Parent is Panel oldParent) oldParent.Children.Remove(_body);
        _headerScrim = new Border { Name = "AppHeaderScrim", IsHitTestVisible = false, Margin = new Thickness(0, 0, 0, -40),
                                    Background = Ui.Gradient(false, (Ui.Tone(Brushes.Black, 0.70), 0), (Ui.Tone(Brushes.Black, 0.35), 0.60), (Ui.Tone(Brushes.Black, 0), 1)) };
        _headerBackdrop = new Border { Name = "AppHeaderBackdrop", Background = Ui.Canvas, IsHitTestVisible = false };
        if (dock || newDesign)
        {
            // Only Video Dock and the new design swap the classic header's solid
            // patch for an eased fade behind their overlaid text.
            _headerBackdrop.Background = Ui.EasedFade(Ui.Canvas, 0.94, 14);
            _headerBackdrop.Margin = new Thickness(0, 0, 0, -56);
            // Replaces the simple To=0.55 black stop. Slightly higher at the header's
            // lower 56 logical pixels so a close button's top crossing retains
            // calculated contrast, while the following thirty-six points fade out
            // earlier than the former 40-point black-stop ease.
            _headerScrim.Background = Ui.EasedFade(Brushes.Black, 0.55, 14);
            _headerScrim.Margin = new Thickness(0, 0, 0, -96);
        }
        // The overlay reveals in step with the shell's cross-fade above. Values
        // still alive on the replaced tree are fed in explicitly.
        if (Motion.Enabled)
            foreach (var overlay in new[] { _headerScrim, _headerBackdrop })
                overlay.Transitions = new Transitions {
                      new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new CubicEaseOut() } };
                                    var headerLayer = new Grid { Name = "AppHeaderLayer" };
        var scaledHeader = Scaled(header, false);
        headerLayer.Children.Add(_headerScrim);
        headerLayer.Children.Add(_headerBackdrop);
        headerLayer.Children.Add(scaledHeader);
        scaledHeader.SizeChanged += (_, _) => { _headerHeight = scaledHeader.Bounds.Height; UpdateChrome(); };
        _chrome = new StackPanel { Name = "AppChrome", VerticalAlignment = VerticalAlignment.Top, ZIndex = 1 };
        _chrome.Children.Add(headerLayer);
        // In the new design the notice floats over the shell instead of sitting in the chrome.
        if (!newDesign) _chrome.Children.Add(_noticeBox);
        _announcementBox = new() { Name = "Announcements", Background = Ui.SurfaceRaised, Padding = new Thickness(32, 12), IsVisible = false };
        _chrome.Children.Add(_announcementBox);
        _expiryNoticeBox = new() { Name = "ExpiryReminder", Background = Ui.SurfaceRaised, Padding = new Thickness(32, 12), IsVisible = false };
        _chrome.Children.Add(_expiryNoticeBox);
        RenderExpiryNotice();
        if (newDesign) foreach (var msgBox in new[] { _announcementBox, _expiryNoticeBox })
        {
            msgBox.Margin = new Thickness(24, 8, 24, 0);
            msgBox.CornerRadius = new CornerRadius(14);
            msgBox.Padding = new Thickness(20, 12);
            msgBox.Background = Ui.Gradient(false, ("#F21C1C24", 0), ("#F2131318", 1));
            msgBox.BorderThickness = new Thickness(1);
            msgBox.BorderBrush = Accent.Rim(1.2);
            msgBox.BoxShadow = BoxShadows.Parse("0 12 32 0 #66000000");
        }
        _chrome.Children.Add(_catalogStatus);
        RenderCatalogStatus();
        _chrome.SizeChanged += (_, _) => UpdateChrome();
        _chrome.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) UpdateChrome(); };
        shell.Children.Add(_chrome);
        shell.Children.Add(_body);
        if (newDesign) shell.Children.Add(_noticeBox);
        RefreshAnnouncements();
        if (newDesign)
        {
            var rail = Sidebar();
            _sidebar = rail;
            Grid.SetColumn(shell, 1);
            var structuralSurface = Accent.Aurora();
            Grid.SetColumnSpan(structuralSurface, 2);
            _contentColumn = shell;
            shell = new Grid
            {
                Name = "ExperimentalShell",
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { structuralSurface, rail, shell }
            };
            Accent.Attach(shell);
        }
        _shell = shell;
        _stage.Children.Clear();
        _stage.Children.Add(_shell);
        if (holdFrame is not null)
        {
            _stage.Children.Add(holdFrame);
            StageShellReveal(_shell, _chrome);
        }
        Content = _stage;
        UpdateChrome();
        // Build everything the home screen will paint ahead of time, so it appears at once.
        ScheduleCatalogWarmup();
    }

    private Grid ClassicHeader()
    {
        var header = new Grid
        {
            Name = "AppHeader",
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(32, 13)
        };
        var brand = new Button
        {
            Content = Ui.Brand(24),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 18, 0)
        };
        brand.Classes.Add("brand");
        AutomationProperties.SetName(brand, L.T("RALDEZA Play – Zur Startseite", "RALDEZA Play – Go to home"));
        ToolTip.SetTip(brand, L.T("Zur Startseite", "Go to home"));
        brand.Click += (_, _) => Run(() => NavigateAsync("Start"));
        header.Children.Add(brand);
        var nav = Ui.Row(0);
        nav.Name = "MainNavigation";
        foreach (var route in new[] { "Start", "Live TV", "Filme", "Serien", "Meine Listen", "Verlauf" })
        {
            var label = route switch
            {
                "Start" => L.T("Start", "Home"), "Filme" => L.T("Filme", "Movies"),
                "Serien" => L.T("Serien", "Series"), "Meine Listen" => L.T("Meine Listen", "My lists"),
                "Verlauf" => L.T("Verlauf", "History"), _ => route
            };
            var button = Ui.Button(label, null, "nav", () => Run(() => NavigateAsync(route)));
            button.Classes.Add("main-nav");
            _navigation[route] = button;
            nav.Children.Add(button);
        }
        Grid.SetColumn(nav, 1);
        header.Children.Add(nav);
        var search = new TextBox { Watermark = L.T("Filme, Serien, Sender …", "Movies, series, channels …"), FontSize = 13, Name = "HeaderSearch" };
        AutomationProperties.SetName(search, L.T("Titel suchen", "Search titles"));
        search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Run(() => SearchAsync(search.Text ?? "")); }
            else if (e.Key == Key.Escape && !string.IsNullOrEmpty(search.Text)) { e.Handled = true; search.Text = ""; }
        };
        _headerSearch = search;
        var channelRefresh = Ui.IconButton("refresh", L.T("Senderliste aktualisieren", "Refresh channel list"),
            () => Run(RefreshCatalogAsync));
        channelRefresh.Name = "RefreshChannels";
        var searchField = Ui.SearchField(search, SearchFieldWidth(Width), () => Run(() => SearchAsync(search.Text ?? "")),
            L.T("Strg F", "Ctrl F"));
        var linePill = LinePill();
        header.SizeChanged += (_, _) => { searchField.Width = SearchFieldWidth(header.Bounds.Width); CompactLinePill(header.Bounds.Width < 1240); };
        var tools = Ui.Row(8, searchField, HeaderDownloadsButton(), channelRefresh, linePill);
        tools.Name = "HeaderTools";
        tools.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(tools, 2);
        header.Children.Add(tools);
        return header;
    }

    internal void HideChrome(bool hidden)
    {
        if (_chrome is not null) _chrome.IsVisible = !hidden;
        if (_sidebar is not null) _sidebar.IsVisible = !hidden;
        if (hidden)
        {
            CloseSettingsOverlay();
            // Login and the full-screen player have no overlay; a notice from
            // before one of those (or any other header-hiding screen) would
            // otherwise pop out of thin air on the way back.
            _noticeBox.IsVisible = false;
        }
    }

    internal double HeaderInset => _headerHeight;

    /// <summary>Documents built as full-bleed hero layouts (detail pages) reach behind
    /// the floating header; <see cref="UpdateChrome"/> leaves the header's band to them.</summary>
    private static bool UnderHeader(object? content) => content is Control c && c.Classes.Contains("under-header");

    private static ScrollViewer? MainScroll(object? content) => content switch
    {
        ScrollViewer scroller => scroller,
        Visual visual => visual.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault(),
        _ => null
    };

    /// <summary>Reconciles the floating chrome with the main content every time either of them
    /// changes. Top content is kept below the chrome, and scrolled rows may pass behind
    /// the chrome.</summary>
    private void UpdateChrome()
    {
        if (_chrome is null) return;
        var chromeHeight = _chrome.IsVisible ? _chrome.Bounds.Height : 0;
        var headerShown = _chrome.Children.Count > 0 ? _chrome.Children[0].IsVisible : false;
        var headerHeight = headerShown ? _headerHeight : 0;
        var under = UnderHeader(_body.Content);
        var topMargin = under ? Math.Max(0, chromeHeight - headerHeight) : chromeHeight;
        if (Math.Abs(_body.Margin.Top - topMargin) > 0.5) _body.Margin = new Thickness(0, topMargin, 0, 0);
        // On a full-bleed page scrolled to its top the hero shows through under the scrim;
        // everywhere else the solid band sits behind the header.
        var clear = under && (MainScroll(_body.Content)?.Offset.Y ?? 0) < HeaderSolidOffset;
        if (_headerBackdrop is not null) _headerBackdrop.Opacity = clear ? 0 : 1;
        if (_headerScrim is not null) _headerScrim.Opacity = clear ? 1 : 0;
    }

    private void ErrorPage(string message, Func<Task> retry)
    {
        _body.Content = new Border
        {
            Child = Ui.Stack(20,
            Ui.Text(L.T("Gerade nicht erreichbar", "Temporarily unavailable"), 30, weight: FontWeight.Bold),
            Ui.Text(message, 16, Ui.Muted),
            ActionButton(L.T("Erneut versuchen", "Try again"), null, "primary", retry)),
            Margin = new Thickness(48), VerticalAlignment = VerticalAlignment.Center
        };
    }

    private async Task<IReadOnlyList<CatalogItem>> CatalogAsync(MediaKind kind, CancellationToken ct)
    {
        await EnsureCatalogKindAsync(kind).WaitAsync(ct);
        ct.ThrowIfCancellationRequested();
        return _catalog.GetValueOrDefault(kind) ?? Array.Empty<CatalogItem>();
    }
    private async Task<IReadOnlyList<Category>> CategoriesAsync(MediaKind kind, CancellationToken ct)
    {
        await EnsureCatalogKindAsync(kind).WaitAsync(ct);
        ct.ThrowIfCancellationRequested();
        return _categories.GetValueOrDefault(kind) ?? Array.Empty<Category>();
    }
}
