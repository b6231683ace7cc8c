/*
 * Builds the classic sign-in page, declares the window's shared state, wires that state up in the
 * constructor, and supplies the helpers that run async UI actions and show notices. ShowLogin gets
 * a fresh page token from NextPage, builds the username and password fields, and hands them to a
 * SignInForm for submission. If the new design is on, layout goes to ShowLoginStage; otherwise it
 * draws a form column with up to four recent saved profiles. The constructor decides between
 * restoring a remembered session behind the startup scene and showing the login page at once. Run,
 * SafeAsync, Notify and NotifyUndo turn failures into notices through one shared notice bar.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the login page, optionally with a failure message. NextPage cancels whatever the
    /// previous page was doing, so work from the old page cannot write into this one.
    /// </summary>
    void ShowLogin(string? failure = null)
    {
        // While a remembered session is being restored, a plain call is ignored so the startup
        // scene stays up. A call that carries a failure always gets through, so a failed restore
        // still ends on this page.
        if (_restoringRememberedSession && failure is null) return;
        ClearHomeCache();
        var ct = NextPage();
        var root = new Grid { Name = "LoginPage", ClipToBounds = true, Background = Ui.Canvas };
        // The showcase is added first, so it sits behind the form grid added at the end. The new
        // design leaves it out.
        if (!NavigationPreferences.NewDesign)
            root.Children.Add(new LoginShowcase(_tmdb));
        var grid = new Grid { ColumnDefinitions = new("Auto,*") };
        var bar = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new(60, 40, 12, 32) };
        var brand = Ui.Brand(34);
        brand.HorizontalAlignment = HorizontalAlignment.Left;
        bar.Children.Add(brand);

        var user = new TextBox { Watermark = L.T("Dein Benutzername", "Your username"), Name = "Username" };
        user.MinHeight = 54;
        user.FontSize = 15; user.Padding = new(8, 0, 14, 0);
        user.InnerLeftContent = FieldIcon("user");
        var pw = new TextBox { Watermark = L.T("Dein Passwort", "Your password"), PasswordChar = '●', Name = "Password" };
        pw.MinHeight = 54;
        // The wide right padding keeps typed text clear of the reveal button, which sits on top of
        // this box.
        pw.FontSize = 15; pw.Padding = new(8, 0, 52, 0);
        pw.InnerLeftContent = FieldIcon("lock");
        Avalonia.Automation.AutomationProperties.SetName(user, L.T("Benutzername", "Username"));
        Avalonia.Automation.AutomationProperties.SetName(pw, L.T("Passwort", "Password"));
        // The constructor's action does nothing; the real toggle is attached to Click below,
        // because it needs the reveal button itself.
        var reveal = Ui.IconButton("eye", L.T("Passwort anzeigen", "Show password"), () => { });
        reveal.Name = "RevealPassword";
        reveal.HorizontalAlignment = HorizontalAlignment.Right;
        reveal.VerticalAlignment = VerticalAlignment.Center;
        reveal.Margin = new(3);
        // A PasswordChar of '\0' shows plain text. Each click flips between '●' and '\0', then
        // updates the icon and the screen-reader name to match the new state.
        reveal.Click += (_, _) => { pw.PasswordChar = pw.PasswordChar == '\0' ? '●' : '\0';
                                   reveal.Content = Ui.Icon(pw.PasswordChar == '\0' ? "eye-off" : "eye", size: 17);
                                   Avalonia.Automation.AutomationProperties.SetName(reveal,
                                       L.T(pw.PasswordChar == '\0' ? "Passwort verbergen" : "Passwort anzeigen",
                                           pw.PasswordChar == '\0' ? "Hide password" : "Show password")); };

        // Label is static because it uses only its argument. FieldIcon is a normal local function,
        // called for both fields above.
        static TextBlock Label(string text) => Ui.Text(text, 13, Ui.TextSecondary, FontWeight.SemiBold);
        Control FieldIcon(string name)
        {
            var icon = Ui.Icon(name, Ui.TextSecondary, 18);
            icon.Margin = new(16, 0, 2, 0);
            return icon;
        }
        // The password box and the reveal button share one grid cell, so the right-aligned button
        // sits over the box's right edge.
        var passwordWithReveal = new Grid();
        passwordWithReveal.Children.Add(pw);
        passwordWithReveal.Children.Add(reveal);

        // With no failure the text is empty and hidden. The Polite live setting lets screen
        // readers announce a later message without interrupting the user.
        var error = Ui.Text(failure ?? "", 13, Quiet.Error);
        error.Name = "LoginError";
        error.IsVisible = failure is not null;
        Avalonia.Automation.AutomationProperties.SetLiveSetting(error, Avalonia.Automation.AutomationLiveSetting.Polite);
        var signIn = Ui.Button(L.T("Anmelden", "Sign in"), style: "primary");
        signIn.Name = "SignIn";
        signIn.Content = Ui.Row(10, Ui.Text(L.T("Anmelden", "Sign in"), 15, Ui.OnAction, FontWeight.SemiBold),
                                         Ui.Icon("chevron-right", Ui.OnAction, 16));
        signIn.HorizontalAlignment = HorizontalAlignment.Stretch;
        signIn.HorizontalContentAlignment = HorizontalAlignment.Center;
        signIn.MinHeight = 54;
        // The connection block gets the error text so it can report problems in the same place as
        // sign-in failures.
        var connection = BuildLoginConnection(error);
        // The form checks its fields, applies the chosen connection, signs in and reports a
        // failure beside itself; Enter in the username moves on, Enter in the password submits.
        var signInForm = new SignInForm { user = user, password = pw, reveal = reveal, signIn = signIn, error = error, connection = connection, owner = this, ct = ct, root = root };
        // Handlers are attached after the form object exists, so the button and both fields all
        // use the same instance and its page token.
        signIn.Click += signInForm.OnSignInClick;
        user.KeyDown += signInForm.OnUserKeyDown;
        pw.KeyDown += signInForm.OnPasswordKeyDown;

        if (NavigationPreferences.NewDesign)
        {
            // The new design builds its own layout from the same controls and returns here,
            // skipping everything classic below.
            ShowLoginStage(root, user, passwordWithReveal, error, signIn, connection.View, failure, ct);
            return;
        }
        var eyebrow = Ui.Text(L.T("LIVE-TV · FILME · SERIEN", "LIVE TV · MOVIES · SERIES"), 12, Ui.TextSecondary, FontWeight.Bold);
        eyebrow.LetterSpacing = 1.8;
        var heading = Ui.Text(L.T("Willkommen\nzurück.", "Welcome\nback."), 46, Ui.TextPrimary, FontWeight.Bold);
        heading.LineHeight = 52;
        var sub = Ui.Text(L.T("Dein nächster Lieblingsmoment wartet.\nMelde dich mit deinem Zugang an.",
                              "Your next favourite moment awaits.\nSign in with your account."), 15, Ui.TextSecondary);
        sub.LineHeight = 22;
        var text = Ui.Stack(14, eyebrow, heading, sub);

        var form = Ui.Stack(18,
            Ui.Stack(8, Label(L.T("Benutzername", "Username")), user),
            Ui.Stack(8, Label(L.T("Passwort", "Password")), passwordWithReveal));
        // The stack order is form, error, button, then connection view. Saved profiles, if any,
        // are inserted above all of these later.
        var stack = Ui.Stack(20, form, error, signIn, connection.View);
        // Show the most recently used first and cap the list so a long
        // history doesn't bury the form.
        if (_lines.All.Count > 0)
        {
            var list = Ui.Stack(2);
            var savedIndex = 0;
            // Lines are sorted by LastUsed, newest first, and only the first four are kept. For
            // example, with six saved lines, the two used longest ago do not appear.
            foreach (var line in _lines.All.OrderByDescending(l => l.LastUsed).Take(4))
            {
                var mark = LineMark(36, 11, 13);
                PaintMark(mark, line.Name, line.Hue);
                var name = Ui.Text(line.Name, 14, Ui.TextPrimary, FontWeight.SemiBold);
                var host = new TextBlock
                    { Text = LineHostLabel(line) + " · " + line.Username, FontFamily = Ui.Mono,
                      FontSize = 11.5, Foreground = Ui.TextTertiary };
                // Both labels stay on one line and end with an ellipsis, so a long name or host
                // cannot widen the row or push the arrow out.
                foreach (var label in new[] { name, host })
                {
                    label.TextWrapping = TextWrapping.NoWrap;
                    label.TextTrimming = TextTrimming.CharacterEllipsis;
                }
                var details = Ui.Stack(1, name, host); details.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(details, 1);
                var arrow = Ui.Icon("chevron-right", Ui.TextSecondary, 13);
                arrow.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(arrow, 2);
                // The grid columns Auto,*,Auto place the mark, the details and the arrow. The
                // details take the spare width, and that is where trimming happens.
                var row = new Button
                {
                    Name = $"SavedProfile-{savedIndex++}",
                    Padding = new(10, 8),
                    CornerRadius = new(12),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = new Grid
                    {
                        ColumnDefinitions = new("Auto,*,Auto"),
                        ColumnSpacing = 12,
                        Children = { mark, details, arrow }
                    }
                };
                row.Classes.Add("saved-line");
                Avalonia.Automation.AutomationProperties.SetName(row, L.T("Als " + line.Name + " anmelden", "Sign in as " + line.Name));
                // A click fills in the username, clears any typed password and moves focus to the
                // password box. The focus call is posted, so it runs after the click has finished
                // being handled.
                row.Click += (_, _) => { user.Text = line.Username; pw.Text = ""; Avalonia.Threading.Dispatcher.UIThread.Post(() => pw.Focus()); };
                list.Children.Add(row);
            }
            var savedLabel = Ui.Text(L.T("GESPEICHERTE PROFILE", "SAVED PROFILES"), 12,
                                              Ui.TextSecondary, FontWeight.SemiBold);
            savedLabel.LetterSpacing = 1.2;
            var newLabel = Ui.Text(L.T("ODER NEUER ZUGANG", "OR A NEW LOGIN"), 11, Ui.TextTertiary, FontWeight.SemiBold);
            newLabel.LetterSpacing = 1.5;
            Grid.SetColumn(newLabel, 1);
            var rightRule = new Border { Height = 1, Background = Ui.Hairline, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(rightRule, 2);
            // The two hairlines sit in equal star columns around the Auto label, so the label
            // stays centred between them.
            var dividerRow = new Grid
            {
                ColumnDefinitions = new("*,Auto,*"),
                ColumnSpacing = 12,
                Children =
                {
                    new Border { Height = 1, Background = Ui.Hairline, VerticalAlignment = VerticalAlignment.Center },
                    newLabel, rightRule
                }
            };
            var savedBlock = Ui.Stack(10, savedLabel, list, dividerRow);
            savedBlock.Name = "SavedProfiles";
            // Index 0 places the saved profiles above the form, so returning users see them first.
            stack.Children.Insert(0, savedBlock);
        }
        var card = new Border
        {
            Name = "LoginCard",
            Background = Ui.Surface, CornerRadius = new(20),
            Padding = new(28, 24), Child = stack
        };
        // The styling helpers run after the card holds all its children, including the saved-line
        // buttons targeted by the class selector.
        Quiet.Inputs(card, Ui.SurfaceRaised);
        // Registers the Rest and Hover looks for buttons with the saved-line class, which each
        // saved-profile row was given above.
        Quiet.Look(card, s => s.OfType<Button>().Class("saved-line"), Quiet.Rest, Quiet.Hover);

        var formCol = Ui.Stack(22, text, card);
        // The fixed width of 424 matches the hint's MaxWidth further down, so the footer text
        // lines up with the form.
        formCol.Width = 424;
        formCol.HorizontalAlignment = HorizontalAlignment.Left;
        formCol.VerticalAlignment = VerticalAlignment.Center;
        // Only runs when motion is enabled. Without it, the text and card appear in place with no
        // fade.
        if (Motion.Enabled)
        {
            var cascade = new Control[] { text, card };
            for (var i = 0; i < cascade.Length; i++)
            {
                var piece = cascade[i];
                piece.Opacity = 0;
                piece.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("translateY(18px)");
                // The delays step by 90 ms: the heading text starts at 90 ms and the card at 180
                // ms, which gives the staggered entrance.
                var delay = TimeSpan.FromMilliseconds(90 + i * 90);
                // Opacity eases in over 520 ms and the 18px slide over 620 ms. Both use the same
                // spline, so the slide settles just after the fade ends.
                piece.Transitions = new Transitions
                {
                    new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(520),
                        Delay = delay, Easing = new SplineEasing(0.23, 1, 0.32, 1) },
                    new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(620),
                        Delay = delay, Easing = new SplineEasing(0.23, 1, 0.32, 1) }
                };
            }
            // The collapsed start above is style-induced, not a styling diff, so
            // it triggers no transitions on its own; arm them from a no-op frame.
            root.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // Setting the end values here, after the transitions are attached, is what makes
                // them animate from the hidden, shifted start.
                foreach (var piece in cascade)
                {
                    piece.Opacity = 1;
                    piece.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("none");
                }
            }, DispatcherPriority.Render);
        }
        // The form column sits in a scroll viewer in row 1, the star row. On a short window the
        // form scrolls while the brand and footer stay put.
        formCol.Margin = new(0, 0, 18, 0);
        var scroll = Ui.Scroll(formCol);
        scroll.VerticalAlignment = VerticalAlignment.Stretch;
        scroll.Margin = new(0, 16, 0, 12);
        Grid.SetRow(scroll, 1);
        bar.Children.Add(scroll);

        // The portal button gives its address to OpenUrl. The hint above tells the user where
        // their credentials can be found.
        var service = Ui.Button("portal.example", "chevron-right", "nav",
            () => OpenUrl("https://portal.example"));
        service.Padding = new(0, 8);
        service.HorizontalAlignment = HorizontalAlignment.Left;
        var hint = Ui.Text(L.T("Deine Zugangsdaten findest du im Kundenportal. Melde dich mit den Login-Daten deiner Line an.",
                               "You can find your credentials in the customer portal. Sign in with your Line login details."), 12,
                           Ui.TextSecondary);
        hint.MaxWidth = 424;
        var footer = Ui.Stack(4, hint, service);
        Grid.SetRow(footer, 2);
        bar.Children.Add(footer);

        grid.Children.Add(bar);
        root.Children.Add(grid);
        // Replacing the window content drops the previous page's visual tree in one step.
        Content = root;
    }

#pragma warning disable CS8618
    /// <summary>
    /// Layout, timing and size constants, shared by the page builders across the window.
    /// </summary>
    private const double WallTilt = 24, WallGap = 22, WallTileHeight = 270;
    private const int WallColumns = 13, WallPosterSlots = 40;
    private const double HeaderSolidOffset = 40, ModalShadow = 36, ModalRadius = 28;
    private const double LiveSidebarMinimum = 320, LiveSidebarDefault = 380, LiveSidebarMaximum = 640;
    private const double SidebarNarrow = 72, SidebarWide = 240, SidebarAutoNarrowBelow = 1100;
    private const double CardTitleWidth = 154, CardTitleHeight = 32, WideCardWidth = 320, WideCardHeight = 180;
    private const double HeroCopyWidth = 560, FirstRowPeek = 180, GuideSpanMinutes = 228;
    private const int CardPreviewIntentMs = 500, CardPreviewWaitMs = 1100, CardFocusWarmMs = 400, DetailHoldMs = 300;
    private const string GuideChannelColumn = "240,*";
    /// <summary>
    /// One parsed brush shared by every grip, so a new one is not parsed on each hover.
    /// </summary>
    private static readonly IBrush GripHover = Brush.Parse("#8CFFFFFF");
    private static Geometry? _sparkleShape;

    /// <summary>
    /// The services and stores below are created once in the constructor and kept for the window's
    /// whole life.
    /// </summary>
    private readonly AppConfig _config;
    private readonly string _profileDirectory;
    /// <summary>
    /// The default server fields hold the bundled addresses. They are read before a custom provider
    /// overwrites config.Server.
    /// </summary>
    private readonly string _defaultServer;
    private readonly string? _defaultHttpsServer;
    private readonly IReadOnlyList<ProviderEndpoint> _defaultEndpoints;
    private readonly XcClient _xc;
    private readonly TmdbClient _tmdb;
    private readonly HttpClient _probeHttp = new();
    private readonly ProviderProfiles _lines;
    private readonly ProviderPreferences _providerPreferences;
    private ConnectionPreferences _connectionPreferences;
    private SessionStore _sessionStore;
    private DownloadPreferences? _downloadPreferences;
    private ProfileStore? _profile;
    private ProviderProfile? _pendingLine;
    private DownloadManager? _downloads;
    private PlayerView? _player;
    private MediaSession? _mediaSession;
    private LaunchRequest? _pendingLaunch;
    /// <summary>
    /// The flags on this line and the next are the window's own guards. For example,
    /// _restoringRememberedSession is set in the constructor and checked by ShowLogin.
    /// </summary>
    private bool _shellIntegrated, _shuttingDown, _closePending, _rememberSession, _restoringRememberedSession;
    private bool _switchingLine, _changingConnection, _refreshingCatalog, _usingHttpFallback, _pinDialogOpen, _defaultFocusSuppressed;
    private DispatcherTimer? _jumpListTimer;
    private Task _jumpListPublish = Task.CompletedTask;

    /// <summary>
    /// These caches are keyed per media kind or per id and filled as pages load. ClearHomeCache is
    /// called before the login page is shown.
    /// </summary>
    private Dictionary<MediaKind, IReadOnlyList<CatalogItem>> _catalog = new();
    private readonly Dictionary<MediaKind, IReadOnlyList<Category>> _categories = new();
    private readonly Dictionary<string, TitleDetails> _details = new();
    private readonly Dictionary<string, IReadOnlyList<EpgEntry>> _guide = new();
    private readonly Dictionary<MediaKind, CatalogBrowseState> _catalogBrowseStates = new();
    private readonly Dictionary<string, string> _liveBackdrops = new();
    private readonly Dictionary<string, EndpointProbe> _endpointHealth = new();
    private HashSet<string>? _adultKeys;
    private IReadOnlyList<TmdbTitle> _trends = [];
    private WatchProgress[] _continue = [];
    private IReadOnlyList<CatalogItem> _favorites = [];
    private readonly DispatcherTimer _guideTimer;
    private bool _guideTimerWired, _guideFailureLogged;
    private Task _guideLoad = Task.CompletedTask;
    private DateTimeOffset? _guideLoadedAt, _guideAttemptedAt;
    /// <summary>
    /// A value of -1 means no guide load has started yet.
    /// </summary>
    private int _guideBaseline, _guideLoadingGeneration = -1, _warmupGeneration;
    private Task? _healthCheck;
    private DateTimeOffset _healthCheckedAt;
    private bool _healthChecking;

    private readonly Grid _stage = new();
    private Grid? _shell, _contentColumn;
    private StackPanel? _chrome;
    private Border? _sidebar, _headerBackdrop, _headerScrim, _announcementBox;
    private readonly ContentControl _body = new();
    private double _headerHeight;
    private TextBox? _headerSearch;
    private Action? _dockIndicator, _applySidebar;
    private Action<bool>? _dockSearch;
    private readonly Dictionary<string, Button> _navigation = new();
    private Control? _overlayTracked;
    private Button? _linePill;
    private Border? _linePillMark;
    private TextBlock? _linePillName;
    private Control? _linePillChevron;
    private Popup? _lineMenu;
    private DateTimeOffset _lineMenuClosedAt;
    private readonly Border _noticeBox;
    private readonly TextBlock _notice;
    private readonly Button _undoNoticeButton;
    private Border? _noticeIcon;
    private DispatcherTimer? _noticeTimer;
    private Func<Task>? _undoNotice;
    /// <summary>
    /// A ConditionalWeakTable does not keep its ContextMenu keys alive, so a builder goes away with
    /// its menu.
    /// </summary>
    private readonly ConditionalWeakTable<ContextMenu, Action> _menuBuilders = new();
    private Window? _palette;
    private Task<PaletteEntry[]>? _paletteIndex;
    private object[]? _paletteSource;
    private readonly object _downloadsRefreshGate = new();
    private bool _downloadsRefreshQueued;

    /// <summary>
    /// Replaced on every NextPage call. Its token marks which page may still update the UI.
    /// </summary>
    private CancellationTokenSource _pageCts = new();
    private string _route = "";
    private string? _detailOriginRoute;
    private double _detailOriginOffset;
    private CancellationToken _detailNavigationToken;
    private ProfileStore? _browseProfile, _liveBrowseProfile;
    private LiveBrowseState _liveBrowseState;
    private CatalogBrowseState _searchBrowseState;
    private string _lastSearchTerm = "", _lastSearchLanguage = "";
    private int _lastSearchKind, _lastSearchSort;
    private ScrollViewer? _cachedHome;
    private HomeIdentity? _cachedHomeIdentity;
    private Action? _refreshCachedHome, _watchRefresh;
    private Vector _homeOffset;
    private CardPreview? _cardPreview;
    private Control? _cardPreviewCandidate;
    private CancellationTokenSource? _cardPreviewDelay;
    private bool _cardPreviewHooked;
    private Point _cardPreviewPointer;
    private CardTitleMetrics? _cardTitles;
    private LiveStreamFormat _liveFormat;
    private ContentControl? _livePlayerHost;
    private ToggleButton? _liveView;
    private string? _liveGuideChosen;

    private ComboBox _picker;
    private StackPanel _rows, _timing;
    private ScrollViewer _scroller;
    private List<Action<DateTimeOffset>> _ticking;
    private DateTimeOffset _renderedAt;
    private int _timeColumn, _shownRows;
    private bool _history;
    private TextBlock _title, _start, _end, _remaining, _note, _nextTime, _nextTitle;
    private LiveProgress _progress;
    private Grid _next, _art;
    private HeroBackdrop? _backdrop;
    private Color _logoTint;
    private Task<string>? _lookup;
    private EpgEntry? _shown;
    private Control? _tvView;

    private Window? _settingsOverlay;
    private Control? _settingsPanel;
    private Border? _settingsShade;
    private Border _settingsEdge;
    private Grid _settingsRoot;
    private List<(string Id, Button Button)> _settingsButtons;
    private string _settingsTab = "general";
    private RenderTargetBitmap? _settingsBackdropFrame;

    private ManagementPreferences _managementPrefs;
    private readonly CancellationTokenSource _managementCts = new();
    private readonly DispatcherTimer _managementTimer;
    private bool _managementStarted;
    private PanelClient? _panel;
    private SessionStore? _panelSession;
    private PanelRegistration? _registration;
    /// <summary>
    /// The update gate below is also created with count 1, so each gate lets one caller in at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _presenceGate = new(1, 1);
    private readonly List<AppNotice> _personalMessages = new();
    private IUpdateService? _updates = new UnconfiguredUpdateService();
    private UpdateStatus? _updateStatus;
    private readonly SemaphoreSlim _updateGate = new(1, 1);
    private bool _checkingUpdates, _downloadingUpdate, _updateWindowCanClose;
    private string? _updateError, _dismissedUpdateVersion;
    private DateTimeOffset _lastUpdateCheck;
    private Window? _updateWindow;
    private Border? _updatePanel, _updateSettings;
    private (string Version, string Path)? _readyUpdate;

    private bool _maximized;
    private PixelPoint _normalPosition;
    private Size _normalClient;
    private TextBlock _loginConnectionStatus;
    private bool _firstStart;
    private Button _addTile;
    private List<Image> _arts;
    private List<Bitmap> _bitmaps;
    private Canvas _plane, _wallHost;
    private TranslateTransform _drift;
    private DispatcherTimer? _clock;
    private long _started;
    private Viewbox _formHost, _whoHost, _view;
    private TextBlock _footer;

    private Image? _startupVeil;
    private RenderTargetBitmap? _startupVeilFrame;
    private Grid? _startupHud, _startupLine;
    private Panel? _startupFill;
    private Canvas? _startupHead;
    private Canvas _startupMarks;
    private Border? _startupCore, _startupFlash;
    private Avalonia.Controls.Shapes.Path? _startupCheck;
    private TextBlock? _startupPercent, _startupChapter, _startupChapterNumber;
    private WrapPanel? _startupWords;
    private readonly List<Border> _startupTicks = new();
    private DispatcherTimer? _startupClock;
    private string? _startupStep;
    private bool? _startupFinished;
    private double _startupValue, _startupShown;
    private long _startupFrameAt, _startupUpdatedAt;
    /// <summary>
    /// Index -1 means no chapter has been shown yet; _wallStepShown uses the same rule.
    /// </summary>
    private int _startupChapterIndex = -1;
    private Grid? _wall, _wallVeil;
    private Canvas? _wallPlane, _wallLayer;
    private Border? _wallCard, _wallFill, _wallShimmer, _wallHaze;
    private Control? _wallLogo;
    private TextBlock? _wallPercent, _wallMessage;
    private Run? _wallCount, _wallText;
    private Rotate3DTransform? _wallRotate;
    private TranslateTransform? _wallDrift;
    private ScaleTransform? _wallZoom;
    private readonly List<(Border Tile, Border Cover, Image Image)> _wallTiles = new();
    private readonly List<(Border Tile, long Until)> _wallHot = new();
    private readonly List<(Border Disc, Border Icon, TextBlock Caption)> _wallSteps = new();
    private readonly List<Bitmap> _wallBitmaps = new();
    private int[] _wallOrder = [];
    private int _wallLit, _wallStepShown = -1;
    private long _wallStartedAt, _wallFinaleAt, _wallNextFlare, _wallCountFrom, _wallCountTarget;
    private bool _wallResting;

    public MainWindow(AppConfig config)
    {
        // The panel and update key come from the build, never from user settings.
        ReleaseTrust.Apply(config);
        _config = config;
        // Profiles live under the user's local application data. CreateDirectory does nothing if
        // the folder already exists.
        _profileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALDEZA PLAY", "profiles-v1");
        Directory.CreateDirectory(_profileDirectory);
        _defaultServer = config.Server;
        _defaultHttpsServer = config.HttpsServer;
        // The default server and endpoints are read from config before a custom provider may
        // change config.Server below.
        _defaultEndpoints = config.Endpoints();
        _providerPreferences = new ProviderPreferences(_profileDirectory);
        // A provider chosen on this device replaces the bundled one; only the bundled one has an
        // HTTPS address.
        if (_providerPreferences.CustomServer is { } custom && !IsDefaultProvider(custom))
        {
            config.Server = custom;
            config.HttpsServer = null;
        }
        // Both stores are built from the server that is now in effect, custom or bundled.
        _connectionPreferences = new ConnectionPreferences(Path.Combine(_profileDirectory, "connection"), config.Server);
        _sessionStore = new SessionStore(Path.Combine(_profileDirectory, "session"), config.Server);
        // When the HTTPS preference is on, SecureServer is used if it exists; otherwise the plain
        // server is used.
        _xc = new XcClient(_connectionPreferences.UseHttps ? config.SecureServer ?? config.Server : config.Server);
        _tmdb = new TmdbClient(config.TmdbToken, null, config.TmdbApiUrl, config.TmdbImageUrl);
        _lines = new ProviderProfiles(_profileDirectory, true);
        // Nothing is remembered where it could not be stored protected.
        _rememberSession = SessionStore.Protected;
        // The guide and management timers tick every minute and the account timer every hour. Only
        // the account timer gets its Tick handler here.
        _guideTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _managementTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _accountTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _accountTimer.Tick += OnAccountTimerTick;

        _notice = new TextBlock { Name = "NoticeText", FontSize = 13, Foreground = Ui.TextPrimary, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // The close button is the grid's first button; ShowShell names it for screen readers.
        var closeNotice = Ui.IconButton("close", L.T("Hinweis schließen", "Dismiss notification"), HideNotice);
        // The grid children are added as text, close, undo, but placed in columns 0, 2 and 1. Undo
        // therefore sits between the message and the close button.
        Grid.SetColumn(closeNotice, 2);
        // The undo button starts hidden; only NotifyUndo shows it.
        _undoNoticeButton = Ui.Button(L.T("Rückgängig", "Undo"), null, "glass", UndoNotice);
        _undoNoticeButton.Name = "NoticeUndo";
        _undoNoticeButton.IsVisible = false;
        Grid.SetColumn(_undoNoticeButton, 1);
        _noticeBox = new Border
        {
            Name = "Notice", IsVisible = false, Background = Ui.SurfaceRaised, Padding = new Thickness(32, 8),
            Child = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 8, Children = { _notice, closeNotice, _undoNoticeButton } }
        };
        Avalonia.Automation.AutomationProperties.SetLiveSetting(_notice, Avalonia.Automation.AutomationLiveSetting.Polite);

        Title = "RALDEZA Play";
        Width = WindowPlacement.Preferred.Width;
        Height = WindowPlacement.Preferred.Height;
        // These handlers are attached before the first page is shown, so events from that page's
        // content are already caught.
        _body.PropertyChanged += OnBodyPropertyChanged;
        _body.AddHandler(ScrollViewer.ScrollChangedEvent, OnBodyScrollChanged);
        CatalogChanged += WarmCatalogIfReady;
        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
        KeyDown += OnWindowKeyDown;
        Closing += OnCloseRequested;
        InitializeCommandPalette();
        InitializeLines();
        InitializeManagement();
        PlaceWindow(true);
        // A remembered sign-in is restored from OnWindowOpened behind the startup scene; otherwise
        // the sign-in screen shows at once.
        _restoringRememberedSession = _rememberSession && _sessionStore.Exists;
        // The progress starts at 0 while the session is restored behind the startup scene.
        if (_restoringRememberedSession) ShowStartup(L.T("Anmeldung wird geladen …", "Restoring your session …"), 0);
        else ShowLogin();
    }

    internal PlayerView? ActivePlayer => _player;
    /// <summary>
    /// The parameterless constructor loads its configuration from the application's base directory.
    /// </summary>
    public MainWindow() : this(AppConfig.Load(AppContext.BaseDirectory)) { }
#pragma warning restore CS8618

    /// <summary>
    /// Starts the action without awaiting it. SafeAsync catches failures, so no exception is left
    /// unobserved.
    /// </summary>
    void Run(Func<Task> action) => _ = SafeAsync(action);

    /// <summary>
    /// The catch order matters. Cancellation is ignored, because it is the normal result of leaving
    /// a page. A ServiceException shows its own message. File and access errors get a storage
    /// message. Anything else is recorded and reported with a generic message.
    /// </summary>
    async Task SafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (ServiceException ex)
        {
            Notify(ex.Message);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Notify(L.T("Lokale Daten konnten nicht gespeichert oder gelesen werden. Bitte Zugriffsrechte und freien Speicher prüfen.",
                       "Local data could not be saved or read. Please check permissions and available storage."));
        }
        catch (Exception ex)
        {
            Diagnostics.Record("ui-action", ex);
            Notify(L.T("Diese Aktion konnte nicht abgeschlossen werden. Bitte erneut versuchen.",
                       "This action could not be completed. Please try again."));
        }
    }

    /// <summary>
    /// Ui.Button receives no action. Click goes through Run, so a failing action shows a notice
    /// instead of throwing on the UI thread.
    /// </summary>
    Button ActionButton(string text, string icon, string style, Func<Task> action)
    {
        var button = Ui.Button(text, icon, style, null);
        button.Click += (_, _) => Run(action);
        return button;
    }

    /// <summary>
    /// Does nothing during shutdown. Every plain notice clears a pending undo, so an older undo
    /// cannot be attached to a newer message.
    /// </summary>
    void Notify(string message)
    {
        if (_shuttingDown) return;
        _undoNotice = null;
        _undoNoticeButton.IsVisible = false;
        _notice.Text = message;
        _noticeBox.IsVisible = true;
        ShowNoticeToast(TimeSpan.FromSeconds(6));
    }

    /// <summary>
    /// Calls Notify first because Notify clears any undo. The undo is set only after that call, so
    /// it survives.
    /// </summary>
    void NotifyUndo(string message, Func<Task> undo, string? actionLabel = null)
    {
        Notify(message);
        _undoNotice = undo;
        _undoNoticeButton.Content = actionLabel ?? L.T("Rückgängig", "Undo");
        _undoNoticeButton.IsVisible = true;
        _undoNoticeButton.IsEnabled = true;
        // In the new design an undo notice closes after 10 seconds, instead of the 6 that Notify
        // asks for.
        if (NavigationPreferences.NewDesign)
            HideNoticeAfter(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Runs the current undo once and disables the button while it runs, so a double click cannot
    /// run it twice.
    /// </summary>
    async Task UndoNoticeAsync()
    {
        var undo = _undoNotice;
        if (undo is null || !_undoNoticeButton.IsEnabled) return;
        _undoNoticeButton.IsEnabled = false;
        try
        {
            await undo();
            // If another undo notice replaced this one during the await, that newer notice stays
            // visible. Only the notice this undo belonged to is closed.
            if (ReferenceEquals(_undoNotice, undo))
            {
                _undoNotice = null;
                _noticeBox.IsVisible = false;
            }
        }
        finally
        {
            // The button is enabled again even if the undo throws. The exception itself still goes
            // to the caller.
            _undoNoticeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Cancels and disposes the current page's token source and returns a token from a new one. Any
    /// work still holding the old token sees it as cancelled.
    /// </summary>
    CancellationToken NextPage()
    {
        _pageCts.Cancel();
        _pageCts.Dispose();
        _pageCts = new CancellationTokenSource();
        // Leaving a page that hosted the live player releases that host. Playback is closed unless
        // it is in picture-in-picture, which keeps playing across navigation.
        if (_livePlayerHost is not null)
        {
            _livePlayerHost = null;
            var player = _player;
            if (player is not null && !player.IsPictureInPicture)
                Run(player.ClosePlaybackAsync);
        }
        return _pageCts.Token;
    }
}
