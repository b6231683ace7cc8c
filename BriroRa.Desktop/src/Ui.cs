using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Xml.Linq;
using BriroRa.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace BriroRa.Desktop;

internal static class Ui
{
    // Tokens mirror the web client's design variables: ink canvas,
    // translucent surfaces and a single white action.
    public static readonly IBrush Canvas = Brush.Parse("#0B0B0F");
    public static readonly IBrush Surface = Brush.Parse("#15151B");
    public static readonly IBrush SurfaceRaised = Brush.Parse("#1E1E26");
    public static readonly IBrush Hairline = Brush.Parse("#1AFFFFFF");
    public static readonly IBrush GlassFill = Brush.Parse("#26FFFFFF");
    public static readonly IBrush TextPrimary = Brush.Parse("#F5F5F7");
    public static readonly IBrush TextSecondary = Brush.Parse("#A1A1AA");
    public static readonly IBrush TextTertiary = Brush.Parse("#71717A");
    public static readonly IBrush Action = Brush.Parse("#FFFFFF");
    public static readonly IBrush OnAction = Brush.Parse("#0B0B0F");
    public static readonly IBrush Live = Brush.Parse("#E50914");
    public static readonly IBrush ProgressTrack = Brush.Parse("#33FFFFFF");
    public static readonly IBrush ProgressFill = Brush.Parse("#FFFFFF");
    // Back-compat names for the few controls that want "muted" semantics.
    public static readonly IBrush Muted = TextSecondary;
    public static readonly IBrush Accent = Action;
    public static readonly IBrush OnAccent = OnAction;

    private static readonly Dictionary<string, Geometry> IconShapes = new(StringComparer.Ordinal);
    private static readonly IBrush RatingGold = Brush.Parse("#F5C451");

    public static TextBlock Text(string value, double size = 14, IBrush? color = null, FontWeight? weight = null) => new()
    {
        Text = value,
        FontSize = size,
        Foreground = color ?? TextPrimary,
        FontWeight = weight ?? FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static StackPanel Stack(double spacing = 12, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Row(double spacing = 12, params Control[] children)
    {
        var panel = Stack(spacing, children);
        panel.Orientation = Avalonia.Layout.Orientation.Horizontal;
        return panel;
    }

    public static Button Button(string text, string? icon = null, string? style = null, Action? action = null)
    {
        var button = new Button();
        // Primary and accent buttons sit on the white action fill, so their label and icon take
        // the dark on-action colour.
        var accent = style is "primary" or "accent" ? OnAction : Brushes.White;
        var label = Text(text, 14, accent, FontWeight.SemiBold);
        // Nav buttons leave colour and weight to their styles so hover,
        // selection and keyboard focus can restyle the label.
        if (style is "nav")
        {
            // Clearing the local values rather than setting them lets style setters win, since
            // locally set properties take precedence over styles.
            label.ClearValue(TextBlock.ForegroundProperty);
            label.ClearValue(TextBlock.FontWeightProperty);
        }
        button.Content = icon is null ? label : Row(9, Icon(icon, accent), label);
        if (style is not null)
            button.Classes.Add(style);
        AutomationProperties.SetName(button, text);
        if (action is not null)
            button.Click += (_, _) => action();
        return button;
    }

    // Vector action button: outline path centred in a touch-target
    // button, titled for keyboard users.
    public static Button IconButton(string icon, string label, Action action)
    {
        var button = new Button { Content = Icon(icon) };
        button.Classes.Add("icon");
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    // Outline glyphs drawn as stroked paths on a 24-unit grid. Transport
    // glyphs are filled with their stroke colour; play is nudged right so
    // its triangle sits optically centred.
    public static Control Icon(string name, IBrush? color = null, double size = 20)
    {
        var data = name switch
        {
            "play" => "M8 5 L20 12 L8 19 Z",
            "pause" => "M6.5 4.5 L10 4.5 L10 19.5 L6.5 19.5 Z M14 4.5 L17.5 4.5 L17.5 19.5 L14 19.5 Z",
            "power" => "M12 2 L12 12 M6 5 A9 9 0 1 0 18 5",
            "lock" => "M7 10 L7 7 A5 5 0 0 1 17 7 L17 10 M5 10 L19 10 L19 22 L5 22 Z M12 14 L12 18",
            "eye" => "M2 12 Q12 -2 22 12 Q12 26 2 12 M16 12 A4 4 0 1 1 8 12 A4 4 0 1 1 16 12",
            "heart" => "M12 21 L3 12 C-2 4 8 0 12 6 C16 0 26 4 21 12 Z",
            "pin" => "M9 3 L15 3 L14 9.5 L18 13.5 L6 13.5 L10 9.5 Z M12 13.5 L12 21",
            "star" => "M12 2 L15.1 8.3 L22 9.3 L17 14.2 L18.2 21.1 L12 17.8 L5.8 21.1 L7 14.2 L2 9.3 L8.9 8.3 Z",
            "clock" => "M12 6 L12 12 L16 14 M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12",
            "remove" => "M5 7 L19 7 M9 7 L9 3 L15 3 L15 7 M7 7 L8 21 L16 21 L17 7 M10 11 L10 17 M14 11 L14 17",
            "back" => "M15 5 L8 12 L15 19 M8 12 L22 12",
            "close" => "M6 6 L18 18 M18 6 L6 18",
            "plus" => "M12 5 L12 19 M5 12 L19 12",
            "check" => "M5 12 L10 17 L20 6",
            "search" => "M16 16 L22 22 M19 10 A9 9 0 1 1 1 10 A9 9 0 1 1 19 10",
            "info" => "M12 11 L12 18 M12 6 L12 7 M22 12 A10 10 0 1 1 2 12 A10 10 0 1 1 22 12",
            "settings" => "M4 6 L20 6 M4 12 L20 12 M4 18 L20 18 M8 3 L8 9 M16 9 L16 15 M10 15 L10 21",
            "chevron-down" => "M6 9 L12 15 L18 9",
            "link" => "M10 14 L14 10 M8.5 11 L6 13.5 A3.5 3.5 0 0 0 10.5 18 L13 15.5 M15.5 13 L18 10.5 A3.5 3.5 0 0 0 13.5 6 L11 8.5",
            "logout" => "M14 4 L19 4 L19 20 L14 20 M10 8 L6 12 L10 16 M6 12 L15 12",
            "eye-off" => "M3 3 L21 21 M10.6 6.1 Q11.3 6 12 6 Q18.5 6 22 12 Q20.8 14 19.2 15.4 M6.3 7.6 Q3.6 9.3 2 12 Q5.5 18 12 18 Q14.3 18 16.2 17.2 M14.1 14.2 A3 3 0 0 1 9.8 9.9",
            "unlock" => "M7 10 L7 7 A5 5 0 0 1 16.6 5.2 M5 10 L19 10 L19 22 L5 22 Z M12 14 L12 18",
            "chevron-right" => "M9 5 L16 12 L9 19",
            "refresh" => "M20 7 A9 9 0 1 0 21 16 M20 2 L20 8 L14 8",
            "next" => "M5 5 L16 12 L5 19 Z M20 5 L20 19",
            "volume" => "M3 9 L7 9 L12 5 L12 19 L7 15 L3 15 Z M16 8 Q22 12 16 16",
            "muted" => "M3 9 L7 9 L12 5 L12 19 L7 15 L3 15 Z M16 9 L22 15 M22 9 L16 15",
            "fullscreen" => "M9 3 L3 3 L3 9 M15 3 L21 3 L21 9 M3 15 L3 21 L9 21 M15 21 L21 21 L21 15",
            "picture-in-picture" => "M3 4 L21 4 L21 20 L3 20 Z M12 11 L19 11 L19 18 L12 18 Z",
            "picture-return" => "M3 4 L21 4 L21 20 L3 20 Z M15 14 L7 7 M7 12 L7 7 L12 7",
            "episodes" => "M4 4 L20 4 L20 14 L4 14 Z M7 18 L20 18 M10 22 L20 22",
            "subtitles" => "M3 5 L21 5 L21 19 L3 19 Z M6 11 L10 11 M14 11 L18 11 M6 15 L13 15 M16 15 L18 15",
            "rewind" => "M11 6 L3 12 L11 18 Z M21 6 L13 12 L21 18 Z",
            "forward" => "M3 6 L11 12 L3 18 Z M13 6 L21 12 L13 18 Z",
            "tv" => "M3 6 L21 6 L21 19 L3 19 Z M8 23 L16 23 M8 1 L12 6 L16 1",
            "user" => "M16.5 7.5 A4.5 4.5 0 1 1 7.5 7.5 A4.5 4.5 0 1 1 16.5 7.5 M3.5 21 C4.5 16.8 7.8 14.5 12 14.5 C16.2 14.5 19.5 16.8 20.5 21",
            "download" => "M12 3 L12 15 M6.5 9.5 L12 15 L17.5 9.5 M4 20 L20 20",
            "folder" => "M3 6 L3 19 L21 19 L21 8 L11.5 8 L9.5 5.5 L3 5.5 Z",
            "home" => "M3 11 L12 3 L21 11 M5.5 9 L5.5 21 L18.5 21 L18.5 9 M10 21 L10 15 L14 15 L14 21",
            "edit" => "M4 20 L8.5 19 L19.5 8 L16 4.5 L5 15.5 Z M14 6.5 L17.5 10",
            "list" => "M9 6 L20 6 M9 12 L20 12 M9 18 L20 18 M4.5 6 L4.6 6 M4.5 12 L4.6 12 M4.5 18 L4.6 18",
            "warning" => "M12 3.5 L21.5 20 L2.5 20 Z M12 9.5 L12 14 M12 17 L12 17.1",
            "arrow-up" => "M12 19 L12 5 M6 11 L12 5 L18 11",
            "arrow-down" => "M12 5 L12 19 M6 13 L12 19 L18 13",
            "film" => "M3.5 9.5 L20.5 9.5 L20.5 20 L3.5 20 Z M3.5 9.5 L3 5.5 L20 3.5 L20.5 7.5 Z M8 4.9 L9.5 8.6 M13 4.3 L14.5 8 M3.5 13.5 L20.5 13.5",
            "series" => "M4 4 L20 4 L20 20 L4 20 Z M10 8.5 L15.5 12 L10 15.5 Z",
            "sidebar" => "M3.5 4.5 L20.5 4.5 L20.5 19.5 L3.5 19.5 Z M9.5 4.5 L9.5 19.5 M5.8 8 L7.2 8 M5.8 11 L7.2 11",
            "palette" => "M12 3 A9 9 0 1 0 12 21 C13.5 21 14 20 13.4 18.8 C12.7 17.4 13.6 16 15.2 16 L17 16 A4 4 0 0 0 21 12 C21 7 17 3 12 3 Z M7.5 11 L7.6 11 M10 7.5 L10.1 7.5 M14.5 7.5 L14.6 7.5",
            "globe" => "M21 12 A9 9 0 1 1 3 12 A9 9 0 1 1 21 12 M3 12 L21 12 M12 3 C8.5 7 8.5 17 12 21 C15.5 17 15.5 7 12 3",
            "shield" => "M12 3 L19.5 6 L19.5 12 C19.5 16.5 16.2 19.6 12 21 C7.8 19.6 4.5 16.5 4.5 12 L4.5 6 Z",
            "sparkle" => "M12 3 L13.8 10.2 L21 12 L13.8 13.8 L12 21 L10.2 13.8 L3 12 L10.2 10.2 Z",
            "to-top" => "M5 4 L19 4 M12 20 L12 9 M7 14 L12 9 L17 14",
            "to-bottom" => "M5 20 L19 20 M12 4 L12 15 M7 10 L12 15 L17 10",
            _ => "M12 4 L12 20 M4 12 L20 12",
        };
        var glyph = new Path
        {
            Data = IconShape(data),
            Stroke = color ?? Brushes.White,
            StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            MaxWidth = size,
            MaxHeight = size,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Transport glyphs are filled as well as stroked, so they read as solid shapes; every
        // other icon stays an outline.
        if (name is "play" or "pause" or "next" or "rewind" or "forward")
            glyph.Fill = glyph.Stroke;
        if (name == "play")
            glyph.Margin = new Thickness(size * .14, 0, 0, 0);
        return glyph;
    }

    private static Geometry? _starShape;

    /// <summary>5-point star sharing the web client's rating-star silhouette.</summary>
    private static Geometry StarShape => _starShape ??= Geometry.Parse(
        "M12 2.6 L14.8 8.6 L21.4 9.3 L16.5 13.8 L17.9 20.3 L12 17 L6.1 20.3 L7.5 13.8 L2.6 9.3 L9.2 8.6 Z");

    // Parsed icon geometries are cached per path string.
    private static Geometry IconShape(string path)
    {
        // Icons reuse the same few path strings, so each is parsed once and then shared; ordinal
        // keys match exact strings only.
        if (!IconShapes.TryGetValue(path, out var shape))
            IconShapes[path] = shape = Geometry.Parse(path);
        return shape;
    }

    /// <summary>Compact gold star plus score chip: the details hero and the
    /// small search/up-next labels share one row so the reading order
    /// (star then value) stays identical wherever a rating appears.</summary>
    public static Control RatingScore(string? value, bool compact = false)
    {
        // The normalised score uses "." and is rewritten with the current UI culture's decimal
        // separator, e.g. "7.5" becomes "7,5" under German.
        var score = Ratings.Normalize(value, "").Replace(
            ".", L.Culture.NumberFormat.NumberDecimalSeparator,
            StringComparison.Ordinal);
        var star = new Path
        {
            Name = "RatingStar",
            Data = StarShape,
            Fill = RatingGold,
            StrokeThickness = 0,
            Stretch = Stretch.Uniform,
            Width = compact ? 11 : 13,
            Height = compact ? 11 : 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var number = Text(score, compact ? 12 : 13, Brushes.White, FontWeight.SemiBold);
        var chip = new Border
        {
            Child = Row(compact ? 4 : 5, star, number),
            Background = Hairline,
            CornerRadius = new CornerRadius(4),
            Padding = compact ? new Thickness(5, 1, 6, 1) : new Thickness(7, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Name = "RatingScore",
            IsVisible = score.Length > 0,
        };
        // The spoken name and tooltip spell the scale out, e.g. "Rating: 7.5 out of 10".
        var announcement = L.T("Bewertung: ", "Rating: ") + score + L.T(" von 10", " out of 10");
        AutomationProperties.SetName(chip, announcement);
        ToolTip.SetTip(chip, announcement);
        return chip;
    }

    private static Bitmap LoadAsset(string name)
    {
        // The asset URI embeds the assembly name as written, so renaming the assembly breaks every
        // bundled image load.
        using var stream = AssetLoader.Open(new Uri($"avares://RALDEZA PLAY/Assets/{name}"));
        return new Bitmap(stream);
    }

    // Brand logo and startup art, each decoded once from the bundled assets
    // on first use.
    private static readonly Lazy<Bitmap> BrandBitmap = new(() => LoadAsset("brand-logo-transparent.png"));
    private static readonly Lazy<Bitmap> SplashBitmap = new(() => LoadAsset("loading-screen.png"));

    public static Control Brand(double size = 28)
    {
        // Width and height scale with size at 5.2:1.5, e.g. 28 gives a 145.6 by 42 box, and
        // Uniform keeps the bitmap's own aspect inside it.
        var brand = new Image
        {
            Source = BrandBitmap.Value,
            Width = size * 5.2,
            Height = size * 1.5,
            Stretch = Stretch.Uniform,
        };
        AutomationProperties.SetName(brand, "RALDEZA Play");
        return brand;
    }

    /// <summary>Frameless startup art; callers own its fit/fill policy.</summary>
    public static Bitmap? StartupArt => SplashBitmap.Value;

    /// <summary>Decoded app icon for the window titlebar and taskbar.</summary>
    public static WindowIcon WindowIcon()
    {
        // The resource is assumed present; a missing name leaves a null stream and this throws.
        using var stream = typeof(Ui).Assembly.GetManifestResourceStream("AppIcon")!;
        return new WindowIcon(stream);
    }

    /// <summary>TMDB mark as passive vector artwork: same colours and proportions
    /// as the web client asset, without introducing untrusted markup or a web
    /// runtime to the native catalogue.</summary>
    public static Control TmdbLogo()
    {
        using var stream = typeof(Ui).Assembly.GetManifestResourceStream("TmdbLogo")!;
        // Only the first path element's "d" data is used; extra paths or other SVG content in the
        // resource are ignored, and a missing path or attribute throws.
        string geometry = XDocument.Load(stream).Descendants()
            .First(e => e.Name.LocalName == "path")
            .Attribute("d")!.Value;
        return new Path
        {
            Data = Geometry.Parse(geometry),
            Width = 180,
            Height = 24,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, .5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, .5, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#90cea1"), 0),
                    new GradientStop(Color.Parse("#3cbec9"), .56),
                    new GradientStop(Color.Parse("#00b3e5"), 1),
                },
            },
        };
    }

    // Vertical-only scroll for every panel: the width always tracks the
    // viewport; independent horizontal swiping only invited overshoot on
    // touch.
    public static ScrollViewer Scroll(Control content) => new()
    {
        Content = content,
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
    };

    // Compact language tag (DE / EN): the stream's audio language as a small
    // glass chip in the card's established corner-label style.
    public static Control LanguageBadge(string code) => new Border
    {
        Child = Text(code, 10, TextPrimary, FontWeight.Bold),
        Background = GlassFill,
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(4, 1),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static FontFamily? _mono;

    /// <summary>Monospaced stack (Windows → macOS → Linux) for keyboard hints;
    /// the operating system's fonts only, nothing bundled.</summary>
    public static FontFamily Mono => _mono ??= new FontFamily("Cascadia Mono, Consolas, Courier New");

    // One keyboard cap for the corner hints; the search field keeps the
    // same cap.
    public static Border Keycap(string key) => new()
    {
        Child = new TextBlock
        {
            Text = key,
            FontFamily = Mono,
            FontSize = 11,
            Foreground = TextTertiary,
            VerticalAlignment = VerticalAlignment.Center,
        },
        Padding = new Thickness(6, 1),
        CornerRadius = new CornerRadius(6),
        BorderThickness = new Thickness(1),
        BorderBrush = Brush.Parse("#24FFFFFF"),
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Shared search well: a borderless field in a slate frame with a leading
    /// magnifier (when <paramref name="submit"/> is supplied it becomes a
    /// styled icon button), a trailing clear control and an optional
    /// keyboard cap — shown while empty, replaced by the clear while typing,
    /// and keyboard-reachable.
    /// </summary>
    public static Control SearchField(TextBox input, double width = double.NaN, Action? submit = null, string? shortcut = null)
    {
        input.Classes.Add("search-input");
        input.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetName(input, input.Watermark ?? L.T("Suchen", "Search"));
        // Detached decoration colours: the frame sits directly on the canvas,
        // not on the positioned/hovered surface the readable tokens are tuned
        // for, so the caps stay subordinate and plain text keeps its contrast.
        IBrush quiet = TextTertiary, ambient = TextSecondary;
        var leading = submit is null
            ? Icon("search", quiet, 16)
            : IconButton("search", L.T("Suche öffnen", "Open search"), submit);
        if (submit is not null)
        {
            ToolTip.SetTip(leading, L.T(
                "Suche öffnen · Schnellzugriff mit Strg+K",
                "Open search · Quick access with Ctrl+K"));
            ((Button)leading).Content = Icon("search", ambient, 16);
            ((Button)leading).MinWidth = ((Button)leading).MinHeight = 32;
            ((Button)leading).Padding = new Thickness(8);
        }
        // Without a submit button the bare magnifier gets a wider left inset (14) to clear the
        // rounded frame; the button already carries its own 8-unit padding, so it needs only 4.
        leading.Margin = new Thickness(submit is null ? 14 : 4, 0, 4, 0);
        leading.VerticalAlignment = VerticalAlignment.Center;
        var clear = IconButton("close", L.T("Suche leeren", "Clear search"), () =>
        {
            // Clearing text raises TextChanged, which runs Sync and hides this button; focus is
            // returned so typing can continue without a click.
            input.Text = "";
            input.Focus();
        });
        clear.Content = Icon("close", ambient, 12);
        clear.MinWidth = clear.MinHeight = 30;
        clear.Padding = new Thickness(8);
        // Set up front as well as in Sync, so the initial state is correct before any TextChanged
        // fires.
        clear.IsVisible = !string.IsNullOrEmpty(input.Text);
        clear.Margin = new Thickness(0, 0, 4, 0);
        var hint = shortcut is null ? null : Keycap(shortcut);
        if (hint is not null)
        {
            hint.Margin = new Thickness(0, 0, 12, 0);
            ToolTip.SetTip(hint, L.T(
                shortcut!.Replace(' ', '+') + " springt in die Suche",
                "Press " + shortcut.Replace(' ', '+') + " to search"));
        }

        // Shared visibility rule for the trailing controls: the clear button exists only while
        // there is text, and the keycap shows only when the field is empty and unfocused, so the
        // two never occupy the column pair together.
        void Sync()
        {
            clear.IsVisible = !string.IsNullOrEmpty(input.Text);
            if (hint is not null)
                hint.IsVisible = !clear.IsVisible && !input.IsFocused;
        }

        input.TextChanged += (_, _) => Sync();

        // Columns: leading icon, stretching input, clear button, optional keycap; when no keycap
        // is added the last Auto column collapses to zero width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        row.Children.Add(leading);
        Grid.SetColumn(input, 1);
        row.Children.Add(input);
        Grid.SetColumn(clear, 2);
        row.Children.Add(clear);
        if (hint is not null)
        {
            Grid.SetColumn(hint, 3);
            row.Children.Add(hint);
        }
        var rest = Brush.Parse("#14FFFFFF");
        var frame = new Border
        {
            Child = row,
            Width = width,
            MinHeight = 40,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = rest,
            Background = Brush.Parse("#0FFFFFFF"),
        };
        frame.Classes.Add("search-well");
        // Focus swaps the frame border rather than styling the TextBox, because the ring belongs
        // to the whole well, not the inner borderless field.
        input.GotFocus += (_, _) =>
        {
            // Focus ring: the accent colour in the new design, the action
            // white otherwise — the magnifier and keycap stay quiet.
            frame.BorderBrush = NavigationPreferences.NewDesign ? new SolidColorBrush(BriroRa.Desktop.Accent.Main) : Action;
            Sync();
        };
        input.LostFocus += (_, _) =>
        {
            frame.BorderBrush = rest;
            Sync();
        };
        // Runs once at build time so a TextBox that arrives with text or focus already shows the
        // right trailing control.
        Sync();
        return frame;
    }

    /// <summary>
    /// The committed snapshot after a keyboard burst, on the UI thread: each
    /// keystroke restarts the wait and stale work is cancelled, so there is one
    /// catalogue or search pass per settled value — the web client's input
    /// debounce. The token rides the host's visual tree, so navigating away
    /// cancels any delayed search that would otherwise fire after the window
    /// it belonged to was disposed.
    /// </summary>
    public static void Debounce(TextBox input, Control lifetime, Action action)
    {
        CancellationTokenSource? pending = null;
        input.TextChanged += async (_, _) =>
        {
            // A distinct search control can appear while its old host is still
            // winding down; only a control stably attached to a root may own a
            // search debounce. This keeps the Home shortcut resilient without
            // also reacting to text restored during transient navigation states.
            if (lifetime.GetVisualRoot() is null)
                return;

            // Cancelling the previous token makes its pending Task.Delay throw, so only the newest
            // keystroke's wait can reach the action; the one before it ends in the empty catch.
            pending?.Cancel();
            // Each burst gets its own source captured in request, so the finally below disposes
            // exactly the one this handler created, even after pending has moved on.
            var request = pending = new CancellationTokenSource();
            try
            {
                // 220 ms of quiet before acting: typing "abc" at 100 ms intervals cancels the
                // waits for "a" and "ab" and runs the action once, about 220 ms after "c".
                await Task.Delay(220, request.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Cancellation and attachment are checked again on the UI thread, because the
                    // host can be detached between the delay ending and the dispatcher running
                    // this callback.
                    if (request.IsCancellationRequested || lifetime.GetVisualRoot() is null)
                        return;
                    action();
                });
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Only clear the shared field when it still points at this request; a newer
                // keystroke may already have stored its own source there, and clearing that would
                // stop the detach handler from cancelling it.
                if (ReferenceEquals(pending, request))
                    pending = null;
                // Disposed on every exit path (completed, cancelled or returned early), so no
                // source outlives its own keystroke.
                request.Dispose();
            }
        };
        // Detaching the lifetime host cancels whatever wait is in flight, so no search fires for a
        // tree that is gone.
        lifetime.DetachedFromVisualTree += delegate
        {
            pending?.Cancel();
        };
    }

    // Continue-watching progress strip: muted track with a white fill,
    // clipped to the well's rounded ends.
    public static Border WatchRail(double fraction) => new()
    {
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new(Math.Clamp(fraction, 0, 1), GridUnitType.Star),
                new(1 - Math.Clamp(fraction, 0, 1), GridUnitType.Star),
            },
            Children = { new Border { Background = ProgressFill } },
        },
        Name = "WatchRail",
        Height = 3,
        MinHeight = 3,
        CornerRadius = new CornerRadius(1.5),
        ClipToBounds = true,
        Background = ProgressTrack,
    };

    // Scrim fading the canvas colour in from top to bottom.
    public static LinearGradientBrush Fade() => Gradient(false,
        (Tone(Canvas, 0), 0), (Tone(Canvas, .2), .5), (Tone(Canvas, 1), 1));

    // Media scrim: the named token's colour at authored opacities, shaped by
    // a dense cosine ease so the media gains legibility without a flat slab.
    public static LinearGradientBrush EasedFade(IBrush token, double opacity, int stops = 14)
    {
        // stops + 1 entries so both ends 0 and 1 are included; stops must be at least 1 or
        // position divides by zero.
        var profile = new (Color, double)[stops + 1];
        for (var i = 0; i <= stops; i++)
        {
            double position = (double)i / stops;
            // Cosine ease from full to zero: with opacity 0.8, position 0 gives 0.8, 0.5 gives 0.4
            // and 1 gives 0, flattening near both ends instead of a linear ramp.
            profile[i] = (Tone(token, opacity * (Math.Cos(Math.PI * position) + 1) / 2), position);
        }
        return Gradient(false, profile);
    }

    public static Color Tone(IBrush token, double opacity)
    {
        // Only solid-colour brushes are accepted; any other brush type throws on this cast.
        var hue = ((ISolidColorBrush)token).Color;
        // Opacity is taken as 0..1 and scaled to a byte, so 0.2 becomes alpha 51; the token's own
        // alpha is replaced, not multiplied.
        return Color.FromArgb((byte)Math.Round(opacity * 255), hue.R, hue.G, hue.B);
    }

    public static LinearGradientBrush Gradient(bool horizontal, params (string, double)[] stops) => Gradient(horizontal,
        stops.Select(s => (Color.Parse(s.Item1), s.Item2)).ToArray());

    public static LinearGradientBrush Gradient(bool horizontal, params (Color Color, double Position)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(horizontal ? 1 : 0, horizontal ? 0 : 1, RelativeUnit.Relative),
        };
        var collection = new GradientStops();
        foreach (var stop in stops.Select(s => new GradientStop(s.Color, s.Position)))
            collection.Add(stop);
        brush.GradientStops = collection;
        return brush;
    }

    // The artwork clips to the rounded surface while the ring renders above
    // it; when motion is enabled the whole composition eases its render
    // transform, so the art itself stays fixed behind its frame.
    public static Panel Poster(Control artwork, double radius)
    {
        var poster = new Grid();
        // Hover and press styling hang off the "poster" class.
        poster.Classes.Add("poster");
        // The artwork's own border does the clipping, so the ring above it is not clipped and its
        // full stroke stays visible.
        poster.Children.Add(new Border { Child = artwork, CornerRadius = new CornerRadius(radius), ClipToBounds = true });
        // The ring ignores hit testing so clicks and hover reach the poster beneath it.
        var ring = new Border { CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(2), IsHitTestVisible = false };
        ring.Classes.Add("poster-ring");
        poster.Children.Add(ring);
        // Transitions are attached only when motion is enabled; otherwise render-transform changes
        // apply instantly.
        if (Motion.Enabled)
            poster.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    // Token easing rather than Avalonia's default curve.
                    Easing = new Avalonia.Animation.Easings.SplineEasing(.23, 1, .32, 1),
                },
            };
        return poster;
    }
}
