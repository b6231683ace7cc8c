/*
 * Handles the main window's lifecycle and input events, and provides static builders for form
 * controls, labels and looping placeholder animations, plus nested state types used elsewhere in
 * the window. When the body's content changes, the chrome is updated and the new page is animated
 * in. Opening the window starts the endpoint checks and the management restore. Closing it raises
 * the shutdown flag, cancels pending work, stops the timers and disposes the clients. Escape first
 * closes the settings overlay and otherwise navigates back.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;
namespace BriroRa.Desktop;
public sealed partial class MainWindow
{
    void OnBodyPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a change of the Content property whose new value is a Control is handled; other
        // properties and null or non-control content return early.
        if (e.Property != ContentControl.ContentProperty || _body.Content is not Control page) return;
        UpdateChrome();
        // In the new design, a page Border whose background is the very Ui.Canvas instance becomes
        // transparent; reference equality keeps any other brush, even one of the same colour.
        if (NavigationPreferences.NewDesign && page is Border { Background: var background } && ReferenceEquals(background, Ui.Canvas)) ((Border)page).Background = Brushes.Transparent;
        // The home page skips the entry motion: transitions are cleared and opacity is forced to 1
        // so it shows at once.
        if (page.Name == "HomeScroll") { page.Transitions = null; page.Opacity = 1; }
        else Motion.Enter(page);
    }

    /// <summary>
    /// Chrome is updated only for vertical movement of the current page's main scroller; horizontal
    /// scrolls and events from other scrollers are ignored.
    /// </summary>
    void OnBodyScrollChanged(object? sender, ScrollChangedEventArgs e) { if (e.OffsetDelta.Y != 0 && ReferenceEquals(e.Source, MainScroll(_body.Content!))) UpdateChrome(); }
    void HideNotice() => _noticeBox.IsVisible = false;
    void UndoNotice() => Run(UndoNoticeAsync);
    void OnAccountTimerTick(object? sender, EventArgs e) => Run(() => CheckAccountExpiryAsync());
    /// <summary>
    /// Warmup is scheduled only once _shell exists.
    /// </summary>
    void WarmCatalogIfReady() { if (_shell != null) ScheduleCatalogWarmup(); }

    void OnWindowOpened(object? sender, EventArgs e)
    {
        // The endpoint check is not awaited, while the restore task is kept in RestoreCompletion
        // so other code can await it.
        CheckEndpointsAsync();
        RestoreCompletion = SafeAsync(StartManagementAsync);
    }

    void OnWindowClosed(object? sender, EventArgs e)
    {
        // The shutdown flag is set before anything is cancelled or disposed.
        _shuttingDown = true; CloseSettingsOverlay(); CancelCatalogLoading(); _pageCts.Cancel();
        _guideTimer.Stop(); _accountTimer.Stop(); _managementTimer.Stop();
        _managementCts.Cancel(); (_updates as IDisposable)?.Dispose(); _panel?.Dispose();
        _downloads?.Dispose(); _xc.Dispose(); _tmdb.Dispose(); _probeHttp.Dispose();
        // Cache trimming runs on the thread pool and its task is discarded, so closing does not
        // wait for it.
        _ = Task.Run(RemoteImage.TrimCache);
    }

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // With the overlay open, Escape only closes it; the return keeps the same press from also
        // navigating back.
        if (!e.Handled && e.Key == Key.Escape && _settingsOverlay != null) { e.Handled = true; CloseSettingsOverlay(); return; }
        // Back navigation needs a signed-in account, no active player and the stage as the window
        // content.
        if (!e.Handled && e.Key == Key.Escape && _xc.Account != null && _player == null && ReferenceEquals(Content, _stage)) { e.Handled = true; Run(NavigateBackAsync); }
    }

    /// <summary>
    /// Headers narrower than 1240 get GuideSpanMinutes, widths from 1240 up to 1499 get 248, and
    /// 1500 or more get 268; for example, 1300 gives 248.
    /// </summary>
    internal static double GuideSpanFor(double header) => header < 1240 ? GuideSpanMinutes : header < 1500 ? 248 : 268;

    /// <summary>
    /// Input is masked and limited to 8 characters, and the label doubles as the automation name
    /// for assistive tools.
    /// </summary>
    internal static TextBox PinBox(string label, string name) { var text = new TextBox { Name = name, PasswordChar = '●', MaxLength = 8, FontSize = 20, MinHeight = 52, LetterSpacing = 4 }; text.Classes.Add("pin-input"); AutomationProperties.SetName(text, label); return text; }
    internal static TextBlock FieldLabel(string text) => Ui.Text(text, 12, Ui.TextSecondary, FontWeight.SemiBold);

    internal static Control FieldIcon(string icon) => Ui.Icon(icon, Ui.TextTertiary, 16);
    internal static Button SchemeButton(bool secure)
    {
        var address = new TextBlock { Text = secure ? "https://" : "http://", FontFamily = Ui.Mono, FontSize = 13, Foreground = Ui.TextPrimary };
        var note = Ui.Text(secure ? L.T("Verschlüsselt · empfohlen", "Encrypted · recommended") : L.T("Unverschlüsselt", "Unencrypted"), 12, Ui.TextSecondary);
        // Each scheme gets its own control name; the insecure one shows an unlock icon in the
        // warning colour.
        var scheme = new Button { Name = secure ? "ProfileSchemeHttps" : "ProfileSchemeHttp", Content = Ui.Row(10, Ui.Icon(secure ? "lock" : "unlock", secure ? Ui.TextSecondary : Quiet.Warn, 14), Ui.Stack(1, address, note)), Padding = new Thickness(10, 8), MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(10) };
        scheme.Classes.Add("line-plain"); return scheme;
    }
    internal static Inline PlainRun(string text) => new Run(text);
    internal static Inline CodeRun(string text) => new Run(text) { FontFamily = Ui.Mono, FontWeight = FontWeight.Medium, Foreground = Ui.TextPrimary };
    /// <summary>
    /// A count of zero or less returns the bare label; otherwise two spaces and the count with
    /// culture grouping follow, so ("Movies", 1234) gives "Movies  1,234" under English formatting.
    /// </summary>
    internal static string CountLabel(string label, int count) => count > 0 ? label + "  " + count.ToString("N0", L.Culture) : label;

    /// <summary>
    /// Only 1500 gets the default wording; other values use integer division, so 2500 gives "2
    /// seconds" and 500 gives "0 seconds".
    /// </summary>
    internal static string DelayLabel(int milliseconds) => milliseconds == 1500 ? L.T("1,5 Sekunden (Standard)", "1.5 seconds (default)") : L.T($"{milliseconds / 1000} Sekunden", $"{milliseconds / 1000} seconds");
    /// <summary>
    /// Unknown routes are returned unchanged.
    /// </summary>
    internal static string RouteTitle(string route) => route switch { "Start" => L.T("Start", "Home"), "Filme" => L.T("Filme", "Movies"), "Serien" => L.T("Serien", "Series"), "Meine Listen" => L.T("Meine Listen", "My lists"), "Verlauf" => L.T("Verlauf", "History"), _ => route };

    /// <summary>
    /// The stops are fully transparent white except for the peak alpha at the midpoint, which ramps
    /// in from 0.30 and out to 0.70 along a slightly downward diagonal.
    /// </summary>
    internal static LinearGradientBrush ShimmerBrush(byte peak) => new()
    {
        StartPoint = new(0, 0, RelativeUnit.Relative), EndPoint = new(1, 0.35, RelativeUnit.Relative),
        GradientStops = { new(Color.FromArgb(0, 255, 255, 255), 0), new(Color.FromArgb(0, 255, 255, 255), 0.30), new(Color.FromArgb(peak, 255, 255, 255), 0.50), new(Color.FromArgb(0, 255, 255, 255), 0.70), new(Color.FromArgb(0, 255, 255, 255), 1) }
    };

    internal static Avalonia.Animation.Animation PulseFade(int delay)
    {
        // Opacity rises from 0 to 1 by 35% of a 760 ms cycle and falls back, repeating forever
        // with a 4140 ms pause; the delay lets several pulses start staggered.
        var animation = Frames(TimeSpan.FromMilliseconds(760), Avalonia.Animation.IterationCount.Infinite, Avalonia.Animation.PlaybackDirection.Normal, new Avalonia.Animation.Easings.SineEaseInOut(),
            (0,    new (Avalonia.AvaloniaProperty, object)[] { (Visual.OpacityProperty, 0.0) }),
            (0.35, new (Avalonia.AvaloniaProperty, object)[] { (Visual.OpacityProperty, 1.0) }),
            (1,    new (Avalonia.AvaloniaProperty, object)[] { (Visual.OpacityProperty, 0.0) }));
        animation.Delay = TimeSpan.FromMilliseconds(delay); animation.DelayBetweenIterations = TimeSpan.FromMilliseconds(4140);
        return animation;
    }
    internal static Avalonia.Animation.Animation PulseRing(int delay)
    {
        // This uses the same timing as PulseFade, but it grows width and height to 38 by 40% of
        // the cycle and shrinks back to 0.
        var animation = Frames(TimeSpan.FromMilliseconds(760), Avalonia.Animation.IterationCount.Infinite, Avalonia.Animation.PlaybackDirection.Normal, new Avalonia.Animation.Easings.SineEaseInOut(),
            (0,    new (Avalonia.AvaloniaProperty, object)[] { (Layoutable.WidthProperty, 0.0), (Layoutable.HeightProperty, 0.0) }),
            (0.40, new (Avalonia.AvaloniaProperty, object)[] { (Layoutable.WidthProperty, 38.0), (Layoutable.HeightProperty, 38.0) }),
            (1,    new (Avalonia.AvaloniaProperty, object)[] { (Layoutable.WidthProperty, 0.0), (Layoutable.HeightProperty, 0.0) }));
        animation.Delay = TimeSpan.FromMilliseconds(delay); animation.DelayBetweenIterations = TimeSpan.FromMilliseconds(4140);
        return animation;
    }

    /// <summary>
    /// A kind needs loading if either its items or its categories are missing.
    /// </summary>
    bool NeedsCatalog(MediaKind kind) => !_catalog.ContainsKey(kind) || !_categories.ContainsKey(kind);

    internal enum PinAction { Setup, Change, Remove, Unlock }
    private sealed record BillboardSlide(CatalogItem Item, string Eyebrow);
    /// <summary>
    /// Record equality makes two identities equal only when every component is equal, so a changed
    /// generation counter or a different collection object gives a new identity.
    /// </summary>
    private sealed record HomeIdentity(ProfileStore Profile, string Language, int CatalogGeneration, int MetadataGeneration, bool AdultAccessible, object? Movies, object? Series, object? Live, object? Trends, object? MovieCategories, object? SeriesCategories, object? LiveCategories);
    /// <summary>
    /// Holds the live page's browse position between visits: text filters, the scroll offset, guide
    /// mode and the guide's minute shift. It defaults to the "all" filter and the "favorites" list.
    /// </summary>
    private sealed class LiveBrowseState
    {
        public string Search { get; set; } = "";
        public string Category { get; set; } = "";
        public string Filter { get; set; } = "all";
        public string List { get; set; } = "favorites";
        public string Selection { get; set; } = "";
        public Vector Offset { get; set; }
        public bool Guide { get; set; }
        public int GuideShiftMinutes { get; set; }
    }
    /// <summary>
    /// Bundles the picker's controls with its refresh, open and close callbacks; required init
    /// members must all be set when it is created.
    /// </summary>
    private sealed class LiveCategoryPicker
    {
        public required Button Selector { get; init; }
        public required ScrollViewer Shortcuts { get; init; }
        public required Grid Browser { get; init; }
        public required Action Refresh { get; init; }
        public required Action Open { get; init; }
        public required Action Close { get; init; }
    }
    /// <summary>
    /// Start, GrabOffset and Left are fixed when the press begins, while Active, Ghost, Before,
    /// Moves and PointerY change as the drag proceeds.
    /// </summary>
    private sealed class ChannelDrag
    {
        public required CatalogItem Item { get; init; }
        public required Point Start { get; init; }
        public required double GrabOffset { get; init; }
        public required double Left { get; init; }
        public bool Active { get; set; }
        public Border? Ghost { get; set; }
        public CatalogItem? Before { get; set; }
        public bool Moves { get; set; }
        public double PointerY { get; set; }
    }
    private readonly partial struct SearchEntry(CatalogItem item, string title, string fullTitle, string label, string[] languages) : IEquatable<SearchEntry>
    {
        public CatalogItem Item { get; } = item;
        public string Title { get; } = title;
        public string FullTitle { get; } = fullTitle;
        public string Label { get; } = label;
        private readonly string[] _languages = languages;
        /// <summary>The language tags found in the title, or else in its category.</summary>
        public string[] Languages => _languages;
        /// <summary>
        /// Equality and hashing use only Item.Key, so entries for the same item with different
        /// titles or labels count as duplicates.
        /// </summary>
        public bool Equals(SearchEntry other) => Item.Key == other.Item.Key;
        public override bool Equals(object? obj) => obj is SearchEntry other && Equals(other);
        public override int GetHashCode() => Item.Key.GetHashCode();
    }
}
