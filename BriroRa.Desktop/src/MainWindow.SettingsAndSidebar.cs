/*
 * Holds the main window's settings-page handlers, two small helper scopes for the taskbar jump
 * list and recent channels, and the sidebar's build and refresh logic. Most settings handlers save
 * a preference first and then rebuild the shell and settings view so the new value shows on
 * screen. While a save is pending they disable the control and re-enable it in a finally block.
 * The sidebar state collects labels and tooltips as entry buttons are built, puts route buttons
 * into the window's navigation map, and redraws the download badge from the download list.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class SettingsPageScope
    {
        private MainWindow Host => window;

        /// <summary>
        /// Returns without doing anything when nothing is selected or the selection already matches
        /// the stored preference, so picking the current language again does not rebuild. Otherwise
        /// it saves the preference, switches L, resets metadata loads, and starts the trends fetch
        /// in the background without awaiting it. The shell and settings are rebuilt after the
        /// switch.
        /// </summary>
        internal async Task ApplyLanguageAsync()
        {
            Category selected = language.SelectedItem as Category;
            if (selected == null || selected.Id == LanguagePreferences.Preference)
            {
                return;
            }
            // Disabling the box blocks a second change while the save is pending, and the finally
            // block re-enables it even if SetAsync throws.
            language.IsEnabled = false;
            try
            {
                await LanguagePreferences.SetAsync(selected.Id);
                L.SetLanguage(selected.Id);
                Host.ResetMetadataLoads();
                ObserveBackground(Host.EnsureTrendsAsync());
                Host.ShowShell();
                Host.ShowSettings();
            }
            finally
            {
                language.IsEnabled = true;
            }
        }

        internal async Task ApplyNavigationAsync()
        {
            Category category = navigation.SelectedItem as Category;
            // A selection counts as docked only when its Id is "dock". For example, Id "dock"
            // while Dock is already true gives true == true, so the method returns.
            if (category == null || (category.Id == "dock") == NavigationPreferences.Dock)
            {
                return;
            }
            navigation.IsEnabled = false;
            try
            {
                await NavigationPreferences.SetAsync(category.Id == "dock");
                Host.ShowShell();
                Host.ShowSettings();
            }
            finally
            {
                navigation.IsEnabled = true;
            }
        }

        internal async Task ApplyNewDesignAsync(bool on)
        {
            await NavigationPreferences.SetNewDesignAsync(on);
            // If the new design is switched on while the settings route is open, the window goes
            // to "Start" after the shell is rebuilt. In every case the settings view is shown
            // again at the end.
            if (on && Host._route == "Einstellungen")
            {
                Host.ShowShell();
                await Host.NavigateAsync("Start");
            }
            else
            {
                Host.ShowShell();
            }
            Host.ShowSettings();
        }

        internal void OnTextSizeChanged(object sender, SelectionChangedEventArgs args)
        {
            Category category;
            // changingTextSize guards against re-entry. Setting SelectedIndex in the finally block
            // raises SelectionChanged again, and the flag makes that nested call do nothing.
            if (!changingTextSize && (category = textSize.SelectedItem as Category) != null)
            {
                bool enabled = category.Id == "large";
                if (enabled != profile.Data.LargeProgramText)
                {
                    Host.Run(async delegate
                    {
                        changingTextSize = true;
                        textSize.IsEnabled = false;
                        try
                        {
                            await profile.SetLargeProgramTextAsync(enabled);
                            // The preview uses 18 for large text and 14 otherwise.
                            textPreview.FontSize = (enabled ? 18 : 14);
                        }
                        finally
                        {
                            // Puts the box back in line with the stored value, index 1 for large
                            // and 0 for normal, whatever the save did.
                            textSize.SelectedIndex = (profile.Data.LargeProgramText ? 1 : 0);
                            textSize.IsEnabled = true;
                            changingTextSize = false;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Acts only when the PIN dialog reports success. If adult content is not unlocked after
        /// the action and a player exists, its playback is closed before settings is redrawn.
        /// </summary>
        internal async Task RunPinActionAsync(PinAction action)
        {
            if (await Host.ShowPinDialogAsync(action))
            {
                if (Host._player != null && !profile.AdultContentUnlocked)
                {
                    await Host._player.ClosePlaybackAsync();
                }
                Host.ShowSettings();
            }
        }

        internal Task RevealDownloadFolderAsync()
        {
            Host.RevealFile(downloadFolder);
            return Task.CompletedTask;
        }

        internal Task OpenDownloadsAsync()
        {
            return Host.NavigateAsync("Downloads");
        }

        internal Task SetUpPinAsync()
        {
            return RunPinActionAsync(PinAction.Setup);
        }

        /// <summary>
        /// Closes any player's playback without checking the unlock state, unlike
        /// RunPinActionAsync.
        /// </summary>
        internal async Task LockAdultContentAsync()
        {
            profile.LockAdultContent();
            if (Host._player != null)
            {
                await Host._player.ClosePlaybackAsync();
            }
            Host.ShowSettings();
        }

        internal Task UnlockWithPinAsync()
        {
            return RunPinActionAsync(PinAction.Unlock);
        }

        internal Task ChangePinAsync()
        {
            return RunPinActionAsync(PinAction.Change);
        }

        internal Task RemovePinAsync()
        {
            return RunPinActionAsync(PinAction.Remove);
        }

        internal void OpenWebsite()
        {
            Host.OpenUrl("https://player-home.example");
        }

        internal void OnCrashReportsChanged(object sender, SelectionChangedEventArgs args)
        {
            // Index 0 means reports are sent. The handler skips when nothing is selected (-1) or
            // the choice already equals the preference. For example, index 1 while
            // SendCrashReports is true gives false == true, which is false, so it stores false and
            // saves.
            if (!(crashReports.SelectedIndex < 0 || crashReports.SelectedIndex == 0 == Host._managementPrefs.SendCrashReports))
            {
                Host._managementPrefs.SendCrashReports = crashReports.SelectedIndex == 0;
                try
                {
                    Host._managementPrefs.Save(Host.ManagementPreferencesPath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Diagnostics.Record("crash-reports-save", ex);
                }
            }
        }

        internal void OpenTmdbWebsite()
        {
            Host.OpenUrl("https://www.themoviedb.org/");
        }
    }

    /// <summary>
    /// Carries the window, the content to publish and removedFile into the jump-list filter and
    /// publish steps.
    /// </summary>
    private sealed class JumpListScope
    {
        public MainWindow owner;
        public JumpListContent content;
        public string removedFile;

        public JumpListScope()
        {
        }

        /// <summary>
        /// An item is listable when its Kind has a category in the window and it is not adult
        /// content.
        /// </summary>
        internal bool IsListable(CatalogItem item)
        {
            return owner._categories.ContainsKey(item.Kind) && !owner.IsAdultContent(item);
        }

        /// <summary>
        /// Publishes content together with removedFile through TaskbarJumpList.
        /// </summary>
        internal Task PublishAfter(Task a)
        {
            return TaskbarJumpList.PublishAsync(content, removedFile);
        }
    }

    private sealed class RecentChannelFilter
    {
        /// <summary>
        /// Keys of recent channels. It must be assigned before IsRecent is called.
        /// </summary>
        public HashSet<string> recent;

        public RecentChannelFilter()
        {
        }

        internal bool IsRecent(CatalogItem i)
        {
            return recent.Contains(i.Key);
        }
    }

    private sealed partial class SidebarState
    {
        /// <summary>
        /// Receives every label and trailing control that EntryButton creates.
        /// </summary>
        public List<Control> labels;
        public MainWindow owner;
        /// <summary>
        /// Pairs each entry button with its text as EntryButton builds it.
        /// </summary>
        public List<(Button, string)> tips;
        public TextBlock transfer;
        public Ellipse dot;
        public Border bar;
        public bool narrow;
        public TextBlock caption;
        public Border captionRule;
        public Image logo;
        public Border mark;
        public Button brand;
        public StackPanel tools;
        public TextBlock toggleLabel;
        public Button toggle;
        public Func<Task> dbi;
        public Func<Task> dbj;
        /// <summary>
        /// Caches the delegate that ToggleCollapsed passes to Run.
        /// </summary>
        public Func<Task> toggleCollapsed;

        public SidebarState()
        {
        }

        /// <summary>
        /// Builds a three-column grid: the icon in a 22×22 panel, the trimmed label, and the
        /// optional trailing control in the last column. The accessible name and the tooltip text
        /// both come from text.
        /// </summary>
        internal Button EntryButton(string name, string icon, string text, Action action, string route = null, Control trailing = null)
        {
            Control content = Ui.Icon(icon, null, 20.0);
            // Clears the stroke set by the icon factory so the sidebar styles added by StyleItemText can
            // colour the icon path.
            content.ClearValue(Shape.StrokeProperty);
            Panel iconHost = new Panel
            {
                Width = 22,
                Height = 22,
                Children = { content }
            };
            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 14.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(14.0, 0.0, 0.0, 0.0)
            };
            labels.Add(label);
            Grid layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { iconHost, label }
            };
            Grid.SetColumn(label, 1);
            if (trailing != null)
            {
                Grid.SetColumn(trailing, 2);
                layout.Children.Add(trailing);
                labels.Add(trailing);
            }
            Button button = new Button
            {
                Name = name,
                Content = layout,
                Height = 44.0,
                MinHeight = 44.0,
                Padding = new Thickness(17.0, 0.0, 14.0, 0.0),
                CornerRadius = new CornerRadius(12.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.Classes.Add("side-item");
            AutomationProperties.SetName(button, text);
            button.Click += delegate
            {
                action();
            };
            if (route != null)
            {
                // The indexer overwrites any button already registered for the same route.
                owner._navigation[route] = button;
            }
            tips.Add((button, text));
            return button;
        }

        internal void OnBrandClick(object sender, RoutedEventArgs args)
        {
            owner.Run(GoHomeAsync);
        }

        internal Task GoHomeAsync()
        {
            return owner.NavigateAsync("Start");
        }

        internal void OpenSearch()
        {
            // When search is already open, it focuses the first effectively visible text box in
            // the body and selects its text. If there is no such box, or another route is active,
            // it starts a search with an empty query.
            if (owner._route == "Suche")
            {
                TextBox textBox = owner._body.GetVisualDescendants().OfType<TextBox>().FirstOrDefault((TextBox t) => t.IsEffectivelyVisible);
                if (textBox != null)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                    return;
                }
            }
            owner.Run(StartSearchAsync);
        }

        internal Task StartSearchAsync()
        {
            return owner.SearchAsync("", false);
        }

        internal void OnDockSearch(bool open)
        {
            if (open)
            {
                OpenSearch();
            }
        }

        internal void RefreshCatalog()
        {
            owner.Run(owner.RefreshCatalogAsync);
        }

        internal void OpenDownloads()
        {
            owner.Run(OpenDownloadsAsync);
        }

        internal Task OpenDownloadsAsync()
        {
            return owner.NavigateAsync("Downloads");
        }

        internal void UpdateDownloadBadge()
        {
            // A missing download manager is treated as an empty list, which hides both the
            // percentage and the dot.
            IReadOnlyList<DownloadEntry> entries = owner._downloads?.Entries ?? [];
            DownloadEntry entry = entries.FirstOrDefault((DownloadEntry e) => e.Status == DownloadStatus.Downloading);
            bool anyFailed = entries.Any((DownloadEntry e) => e.Status == DownloadStatus.Failed);
            bool anyPaused = entries.Any((DownloadEntry e) => e.Status == DownloadStatus.Paused);
            // Shows the first entry that is downloading. For example, a Fraction of 0.427 becomes
            // 42.7, rounds to 43, and is formatted with L.Culture as "43 %".
            transfer.Text = ((entry != null) ? (Math.Round(entry.Fraction * 100.0).ToString(L.Culture) + " %") : "");
            // The percentage is hidden in the narrow sidebar, while the dot can still show.
            transfer.IsVisible = entry != null && !owner.IsSidebarNarrow();
            dot.IsVisible = entry != null || anyFailed || anyPaused;
            // Colour priority is failed, then paused, then the action colour for an active
            // download.
            dot.Fill = ((!anyFailed) ? (anyPaused ? DownloadPaused : Ui.Action) : DownloadFailed);
        }

        internal void ToggleSettings()
        {
            // An open settings overlay closes; otherwise settings is shown.
            if (owner._settingsOverlay != null)
            {
                owner.CloseSettingsOverlay();
            }
            else
            {
                owner.ShowSettings();
            }
        }

        internal void ToggleCollapsed()
        {
            // The delegate is created once and cached in toggleCollapsed.
            owner.Run(toggleCollapsed ?? (toggleCollapsed = ToggleCollapsedAsync));
        }

        /// <summary>
        /// Adds two styles to the bar for the items the selector picks. TextBlock descendants get
        /// the colour and weight, and Path descendants get the colour as stroke. The stroke style
        /// takes effect only because EntryButton cleared the icon's local stroke.
        /// </summary>
        internal void StyleItemText(Func<Selector, Selector> selector, IBrush color, FontWeight weight)
        {
            bar.Styles.Add(new Style((Selector s) => selector(s).Descendant().OfType<TextBlock>())
            {
                Setters = 
                {
                    new Setter(TextBlock.ForegroundProperty, color),
                    new Setter(TextBlock.FontWeightProperty, weight)
                }
            });
            bar.Styles.Add(new Style((Selector s) => selector(s).Descendant().OfType<Avalonia.Controls.Shapes.Path>())
            {
                Setters = { new Setter(Avalonia.Controls.Shapes.Shape.StrokeProperty, color) }
            });
        }

        /// <summary>
        /// Flips the stored collapsed flag, then invokes the window's _applySidebar callback if one
        /// is set, so the layout follows the saved value.
        /// </summary>
        internal async Task ToggleCollapsedAsync()
        {
            await NavigationPreferences.SetSidebarCollapsedAsync(!NavigationPreferences.SidebarCollapsed);
            owner._applySidebar?.Invoke();
        }
    }
}
