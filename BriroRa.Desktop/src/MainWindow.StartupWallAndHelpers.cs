/*
 * Builds the startup poster wall, saves the lists of poster URLs behind it, places and refits the
 * window using its saved placement, and holds shared brushes, timings and small control factories.
 * LoadCoversAsync reads the remembered and TMDB URL lists through ReadWallAsync and loads cached
 * bitmaps. If those fall short or the TMDB list is stale, it runs a time-limited TMDB trends
 * download, saves that list with WriteWallAsync and fills the empty tiles. ReleaseWall later
 * disposes the wall's bitmaps, and SaveStartupWallAsync rewrites the remembered list from
 * catalogue posters that RemoteImage reports as cached. PlaceWindow applies a fitted placement,
 * tracks normal position, client size and maximized state through event handlers, and can save
 * them on close.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;
using AvaCornerRadius = Avalonia.CornerRadius;
using AvaImage = Avalonia.Controls.Image;
using AvaThickness = Avalonia.Thickness;
using AvaWindowState = Avalonia.Controls.WindowState;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    // ---- startup showcase ---------------------------------------------------

    private async Task LoadCoversAsync(IReadOnlyList<AvaImage> arts, Func<bool> current, List<Bitmap> owned)
    {
        // `images` holds only this load's bitmaps for filling tiles. `owned` receives each one as
        // well, so the caller's list still holds it if this load stops early.
        var images = new List<Bitmap>();
        // Returns false as soon as current() reports the wall is no longer active, which ends
        // every loading loop. A failed load (null) is skipped and loading continues.
        async Task<bool> Add(Task<Bitmap?> loading)
        {
            if (await loading is not { } image) return true;
            owned.Add(image); images.Add(image); return current();
        }
        // Exactly one request per clear poster: no downloading a spare to discard.
        var used = new HashSet<string>(StringComparer.Ordinal);
        // A missing, unreadable or malformed list file comes back as an empty array, so either
        // source can simply contribute nothing.
        var remembered = await ReadWallAsync(StartupWallFile);
        var tmdb = await ReadWallAsync(TmdbWallFile);
        // Remembered covers come first; `used` records them so the download fallback
        // never asks for one of them again.
        foreach (var url in remembered.Concat(tmdb).Distinct().Take(WallPosterSlots))
        { used.Add(url); if (!await Add(RemoteImage.CachedBitmapAsync(url, 200, CancellationToken.None))) return; }
        // Downloads are the fallback: TMDB is asked when the remembered covers cannot fill
        // the wall or its poster list is older than a day.
        if ((images.Count < WallPosterSlots || !File.Exists(TmdbWallFile) || DateTime.UtcNow - File.GetLastWriteTimeUtc(TmdbWallFile) > TimeSpan.FromDays(1)) && _tmdb.Enabled)
        {
            // One eight-second budget covers the trends request and every poster download. When it
            // expires, the cancellation is caught below and any images already added are kept.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try
            {
                // Titles without a poster have an empty string and are dropped here.
                var urls = (await _tmdb.TrendsAsync(timeout.Token)).Select(title => title.Poster).Where(poster => poster.Length > 0).ToList();
                // The fresh list, capped at 60 URLs, is saved in the background whether or not the
                // wall still needs images. This refreshes the file's timestamp for the one-day
                // check above.
                if (urls.Count > 0) ObserveBackground(WriteWallAsync(TmdbWallFile, urls.Take(60)));
                if (current() && images.Count < WallPosterSlots)
                {
                    // used.Add doubles as the filter: it returns false for a URL already
                    // requested. Take counts only the free slots; with 20 slots and 14 images
                    // loaded, at most 6 downloads start.
                    var pending = urls.Where(used.Add).Take(WallPosterSlots - images.Count)
                        .Select(url => RemoteImage.LoadBitmapAsync(url, 200, timeout.Token)).ToList();
                    // All downloads start together and are handled in completion order, so fast
                    // posters are added first. A false from Add stops handling the rest.
                    while (pending.Count > 0)
                    {
                        var loaded = await Task.WhenAny(pending);
                        pending.Remove(loaded);
                        if (!await Add(loaded)) break;
                    }
                }
            }
            catch (Exception error) when (error is OperationCanceledException or ServiceException or HttpRequestException) { }
        }
        // Nothing is assigned if no image loaded or the wall was superseded. Otherwise tiles reuse
        // images cyclically: with 3 images, the fourth tile gets image 0 because 3 % 3 is 0.
        if (images.Count == 0 || !current()) return;
        // Fill only remaining placeholders.
        for (var index = 0; index < arts.Count; index++)
            if (arts[index].Source is null) arts[index].Source = images[index % images.Count];
    }

    /// <summary>
    /// A file holding JSON null deserializes to null and is replaced with an empty array. IO,
    /// access and JSON failures are recorded under "startup-wall-load" rather than thrown.
    /// </summary>
    private static async Task<string[]> ReadWallAsync(string file)
    {
        try { return File.Exists(file) ? JsonSerializer.Deserialize<string[]>(await File.ReadAllTextAsync(file)) ?? [] : []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { Diagnostics.Record("startup-wall-load", error); return []; }
    }

    /// <summary>
    /// The list goes to a ".tmp" sibling first and is then moved over the target, so the target is
    /// replaced in one move rather than rewritten in place. Exceptions here reach the caller.
    /// </summary>
    private static async Task WriteWallAsync(string file, IEnumerable<string> urls)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(urls.ToArray()));
        File.Move(temporary, file, overwrite: true);
    }

    /// <summary>
    /// Acts only when stage is still the current wall, so releasing an older stage leaves a newer
    /// wall's fields untouched.
    /// </summary>
    private void ReleaseWall(Grid stage)
    {
        if (!ReferenceEquals(_wall, stage)) return;
        _wall = null; _wallPlane = null;
        _wallCard = null; _wallLogo = null; _wallFill = null; _wallPercent = null; _wallCount = null; _wallText = null; _wallMessage = null;
        // The bitmap list is copied and cleared at once, so the delayed disposal below works on
        // this snapshot rather than on whatever the list holds later.
        var bitmaps = _wallBitmaps.ToArray(); _wallBitmaps.Clear();
        // Freed two seconds later so a frame still in flight can finish painting.
        DispatcherTimer.RunOnce(() =>
        {
            // Clear the tiles' sources before the bitmaps are disposed.
            foreach (var tile in _wallTiles) tile.Item3.Source = null;
            _wallTiles.Clear();
            foreach (var bitmap in bitmaps) bitmap.Dispose();
        }, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Does nothing without a profile. The catalogue is read on the calling thread, while the cache
    /// checks, shuffle and file write run on the thread pool.
    /// </summary>
    private async Task SaveStartupWallAsync()
    {
        if (_profile is null) return;
        // Takes the 300 most recently added movies and the 300 most recent series, drops empty
        // posters and adult titles, and removes duplicate URLs.
        var candidates = new[] { MediaKind.Movie, MediaKind.Series }.SelectMany(kind => (_catalog.GetValueOrDefault(kind) ?? [])
            .OrderByDescending(item => item.Added).Take(300)).Where(item => item.Poster.Length > 0 && !IsAdultContent(item)).Select(item => item.Poster).Distinct().ToArray();
        var path = StartupWallFile;
        await Task.Run(async () =>
        {
            // Ordering by a random number per URL shuffles the cached posters, so each save picks
            // a different subset of up to WallPosterSlots.
            var images = candidates.Where(RemoteImage.IsCached).OrderBy(_ => Random.Shared.Next()).Take(WallPosterSlots).ToArray();
            await WriteWallAsync(path, images);
        });
    }

    /// <summary>
    /// Deletes the remembered list so the next start falls back to the TMDB list or downloads.
    /// Failures are recorded, not thrown.
    /// </summary>
    private void ForgetStartupWall()
    {
        try { if (File.Exists(StartupWallFile)) File.Delete(StartupWallFile); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Diagnostics.Record("startup-wall-forget", error); }
    }

    /// <summary>
    /// With remember false, nothing is loaded or saved, and the window is fitted to the primary
    /// screen with default sizing.
    /// </summary>
    private void PlaceWindow(bool remember)
    {
        var screens = Screens;
        if (screens is null) return;
        // WindowState's last value names only the final state: a restore from Minimized reads back
        // as Normal even when the window was maximized, discarding it on close.
        var saved = remember ? WindowPlacement.Load() : null;
        var screen = saved is null ? null : WindowPlacement.ScreenFor(saved, screens.All); // null: display gone, use the primary instead
        // A saved placement whose display is gone is discarded, so the fit uses defaults instead
        // of coordinates on a missing screen.
        if (screen is null) saved = null;
        screen ??= screens.Primary ?? screens.All.FirstOrDefault();
        // With no screen reported at all, the window keeps its current placement and no tracking
        // handlers are attached.
        if (screen is null) return;
        var fit = WindowPlacement.ForScreen(screen.WorkingArea, screen.Scaling, WindowPlacement.EstimatedChrome, saved);
        WindowPlacement.Apply(this, fit);
        // Seeding the tracked values from the fit means a close before any move or resize still
        // saves a sensible placement.
        _normalPosition = fit.Position;
        _normalClient = fit.Client;
        _maximized = fit.Maximized;
        // Minimum size ships in logical px while every measurement above and below is physical:
        // re-derive it once the window is shown, when FrameSize and the real chrome are known.
        Opened += (_, _) => RefitToScreen();
        // Position is tracked only in the Normal state, so maximized or minimized positions never
        // become the restore position.
        PositionChanged += (_, _) => { if (WindowState == AvaWindowState.Normal) _normalPosition = Position; };
        // ClientSize settles after the style commits post-show insets; reading it at Opened
        // records the estimate, which a replug then restores as the user's size.
        PropertyChanged += (_, e) =>
            {
                // ClientSize is recorded only in the Normal state, so a maximized size never
                // overwrites the restore size.
                if (e.Property == ClientSizeProperty && WindowState == AvaWindowState.Normal)
                    _normalClient = ClientSize;
                else if (e.Property == WindowStateProperty && WindowState is AvaWindowState.Normal or AvaWindowState.Maximized)
                    _maximized = WindowState == AvaWindowState.Maximized;
            };
        // The placement is saved on every close, from the tracked values rather than the window's
        // state at that moment.
        if (remember)
            Closed += (_, _) => WindowPlacement.Save(new WindowPlacement.Saved(_normalPosition.X, _normalPosition.Y, _normalClient.Width, _normalClient.Height, _maximized));
    }

    /// <summary>
    /// Runs only in the Normal state once the frame size and current screen are known. Chrome is
    /// measured as frame minus client size, clamped at zero; a 1296×832 frame around a 1280×800
    /// client gives 16×32.
    /// </summary>
    private void RefitToScreen()
    {
        if (WindowState != AvaWindowState.Normal || FrameSize is not { } frame || Screens?.ScreenFromWindow(this) is not { } screen)
            return;
        var chrome = new Size(Math.Max(0, frame.Width - ClientSize.Width), Math.Max(0, frame.Height - ClientSize.Height));
        var fit = WindowPlacement.ForScreen(screen.WorkingArea, screen.Scaling, chrome, new WindowPlacement.Saved(Position.X, Position.Y, ClientSize.Width, ClientSize.Height, false));
        MinWidth = fit.Minimum.Width;
        MinHeight = fit.Minimum.Height;
        // A half-pixel tolerance avoids resizing for rounding differences alone. Width and Height
        // are set only when the fit really differs.
        if (Math.Abs(fit.Client.Width - ClientSize.Width) > 0.5 || Math.Abs(fit.Client.Height - ClientSize.Height) > 0.5)
            (Width, Height) = (fit.Client.Width, fit.Client.Height);
        if (fit.Position != Position) Position = fit.Position;
    }

    private static readonly TimeSpan PlaybackDeferral = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan DetailsFreshFor = TimeSpan.FromMinutes(10);

    private static readonly char[] GenreSeparators = [',', '/', '|', '·'];

    /// <summary>
    /// Entries are keyed weakly by control, so an action builder goes away with its control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Action> CardActionBuilders = new();

    // Computed once per catalogue.
    private static readonly ConditionalWeakTable<IReadOnlyList<CatalogItem>, Task<TmdbCatalogIndex>> TmdbIndexes = new();

    private static readonly IBrush DockFill = Brush.Parse("#E6141419");
    private static readonly Avalonia.Animation.Easings.Easing DockGlide = new SplineEasing(0.32, 0.72, 0, 1);
    // Fixed status inks sit outside the token ladder.
    private static readonly SolidColorBrush DownloadDone = new(Color.Parse("#3DDC97"));
    private static readonly SolidColorBrush DownloadPaused = new(Color.Parse("#F2C063"));
    private static readonly SolidColorBrush DownloadFailed = new(Color.Parse("#F7A1AB"));

    private static readonly IBrush GlassCardFill =
        Ui.Gradient(false, ("#1FFFFFFF", 0), ("#0AFFFFFF", 1));
    private static readonly IBrush GlassCardEdge = Brush.Parse("#1FFFFFFF");
    private static readonly TimeSpan BillboardInterval = TimeSpan.FromSeconds(6.5);
    private static readonly TimeSpan BillboardTick = TimeSpan.FromMilliseconds(100);

    /// <summary>Vertical resize pointer for a grip.</summary>
    private static readonly Lazy<Cursor> GripCursor = new(() => new Cursor(StandardCursorType.SizeNorthSouth));
    private static readonly IBrush GripIdle = Brush.Parse("#40FFFFFF");
    private static TimeSpan UpdateStartDelay = TimeSpan.FromSeconds(10);

    internal static readonly IBrush Signal = Brush.Parse("#45C6FF");
    private static readonly IBrush LineHairline = Brush.Parse("#24FFFFFF");
    private static readonly IBrush MenuFill = Brush.Parse("#F516181F");
    private static readonly IBrush AvatarFill = Ui.Gradient(true, ("#FF52525B", 0), ("#FF27272A", 1));
    /// <summary>Sidebar gradient, darkening toward the bottom.</summary>
    private static readonly IBrush SidebarFill = Ui.Gradient(false,
        ("#99121217", 0), ("#C70B0B0E", 0.55), ("#E60A0A0D", 1));
    private static readonly double[] StartupStepStarts = [0d, 22d, 45d, 65d, 85d];
    private static readonly double[] StartupMilestones = [5d, 22d, 45d, 65d, 85d, 95d, 100d];
    private static readonly SplineEasing StartupOut = new(0.16, 1, 0.30, 1);
    private static readonly IBrush StartupLineRest = Brush.Parse("#14FFFFFF");
    private static readonly IBrush StartupLineDone = Brush.Parse("#73FFFFFF");
    private static readonly IBrush StartupTickRest = Brush.Parse("#2EFFFFFF");
    private static readonly IBrush StartupStatusInk = new SolidColorBrush(Ui.Tone(Ui.TextPrimary, 0.82));
    private static readonly PixelRect StartupLogo = new(480, 242, 714, 210);
    /// <summary>
    /// The mask is built once on the thread pool at first access, and every caller then awaits the
    /// same task.
    /// </summary>
    private static readonly Lazy<Task<Bitmap>> StartupLogoMask = new(() => Task.Run(() => LogoMask()));
    /// <summary>
    /// Matches text that starts with a digit followed by digits, dots, commas, no-break or narrow
    /// no-break spaces, then whitespace and the rest. "1.234 channels" gives "1.234" and
    /// "channels".
    /// </summary>
    private static readonly Regex LeadingCount = new("^(\\d[\\d.,\u00A0\u202F]*)\\s+(.*)$", RegexOptions.CultureInvariant);

    private void OpenDashboard()
    {
        OpenUrl("https://provider.example/dashboard");
    }

    /// <summary>
    /// Clears the flag first so the re-render reads it as hidden.
    /// </summary>
    private void DismissExpiryWarning()
    {
        _expiryWarningVisible = false;
        RenderExpiryNotice();
    }

    // ---- details view: presentation helpers ---------------------------------

    /// <summary>Identity of a title's episode list; empty when it has no episodes.</summary>
    internal static string DetailsIdentity(TitleDetails detail) => detail.Episodes.Count == 0 ? "" :
        string.Join(';', detail.Episodes.Select(entry => $"{entry.Id}|{entry.Season}|{entry.Number}|{entry.Title}|{entry.Extension}|{entry.DurationSeconds}|{entry.Image}"));

    internal static Border TileThumb(double width, double height, double radius = 6)
    {
        var border = new Border { Width = width, Height = height, CornerRadius = new AvaCornerRadius(radius), Background = Ui.SurfaceRaised, HorizontalAlignment = HorizontalAlignment.Left };
        return border;
    }

    /// <summary>
    /// A one-pixel hairline, used as a separator.
    /// </summary>
    internal static Border ServerLine() => new() { Height = 1, Background = Ui.Hairline };

    /// <summary>
    /// A 38-pixel circular button; the label serves as both its accessibility name and its tooltip,
    /// and the "dock-icon" class carries its styling.
    /// </summary>
    internal static Button DockIconButton(string name, string icon, string label, Action action)
    {
        var button = new Button
        {
            Name = name,
            Content = Ui.Icon(icon, Ui.TextSecondary, 17),
            Width = 38,
            Height = 38,
            MinWidth = 38,
            MinHeight = 38,
            Padding = new AvaThickness(0),
            CornerRadius = new AvaCornerRadius(19),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Classes.Add("dock-icon");
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The optional action sits in the header's Auto column to the right of the heading. Rows are
    /// stacked in the order the sequence yields them.
    /// </summary>
    internal static Control SettingsGroup(string heading, Control? action, IEnumerable<Control> rows)
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(Ui.Text(heading, 20, Ui.TextPrimary, FontWeight.SemiBold));
        if (action is not null) { Grid.SetColumn(action, 1); header.Children.Add(action); }
        var list = Ui.Stack(10, []);
        foreach (var row in rows) list.Children.Add(row);
        return Ui.Stack(14, header, list);
    }

    /// <summary>
    /// Only the "primary" style switches the icon to the OnAction ink. The style string is also
    /// added as a class, with "glass" used when it is null.
    /// </summary>
    internal static Button GlyphButton(string icon, string label, string style, Action action, string name)
    {
        var button = new Button
        {
            Name = name,
            Content = Ui.Icon(icon, style == "primary" ? Ui.OnAction : Ui.TextPrimary, 16),
            Width = 40,
            Height = 40,
            MinHeight = 0,
            Padding = new AvaThickness(0),
            CornerRadius = new AvaCornerRadius(20),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Classes.Add(style ?? "glass");
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Only a count of exactly 1 uses the singular form; 0 reads as "0 channels".
    /// </summary>
    internal static string ChannelCountLabel(int count) =>
        count == 1 ? L.T("1 Sender", "1 channel") : L.T($"{count} Sender", $"{count} channels");

    /// <summary>Whether the source sits inside a live-lane grip.</summary>
    internal static bool IsLaneHandle(object? source) =>
        source is Visual visual && visual.GetSelfAndVisualAncestors().OfType<Border>().Any(border => border.Classes.Contains("live-grip"));

    /// <summary>
    /// The comparisons use full DateTime equality, so day must have no time of day to match Today,
    /// Yesterday or Tomorrow. Other days are formatted as weekday, day and month in L.Culture.
    /// </summary>
    internal static string DayLabel(DateTime day)
    {
        if (day == DateTime.Today) return L.T("Heute", "Today");
        if (day == DateTime.Today.AddDays(-1)) return L.T("Gestern", "Yesterday");
        if (day == DateTime.Today.AddDays(1)) return L.T("Morgen", "Tomorrow");
        return day.ToString(L.T("dddd, d. MMMM", "dddd, MMMM d"), L.Culture);
    }

    internal static TextBlock WrappingText(string text, double size, IBrush? color, FontWeight? weight = null)
    {
        var block = Ui.Text(text, size, color, weight);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// The span is rounded to whole minutes first: 120 gives "2 hr", 90 gives "90 min", and 59.6
    /// rounds to 60 and gives "1 hr".
    /// </summary>
    internal static string FormatProgramDuration(EpgEntry entry)
    {
        var minutes = (int)Math.Round((entry.End - entry.Start).TotalMinutes);
        // Whole hours switch to hours; everything else stays in minutes.
        return minutes >= 60 && minutes % 60 == 0
            ? L.T($"{minutes / 60} Std.", $"{minutes / 60} hr")
            : L.T($"{minutes} Min.", $"{minutes} min");
    }

    /// <summary>The guide row being built: its track grid of programme columns.</summary>
    private struct GuideRowPieces { public Grid track; }

    /// <summary>Adds one star column sized by the span's minutes and places the content in it.</summary>
    private static void BindGuideTrack(DateTimeOffset from, DateTimeOffset to, Control? content, ref GuideRowPieces pieces)
    {
        // The column's star weight is the span in minutes, so a 30- and a 90-minute span share
        // width 1:3. The 0.01 floor keeps zero or negative spans as valid columns.
        pieces.track.ColumnDefinitions.Add(
            new ColumnDefinition(new GridLength(Math.Max(0.01, (to - from).TotalMinutes), GridUnitType.Star)));
        // Without content the column still takes its share of width, leaving a gap in the track.
        if (content is null) return;
        Grid.SetColumn(content, pieces.track.ColumnDefinitions.Count - 1);
        pieces.track.Children.Add(content);
    }

    internal static TextBlock LabelText(string text)
    {
        // Clearing the foreground drops any locally set value, so the colour comes from styles or
        // inheritance.
        var label = Ui.Text(text, 12, null, FontWeight.SemiBold);
        label.ClearValue(TextBlock.ForegroundProperty);
        return label;
    }
}
