/*
 * Builds the live TV guide page: a header of six half-hour time labels, a list of channel rows
 * rendered through a shared GuideScope, a pager that shifts the three-hour window, and a detail
 * pane that starts out previewing one channel. GuideScope carries the window bounds, the
 * now-fraction, the navigate and open callbacks and a one-minute timer, so row templates and
 * button handlers all read the same state. ShowLiveChannelAsync switches the route to live TV and
 * loads the chosen channel by id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one three-hour guide page; shiftMinutes moves the page, navigate(0) returns to the
    /// current time, navigate(±60) steps an hour and navigate(null) redraws in place.
    /// </summary>
    private Control LiveGuide(
        IReadOnlyList<CatalogItem> channels,
        int shiftMinutes,
        Action<int?> navigate,
        Func<CatalogItem, EpgEntry?, Task> open)
    {
        var now = DateTimeOffset.Now;
        var windowStart = GuideWindowStart(now, shiftMinutes);
        var windowEnd = windowStart.AddMinutes(180);
        // Position of the current time across the window as a share of 180 minutes; for a window
        // starting 20:00 and now 20:45 it is 45 / 180 = 0.25.
        double nowFraction = (now - windowStart).TotalMinutes / 180;

        var detail = new ContentControl { Name = "LiveGuideDetail" };
        // The timer is created here with a one-minute interval, and its Tick handler is attached
        // further down.
        var scope = new GuideScope
        {
            owner = this, open = open, detail = detail, windowStart = windowStart, windowEnd = windowEnd,
            nowFraction = nowFraction, navigate = navigate,
            minute = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) }
        };

        var layout = new Grid();
        // Six star columns of 30 minutes each span the 180-minute window, labelled start+0, +30 …
        // +150 in local time.
        for (int i = 0; i < 6; i++)
        {
            layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var clock = Ui.Text(windowStart.AddMinutes(i * 30).ToLocalTime().ToString("HH:mm"), 12, Ui.TextSecondary, FontWeight.SemiBold);
            clock.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(clock, i);
            layout.Children.Add(clock);
        }

        // GuideChannelColumn defines the header's columns; the channel caption sits in column 0
        // and the time labels in column 1.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(GuideChannelColumn),
            Height = 36
        };
        var headerCell = Ui.Text(L.T("SENDER", "CHANNELS"), 11, Ui.TextSecondary, FontWeight.Bold);
        headerCell.LetterSpacing = 1;
        headerCell.Margin = new Thickness(12, 0, 0, 0);
        headerGrid.Children.Add(headerCell);
        Grid.SetColumn(layout, 1);
        headerGrid.Children.Add(layout);

        // Recycling is off in the template, so scope.Channel builds a fresh row control for each
        // channel item.
        var rows = new ListBox
        {
            Name = "LiveGuideRows",
            ItemsSource = channels,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<CatalogItem>(scope.Channel, false)
        };
        rows.Classes.Add("guide-rows");

        var channelColumn = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        channelColumn.Children.Add(new Border
        {
            Child = headerGrid,
            BorderBrush = Ui.Hairline,
            BorderThickness = new Thickness(0, 0, 0, 1)
        });
        Grid.SetRow(rows, 1);
        channelColumn.Children.Add(rows);

        var earlier = Ui.Button(L.T("Früher", "Earlier"), "back", "glass", scope.Earlier);
        earlier.Name = "GuideEarlier";
        // Now is highlighted as primary only when the page shows the unshifted window.
        var reset = Ui.Button(L.T("Jetzt", "Now"), null, shiftMinutes == 0 ? "primary" : "glass", scope.Now);
        reset.Name = "GuideNow";
        var later = Ui.Button(L.T("Später", "Later"), "chevron-right", "glass", scope.Later);
        later.Name = "GuideLater";
        // Earlier and Later are disabled at the bounds of GuideShiftRange; with shiftMinutes 0 and
        // a minShift of 0, Earlier is off.
        var (minShift, maxShift) = GuideShiftRange(channels);
        earlier.IsEnabled = shiftMinutes > minShift;
        later.IsEnabled = shiftMinutes < maxShift;

        var rangeLabel = Ui.Text(
            $"{windowStart.ToLocalTime().ToString(L.T("dddd, d. MMMM · HH:mm", "dddd, MMMM d · HH:mm"), L.Culture)}" +
            $" – {windowEnd.ToLocalTime():HH:mm}",
            13,
            Ui.TextSecondary,
            FontWeight.SemiBold);
        rangeLabel.VerticalAlignment = VerticalAlignment.Center;
        var rangeBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        rangeBar.Children.Add(rangeLabel);
        var pager = Ui.Row(8, earlier, reset, later);
        Grid.SetColumn(pager, 1);
        rangeBar.Children.Add(pager);

        // Rows hold the detail pane (row 0 by default), the range bar and the channel column, in
        // that order.
        var timeline = new Grid
        {
            Name = "LiveTimeline",
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            RowSpacing = 14
        };
        timeline.Children.Add(detail);
        Grid.SetRow(rangeBar, 1);
        timeline.Children.Add(rangeBar);
        Grid.SetRow(channelColumn, 2);
        timeline.Children.Add(channelColumn);

        // With no channels, the detail pane shows a hint instead of a preview, and no entry is
        // opened.
        if (channels.Count == 0)
        {
            detail.Content = Ui.Text(L.T(
                "Keine Sender für die aktuelle Auswahl. Ändere Filter oder Suche in der Liste.",
                "No channels match the current selection. Change the filter or search in the list."), 14, Ui.TextSecondary);
        }
        else
        {
            // Prefers the channel whose guide was opened last and falls back to the first
            // channel; this cannot throw because the list is non-empty here.
            var previewRow = channels.FirstOrDefault(scope.IsChosen) ?? channels[0];
            // A fresh clock read picks the entry on air at this moment; if none is on air, Open
            // receives null.
            var previewClock = DateTimeOffset.Now;
            scope.Open(previewRow, GuideEntries(previewRow).FirstOrDefault(e => e.IsOnAir(previewClock)));
        }

        // Once a minute the page is rebuilt in place, which moves the now-marker.
        scope.minute.Tick += scope.OnMinute;
        // The attach and detach handlers are hooked to the returned root, so they follow the page
        // entering and leaving the visual tree.
        timeline.AttachedToVisualTree += scope.OnAttached;
        timeline.DetachedFromVisualTree += scope.OnDetached;
        return timeline;
    }

    private async Task ShowLiveChannelAsync(CatalogItem item)
    {
        // NextPage supplies the token passed to ShowLiveAsync; the route is set before
        // UpdateNavigation so the navigation reflects live TV while the live skeleton is shown.
        var ct = NextPage();
        _route = "Live TV";
        UpdateNavigation();
        Loading(L.T("Live TV wird geladen …", "Loading live TV …"), SkeletonLayout.Live);
        await ShowLiveAsync(ct, item.Id);
    }
}
