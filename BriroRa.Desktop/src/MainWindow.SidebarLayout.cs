/*
 * Lays out the sidebar for its current width mode and keeps it in step with the window. Apply
 * takes the narrow decision from the owner, sets the bar width, and shows labels, caption, logo
 * and expiry status only when wide, moving full names into tooltips when narrow. Attaching applies
 * once and subscribes to window size changes, which re-apply only when the decision flips;
 * detaching unsubscribes. RouteAction binds a route to the sidebar's owner so a button can start
 * navigation through Run.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class SidebarState
    {
        internal void Apply()
        {
            // Stored so OnWindowSizeChanged can compare against it and skip re-layout while the
            // mode stays the same.
            narrow = owner.IsSidebarNarrow();
            bar.Width = narrow ? SidebarNarrow : SidebarWide;
            foreach (var c in labels)
                c.IsVisible = !narrow && (c != transfer || transfer.Text?.Length > 0);
            caption.IsVisible = !narrow;
            captionRule.IsVisible = narrow;
            logo.IsVisible = !narrow;
            mark.IsVisible = narrow;
            brand.HorizontalAlignment = narrow ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            brand.Margin = new Thickness(narrow ? 0 : 6, 0, 0, 0);
            if (owner._accountExpiryStatus != null)
                owner._accountExpiryStatus.IsVisible = !narrow;
            if (owner._linePill != null)
                owner._linePill.Padding = new Thickness(9, 0, 10, 0);
            // Narrow mode hides button labels, so each full name becomes the tooltip; wide mode
            // clears it.
            foreach (var (button, full) in tips)
                ToolTip.SetTip(button, narrow ? full : null);
            // The second child of tools gets the refresh tooltip in both modes.
            ToolTip.SetTip(tools.Children[1], L.T("Senderliste aktualisieren", "Refresh channel list"));

            var toggleText = NavigationPreferences.SidebarCollapsed
                ? L.T("Seitenleiste ausklappen", "Expand sidebar")
                : L.T("Seitenleiste einklappen", "Collapse sidebar");
            toggleLabel.Text = NavigationPreferences.SidebarCollapsed
                ? L.T("Ausklappen", "Expand")
                : L.T("Einklappen", "Collapse");
            Avalonia.Automation.AutomationProperties.SetName(toggle, toggleText);
            ToolTip.SetTip(toggle, narrow ? toggleText : null);
            // On a window narrower than SidebarAutoNarrowBelow the toggle works only while the
            // collapsed preference is set, so it can still be cleared.
            toggle.IsEnabled = owner.Bounds.Width >= SidebarAutoNarrowBelow
                || NavigationPreferences.SidebarCollapsed;
        }

        internal void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (owner.IsSidebarNarrow() != narrow)
                Apply();
        }

        internal void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            Apply();
            // Paired with OnDetached so the window stops calling into this state once the sidebar
            // leaves the tree.
            owner.SizeChanged += OnWindowSizeChanged;
        }

        internal void OnDetached(object sender, VisualTreeAttachmentEventArgs e) => owner.SizeChanged -= OnWindowSizeChanged;
    }

    private sealed class RouteAction
    {
        public string route;
        public SidebarState sidebar;

        internal void Open() => sidebar.owner.Run(NavigateAsync);

        internal Task NavigateAsync() => sidebar.owner.NavigateAsync(route);
    }
}
