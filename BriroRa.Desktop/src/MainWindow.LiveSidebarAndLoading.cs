/*
 * Builds the draggable splitter that resizes the live-channel sidebar, the callbacks that feed a
 * LiveControls view, and the placeholder skeleton screens shown while a page loads. The splitter
 * is placed in column 1 of a caller's grid and reads and writes column 0's width. Drag end and
 * double-tap persist that width through the profile store. Loading swaps the window body for one
 * of three skeleton layouts and pulses its opacity when motion is enabled.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using BriroRa.Core;
using Process = System.Diagnostics.Process;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Metadata;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A stored width under LiveSidebarMinimum falls back to LiveSidebarDefault, and one above
    /// LiveSidebarMaximum is capped to it. A NaN width fails the comparison and also yields the
    /// default.
    /// </summary>
    private static double LiveSidebarWidth(ProfileStore profile) =>
        profile.Data.LiveSidebarWidth >= LiveSidebarMinimum
            ? Math.Min(profile.Data.LiveSidebarWidth, LiveSidebarMaximum)
            : LiveSidebarDefault;

    /// <summary>
    /// Column 0 of columns must hold the sidebar. The returned splitter is already a child of
    /// columns, alongside its hairline and grip.
    /// </summary>
    private GridSplitter LiveSidebarSplitter(Grid columns, ProfileStore profile)
    {
        // The grip is not hit-testable, so pointer input reaches the splitter beneath it. Its
        // colour only follows the splitter's hover and focus events.
        var grip = new Border { Width = 4, Height = 44, CornerRadius = new(2), Background = GripIdle,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false };
        var line = new Border { Width = 1, Background = Ui.Hairline, HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false, Margin = new(0, 8) };
        // The 22-wide transparent splitter gives a larger hit target than the 4-wide grip it
        // shows.
        var splitter = new GridSplitter { Name = "LiveSidebarSplitter", ResizeDirection = GridResizeDirection.Columns,
            Background = Brushes.Transparent, Width = 22, Focusable = true };
        var label = L.T("Senderliste verbreitern oder verschmälern", "Resize channel list");
        AutomationProperties.SetName(splitter, label);
        ToolTip.SetTip(splitter, label + L.T(" · Doppelklick: Standardbreite", " · Double-click: default width"));
        ToolTip.SetShowDelay(splitter, 900);
        // Children added later draw on top, so the splitter sits above the line and grip in the
        // shared column.
        foreach (var part in new Control[] { line, grip, splitter }) { Grid.SetColumn(part, 1); columns.Children.Add(part); }
        splitter.PropertyChanged += (_, args) =>
        {
            if (args.Property != BoundsProperty) return;
            var bounds = args.GetNewValue<Rect>();
            // The grip is measured before arranging so DesiredSize is current. Horizontally it is
            // centred too: a 22-wide splitter gives an X offset of (22 - 4) / 2 = 9.
            grip.Measure(new Size(6, double.PositiveInfinity));
            // The grip is laid out by hand, centred on the splitter that shares its column.
            // Example: a 200-high splitter with a 44-high grip gives an arranged top of (200 -
            // 44) / 2 = 78.
            grip.Arrange(new Rect(bounds.X + (bounds.Width - 4) / 2, bounds.Y + Math.Max(0, bounds.Height - grip.DesiredSize.Height) / 2, 4, grip.DesiredSize.Height));
        };
        splitter.PointerEntered += (_, _) => grip.Background = GripHover;
        // While focused, the grip keeps its hover colour so keyboard focus stays visible after the
        // pointer leaves.
        splitter.PointerExited += (_, _) => { if (!splitter.IsFocused) grip.Background = GripIdle; };
        splitter.GotFocus += (_, _) => grip.Background = GripHover;
        splitter.LostFocus += (_, _) => grip.Background = GripIdle;
        // The saved value is the column's laid-out width after the drag, and the save is handed to
        // Run.
        splitter.DragCompleted += (_, _) => Run(() => profile.SetLiveSidebarWidthAsync(columns.ColumnDefinitions[0].ActualWidth));
        // Resets the column and saves the default in one step, so the layout and the stored value
        // agree.
        splitter.DoubleTapped += (_, _) => { columns.ColumnDefinitions[0].Width = new(LiveSidebarDefault); Run(() => profile.SetLiveSidebarWidthAsync(LiveSidebarDefault)); };
        splitter.KeyUp += (_, args) =>
        {
            // Only arrow keys are handled; every other key passes through untouched.
            if (args.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return;
            var delta = args.Key is Key.Left or Key.Down ? -10.0 : 10.0;
            // ActualWidth is used once the column has been laid out, otherwise the declared width.
            // Example: 300 with Left gives 290, while a width already at the minimum stays there.
            var next = Math.Clamp((columns.ColumnDefinitions[0].ActualWidth > 0
                ? columns.ColumnDefinitions[0].ActualWidth
                : columns.ColumnDefinitions[0].Width.Value) + delta, LiveSidebarMinimum, LiveSidebarMaximum);
            columns.ColumnDefinitions[0].Width = new(next);
            // This sets the in-memory profile data only, without calling SetLiveSidebarWidthAsync.
            profile.Data.LiveSidebarWidth = next;
            args.Handled = true;
        };
        return splitter;
    }

    /// <summary>
    /// When no channel source is given, it falls back to every visible live channel, and a missing
    /// change callback becomes a no-op. The access check uses &amp;&amp;, so IsPlaybackAuthorized
    /// runs only after EnsureContentAccessAsync succeeds. Start-over is requested at the current
    /// UTC time.
    /// </summary>
    private LiveControls LiveControlsFor(Func<IReadOnlyList<CatalogItem>>? channels = null, Action<CatalogItem>? changed = null) =>
        new(channels ?? AllLiveChannels, channel => _xc.Playback(channel, null, 0, _liveFormat),
            (channel, entry) => _xc.StartOver(channel, entry, DateTimeOffset.UtcNow),
            Programme,
            async channel => await EnsureContentAccessAsync(channel) && IsPlaybackAuthorized(channel),
            (channel, width, height) => ChannelLogo(channel, width, height, 6),
            changed ?? (_ => { }));

    /// <summary>
    /// Builds a fresh list on each call. When the catalog has no Live entry, the result is an empty
    /// list.
    /// </summary>
    private IReadOnlyList<CatalogItem> AllLiveChannels()
    {
        var channels = new List<CatalogItem>();
        channels.AddRange((_catalog.GetValueOrDefault(MediaKind.Live) ?? Array.Empty<CatalogItem>()).Where(IsVisibleContent));
        return channels.AsReadOnly();
    }

    /// <summary>
    /// Relies on guide entries being in start order. The last on-air entry seen becomes current,
    /// and the first entry starting at or after now ends the scan as next. Example: at 10:30 with
    /// 10:00–11:00 and 11:00–12:00, both are returned. With no later entry, next is null.
    /// </summary>
    private (EpgEntry? Current, EpgEntry? Next) Programme(CatalogItem channel)
    {
        var now = DateTimeOffset.UtcNow;
        EpgEntry? current = null;
        var entries = GuideEntries(channel);
        foreach (var programme in entries)
        {
            if (programme.IsOnAir(now)) { current = programme; continue; }
            if (programme.Start >= now) return (current, programme);
        }
        return (current, null);
    }
    /// <summary>
    /// Replaces the body at once. The text becomes the accessible name with a polite live setting,
    /// so assistive tools can announce the loading state.
    /// </summary>
    private void Loading(string text, SkeletonLayout layout = SkeletonLayout.Posters)
    {
        Control content = layout switch
        {
            SkeletonLayout.Detail => DetailSkeleton(),
            SkeletonLayout.Live => LiveSkeleton(),
            _ => PosterSkeleton()
        };
        var skeleton = new Border { Name = "LoadingSkeleton", Child = content, ClipToBounds = true };
        AutomationProperties.SetName(skeleton, text);
        AutomationProperties.SetLiveSetting(skeleton, AutomationLiveSetting.Polite);
        // With motion off the skeleton stays static. Otherwise opacity alternates between 1 and
        // 0.55, taking 1100 ms each way.
        if (Motion.Enabled)
        {
            var pulse = new Animation { Duration = TimeSpan.FromMilliseconds(1100), IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate, Easing = new SineEaseInOut() };
            pulse.Children.Add(new KeyFrame { Cue = new(0), Setters = { new Setter(OpacityProperty, 1.0) } });
            pulse.Children.Add(new KeyFrame { Cue = new(1), Setters = { new Setter(OpacityProperty, 0.55) } });
            Motion.Loop(content, pulse);
        }
        _body.Content = skeleton;
    }

    /// <summary>
    /// Blocks align to the top-left, so their fixed sizes are kept instead of stretching to fill
    /// the parent.
    /// </summary>
    private static Border Block(double width, double height, double radius = 6) => new()
    {
        Width = width, Height = height, CornerRadius = new(radius), Background = Ui.SurfaceRaised,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
    };

    /// <summary>
    /// Lays out a title block, a row of three wide blocks, and 24 poster cards that wrap to the
    /// available width.
    /// </summary>
    private static Control PosterSkeleton()
    {
        var grid = new WrapPanel();
        for (var index = 0; index < 24; index++)
        {
            var card = Ui.Stack(9, Block(158, 231, 8), Block(64, 10, 3), Block(122, 12, 3));
            card.Margin = new(6, 0, 18, 26);
            grid.Children.Add(card);
        }
        var page = Ui.Stack(22, Block(210, 30, 6), Ui.Row(12, Block(240, 46, 10), Block(280, 46, 10), Block(170, 46, 10)), grid);
        page.Margin = new(40, 28, 30, 0);
        return page;
    }

    /// <summary>
    /// This is an instance method because the backdrop height comes from HeroHeight. The text
    /// blocks sit at the bottom, over a gradient that darkens toward the lower edge.
    /// </summary>
    private Control DetailSkeleton()
    {
        var content = Ui.Stack(14, Block(360, 44, 8), Block(260, 14, 4), Block(520, 14, 4), Block(470, 14, 4),
            Ui.Row(10, Block(180, 48, 8), Block(120, 48, 8)));
        content.Margin = new(48, 0, 0, 44);
        content.VerticalAlignment = VerticalAlignment.Bottom;
        var backdrop = new Grid { Height = HeroHeight(), Children =
        {
            new Border { Background = Ui.Gradient(true, ("#0015151B", 0.15), ("#8015151B", 0.6), ("#B315151B", 1)) },
            content
        } };
        var body = Ui.Stack(12, Block(620, 14, 4), Block(540, 14, 4));
        body.Margin = new(48, 24, 48, 0);
        return Ui.Stack(0, backdrop, body);
    }

    /// <summary>
    /// Shows two wide blocks and nine icon-and-text rows in a left column, beside five full-width
    /// cards.
    /// </summary>
    private static Control LiveSkeleton()
    {
        var categories = Ui.Stack(10, Block(318, 46, 10), Block(318, 46, 10));
        for (var row = 0; row < 9; row++)
            categories.Children.Add(Ui.Row(12, Block(46, 46, 8), Ui.Stack(8, Block(170, 13, 3), Block(120, 10, 3))));
        var cards = Ui.Stack(12, Block(260, 26, 6));
        for (var card = 0; card < 5; card++) cards.Children.Add(new Border { Height = 72, CornerRadius = new(8), Background = Ui.SurfaceRaised });
        // The left column is fixed at 340 and the cards take the remaining width.
        Grid columns = new() { ColumnDefinitions = new("340,*"), Margin = new(32, 28, 32, 0) };
        columns.Children.Add(Ui.Stack(18, Block(150, 34, 6), categories));
        cards.Margin = new(0, 52, 0, 0);
        Grid.SetColumn(cards, 1);
        columns.Children.Add(cards);
        return columns;
    }

}
