/*
 * Builds and drives several pieces of the main window: download rows with per-status actions, a
 * settings overlay with tabs, an animated on/off switch, and a rotating hero billboard. Each piece
 * is a small scope object whose fields are filled by its creator and whose methods are wired as
 * event handlers or callbacks, so state such as the current tab, the busy flag or the slide index
 * lives in that object. Long-running work goes through the window's Run helper. The billboard
 * follows an attach/detach lifecycle: attaching creates a cancellation source, subscribes to
 * detail updates and starts the timer, and detaching undoes each of these.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

using BriroRa.Core;
using Avalonia.Media.Immutable;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class DownloadsScope
    {
        /// <summary>
        /// Builds one download row from a thumbnail, text and status-dependent action buttons. It
        /// also records the row's UpdateProgress in the progress map under the entry id, so a later
        /// row built for the same id replaces the earlier callback.
        /// </summary>
        internal Control BuildRow(DownloadEntry entry)
        {
            MainWindow.DownloadRowScope row = new MainWindow.DownloadRowScope();
            row.downloads = this;
            row.entry = entry;
            Grid grid = new Grid();
            grid.Width = 54.0;
            grid.Height = 72.0;
            grid.ClipToBounds = true;
            grid.Background = Ui.SurfaceRaised;
            string? image = row.entry.Episode?.Image;
            // The episode image is used only when it is non-empty and the item has no poster.
            // Otherwise the item poster is shown, even if it is empty.
            grid.Children.Add(this.owner.MediaPreview(row.entry.Item, (image != null && image.Length > 0 && row.entry.Item.Poster.Length == 0) ? image : row.entry.Item.Poster, 120, Stretch.UniformToFill, true));
            Border border = new Border();
            border.Child = grid;
            border.CornerRadius = new CornerRadius(8.0);
            border.ClipToBounds = true;
            TextBlock title = Ui.Text(row.entry.Item.DisplayName, 16.0, Ui.TextPrimary, FontWeight.SemiBold);
            Episode? episode = row.entry.Episode;
            // For an episode the subtitle is its code plus title. Otherwise it is the kind label,
            // followed by " · year" only when a year is present.
            TextBlock subtitle = Ui.Text((episode != null) ? (MainWindow.EpisodeCode(episode) + " · " + episode.Title) : (row.entry.Item.KindLabel + ((row.entry.Item.Year.Length > 0) ? " · " + row.entry.Item.Year : "")), 13.0, Ui.TextSecondary, null);
            subtitle.MaxLines = 1;
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
            row.status = Ui.Text(MainWindow.TransferText(row.entry), 12.0, (row.entry.Status == DownloadStatus.Failed) ? MainWindow.DownloadFailed : Ui.TextSecondary, null);
            // A paused entry draws its rail in the tertiary text brush. Other states pass null to
            // ProgressRail.Create.
            row.bar = ProgressRail.Create(row.entry.Fraction, 4.0, (row.entry.Status == DownloadStatus.Paused) ? Ui.TextTertiary : null);
            // A completed download hides its progress rail, so only its status text remains.
            row.bar.IsVisible = row.entry.Status != DownloadStatus.Completed;
            // This runs once here so the bar and text match the entry before any later progress
            // callback arrives.
            row.UpdateProgress(row.entry);
            progress[row.entry.Id] = row.UpdateProgress;
            StackPanel text = Ui.Stack(6.0, title, subtitle, row.bar, row.status);
            text.VerticalAlignment = VerticalAlignment.Center;
            StackPanel actions = Ui.Row(6.0);
            actions.VerticalAlignment = VerticalAlignment.Center;
            row.id = row.entry.Id;
            switch (row.entry.Status)
            {
                case DownloadStatus.Completed:
                    actions.Children.Add(MainWindow.RowAction("play", L.T("Abspielen", "Play"), "primary", row.Play, "PlayDownload"));
                    actions.Children.Add(MainWindow.RowAction("folder", L.T("Im Ordner zeigen", "Show in folder"), null, row.Reveal, "RevealDownload"));
                    actions.Children.Add(MainWindow.RowAction("remove", L.T("Download löschen", "Delete download"), null, row.Delete, "DeleteDownload"));
                    break;
                case DownloadStatus.Queued:
                case DownloadStatus.Downloading:
                    actions.Children.Add(MainWindow.RowAction("pause", L.T("Pausieren", "Pause"), null, row.Pause, "PauseDownload"));
                    actions.Children.Add(MainWindow.RowAction("close", L.T("Download abbrechen", "Cancel download"), null, row.Cancel, "CancelDownload"));
                    break;
                // Paused, failed and any other non-active states share this branch. Failed entries
                // get a Retry label with a refresh icon, and the rest get Resume with a play icon.
                // Both call Resume.
                default:
                    actions.Children.Add(MainWindow.RowAction((row.entry.Status == DownloadStatus.Failed) ? "refresh" : "play", (row.entry.Status == DownloadStatus.Failed) ? L.T("Erneut versuchen", "Retry") : L.T("Fortsetzen", "Resume"), null, row.Resume, "ResumeDownload"));
                    actions.Children.Add(MainWindow.RowAction("close", L.T("Download abbrechen", "Cancel download"), null, row.Abort, "CancelDownload"));
                    break;
            }
            Grid columns = new Grid();
            columns.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            columns.ColumnSpacing = 18.0;
            columns.Children.Add(border);
            Grid.SetColumn(text, 1);
            columns.Children.Add(text);
            Grid.SetColumn(actions, 2);
            columns.Children.Add(actions);
            Border border3 = new Border();
            border3.Child = columns;
            border3.Padding = new Thickness(12.0);
            border3.CornerRadius = new CornerRadius(14.0);
            border3.Background = Ui.Surface;
            border3.Classes.Add("download-row");
            // The element name carries the current status, for example "Download_Paused", so each
            // row can be found by its state.
            border3.Name = "Download_" + row.entry.Status;
            return border3;
        }
    }

    /// <summary>
    /// Backs a single button that pauses everything while any download is pending and resumes
    /// otherwise.
    /// </summary>
    private sealed class DownloadsToggleScope
    {
        /// <summary>
        /// Set by the creator when the button is built. It decides which direction the next click
        /// goes.
        /// </summary>
        public bool anyPending;

        public MainWindow.DownloadsScope downloads;

        internal Task ToggleAllAsync()
        {
            if (this.anyPending)
            {
                // When no download manager exists, the pause is skipped and the task still
                // completes.
                this.downloads.owner._downloads?.PauseAll();
                return Task.CompletedTask;
            }
            return this.downloads.owner.ResumeDownloadsAsync();
        }
    }

    /// <summary>
    /// Per-row state captured by the action buttons and by the progress callback registered in
    /// BuildRow.
    /// </summary>
    private sealed class DownloadRowScope
    {
        public Grid bar;

        public TextBlock status;

        public DownloadEntry entry;

        /// <summary>
        /// Copied from the entry id in BuildRow before the action buttons are created, since Pause,
        /// Resume, Cancel and Abort address the manager by this id.
        /// </summary>
        public string id;

        public MainWindow.DownloadsScope downloads;

        public Func<Task> playTask;

        public Func<Task> deleteTask;

        public Func<Task> cancelTask;

        public Func<Task> abortTask;

        /// <summary>
        /// Called with the latest entry snapshot. Only the bar fraction and the transfer text
        /// change here; the action buttons stay as built for the original status.
        /// </summary>
        internal void UpdateProgress(DownloadEntry current)
        {
            ProgressRail.Set(this.bar, current.Fraction);
            this.status.Text = MainWindow.TransferText(current);
        }

        internal void Play()
        {
            // Playback starts from the profile's saved resume position for this entry key. When
            // there is no profile, it falls back to 0.
            this.downloads.owner.Run(() => this.downloads.owner.PlayAsync(this.entry.Item, null, this.entry.Episode, this.downloads.owner.LocalPlayback(this.entry.Item, this.entry.Episode, this.downloads.owner._profile?.Resume(this.entry.Key) ?? 0L)));
        }

        internal void Reveal()
        {
            this.downloads.owner.RevealFile(this.entry.FilePath);
        }

        internal void Delete()
        {
            this.downloads.owner.Run(() => this.downloads.owner.DeleteDownloadAsync(this.entry));
        }

        internal void Pause()
        {
            this.downloads.owner._downloads?.Pause(this.id);
        }

        /// <summary>
        /// The removal delegate is created on first use and cached in cancelTask, so later clicks
        /// reuse it. RemoveAsync is called with true, and a missing manager yields a completed
        /// task.
        /// </summary>
        internal void Cancel()
        {
            Func<Task> func;
            if ((func = this.cancelTask) == null)
            {
                func = (this.cancelTask = (() => this.downloads.owner._downloads?.RemoveAsync(this.id, true) ?? Task.CompletedTask));
            }
            this.downloads.owner.Run(func);
        }

        internal void Resume()
        {
            // While the connection is limited and the player is streaming, the download is not
            // resumed here. The user only gets a notice.
            if (this.downloads.owner.ConnectionLimited && this.downloads.owner._player?.IsStreaming == true)
            {
                this.downloads.owner.Notify(L.T("Der Download startet, sobald die Wiedergabe endet.", "The download starts once playback ends."));
                return;
            }
            this.downloads.owner._downloads?.Resume(this.id);
        }

        /// <summary>
        /// Same removal as Cancel, with a separate cached delegate. This one is wired to the cancel
        /// button of paused or failed rows.
        /// </summary>
        internal void Abort()
        {
            Func<Task> func;
            if ((func = this.abortTask) == null)
            {
                func = (this.abortTask = (() => this.downloads.owner._downloads?.RemoveAsync(this.id, true) ?? Task.CompletedTask));
            }
            this.downloads.owner.Run(func);
        }
    }

    /// <summary>
    /// Holds the pieces of the settings overlay that tab switching, shade clicks and resizing need
    /// to reach.
    /// </summary>
    private sealed class SettingsOverlayScope
    {
        public MainWindow window;

        /// <summary>
        /// Pairs each tab id with its button, so SelectTab can toggle the "selected" class.
        /// </summary>
        public List<ValueTuple<string, Button>> buttons;

        /// <summary>
        /// Pairs each tab id with its content section. The section whose id matches the current tab
        /// is the only visible one.
        /// </summary>
        public IReadOnlyList<ValueTuple<string, Control>> sections;

        public StackPanel content;

        public Border shade;

        public Border edge;

        public Grid panel;

        public Grid root;

        /// <summary>
        /// Builds the selector for tab buttons. HoverSelector and callers of AddTextStyle extend
        /// it.
        /// </summary>
        public Func<Selector, Selector> tab;

        internal bool IsCurrentTab((string id, string title, string detail) t)
        {
            return t.id == this.window._settingsTab;
        }

        /// <summary>
        /// Stores the tab on the window, updates the button highlight and section visibility, then
        /// replays the enter animation on the content panel.
        /// </summary>
        internal void SelectTab(string id)
        {
            this.window._settingsTab = id;
            foreach (ValueTuple<string, Button> tuple in this.buttons)
            {
                string item = tuple.Item1;
                tuple.Item2.Classes.Set("selected", item == id);
            }
            for (int i = 0; i < this.sections.Count; i++)
            {
                this.sections[i].Item2.IsVisible = this.sections[i].Item1 == id;
            }
            Motion.Enter(this.content);
        }

        /// <summary>
        /// Closes only when the press lands on the shade itself. A press inside the panel has a
        /// different source and passes through.
        /// </summary>
        internal void OnShadePressed(object? sender, PointerPressedEventArgs e)
        {
            if (ReferenceEquals(e.Source, this.shade))
            {
                e.Handled = true;
                this.window.CloseSettingsOverlay();
            }
        }

        internal void OnRootSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Width is 62% of the root, clamped between min(660, root width) and 900. At 1000 px,
            // 620 rises to 660. At 1600 px, 992 falls to 900. At 500 px, the floor becomes 500, so
            // the panel fills the root. The floor never exceeds 660, so it stays below the 900
            // ceiling.
            double width = (this.panel.Width = Math.Clamp(this.root.Bounds.Width * 0.62, Math.Min(660.0, this.root.Bounds.Width), 900.0));
            // The edge border is kept at the same width as the panel.
            this.edge.Width = width;
        }

        internal Selector HoverSelector(Selector s)
        {
            return this.tab.Invoke(s).Class(":pointerover");
        }

        /// <summary>
        /// Adds a style on the overlay root that colors and weights every TextBlock under controls
        /// matched by the given selector.
        /// </summary>
        internal void AddTextStyle(Func<Selector, Selector> selector, IBrush color, FontWeight weight)
        {
            Style style = new Style(s => selector(s!).Descendant().OfType<TextBlock>());
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, color));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, weight));
            this.root.Styles.Add(style);
        }
    }

    private sealed class SettingsTabScope
    {
        public string id;

        public MainWindow.SettingsOverlayScope overlay;

        internal void OnTabClick(object? sender, RoutedEventArgs e)
        {
            this.overlay.SelectTab(this.id);
        }
    }

    /// <summary>
    /// Animated switch: a ToggleButton whose checked state is drawn by a track and a sliding knob.
    /// </summary>
    private sealed class SwitchScope
    {
        public ToggleButton toggle;

        public Border track;

        public Border knob;

        /// <summary>
        /// True while a change is being applied. A toggle raised during that time, including the
        /// revert after a failure, only redraws.
        /// </summary>
        public bool busy;

        public MainWindow window;

        public Func<bool, Task> changed;

        internal void Render()
        {
            // A null IsChecked counts as off.
            bool on = this.toggle.IsChecked == true;
            this.track.Background = on ? Accent.Fill(1.0) : Brush.Parse("#2EFFFFFF");
            this.track.BorderBrush = on ? new SolidColorBrush(Accent.With(Accent.Light, 0.5), 1.0) : Brush.Parse("#1FFFFFFF");
            this.track.BoxShadow = on ? Accent.Glow(0.55, 14.0, 2.0) : default(BoxShadows);
            // When on, the knob moves 20px to the right; "none" returns it to the start.
            this.knob.RenderTransform = TransformOperations.Parse(on ? "translateX(20px)" : "none");
        }

        /// <summary>
        /// Redraws first, so the visual always follows IsChecked, and then starts an async apply
        /// unless one is already running.
        /// </summary>
        internal void OnToggled(object? sender, RoutedEventArgs e)
        {
            this.Render();
            if (this.busy)
            {
                return;
            }
            MainWindow.SwitchChangeScope change = new MainWindow.SwitchChangeScope();
            change.owner = this;
            change.value = this.toggle.IsChecked == true;
            this.window.Run(change.ApplyAsync);
        }
    }

    /// <summary>
    /// Carries one requested value into the async change handler.
    /// </summary>
    private sealed class SwitchChangeScope
    {
        public bool value;

        public MainWindow.SwitchScope owner;

        internal async Task ApplyAsync()
        {
            this.owner.busy = true;
            // Disabling the toggle keeps the user from flipping it again while the handler runs.
            this.owner.toggle.IsEnabled = false;
            try
            {
                await this.owner.changed(this.value);
            }
            catch
            {
                // On failure the checked state is reverted. Because busy is still true here, the
                // resulting OnToggled only redraws and does not start another apply. The exception
                // is then rethrown to Run.
                this.owner.toggle.IsChecked = !this.value;
                throw;
            }
            finally
            {
                this.owner.busy = false;
                this.owner.toggle.IsEnabled = true;
            }
        }
    }

    private sealed partial class BillboardScope
    {
        /// <summary>
        /// Hosts the current slide's copy. Its Content is measured by CopyHeight and replaced by
        /// RenderCopy.
        /// </summary>
        public ContentControl copyHost;

        public LayoutTransformControl scaledCopy;

        public MainWindow window;

        /// <summary>
        /// Supplies the height needed below the hero. HeroHeight passes it to BillboardHeight
        /// together with the copy height.
        /// </summary>
        public Func<double> below;

        public StackPanel dots;

        public MainWindow.BillboardSlide[] slides;

        /// <summary>
        /// Index into slides of the slide currently shown. AdvanceToAsync changes it only after the
        /// new artwork is displayed.
        /// </summary>
        public int index;

        /// <summary>
        /// The details and logo used for the last render. RefreshCopy compares against them to
        /// avoid rebuilding copy that has not changed.
        /// </summary>
        public TitleDetails rendered;

        public string renderedLogo;

        public Action fit;

        public Func<bool> isCurrent;

        public Grid hero;

        /// <summary>
        /// Time counted toward the next automatic advance. It grows only on ticks where CanAdvance
        /// holds.
        /// </summary>
        public TimeSpan elapsed;

        /// <summary>
        /// Fill bars for the progress dots. Only the one at the current index gets a width.
        /// </summary>
        public List<Border> fills;

        /// <summary>
        /// Created anew on every attach and cancelled and disposed on detach, so pending loads stop
        /// once the billboard leaves the tree.
        /// </summary>
        public CancellationTokenSource lifetime;

        /// <summary>
        /// Set while AdvanceToAsync runs, so ticks and clicks cannot start a second transition.
        /// </summary>
        public bool busy;

        public bool attached;

        public HeroBackdrop art;

        public DispatcherTimer timer;

        /// <summary>
        /// Measures the copy at the fixed copy width with unlimited height, scales it by the
        /// window's content scale and adds the scaled host's vertical margins. It returns 0 when
        /// there is no copy control.
        /// </summary>
        internal double CopyHeight()
        {
            if (!(this.copyHost.Content is Control control))
            {
                return 0.0;
            }
            control.Measure(new Size(MainWindow.HeroCopyWidth, double.PositiveInfinity));
            return this.scaledCopy.Margin.Top + this.scaledCopy.Margin.Bottom + control.DesiredSize.Height * this.window.ContentScale;
        }

        internal double HeroHeight()
        {
            return this.window.BillboardHeight(this.below.Invoke(), this.CopyHeight());
        }

        internal void PlaceDots()
        {
            // The bottom margin is 52 + WallTilt × scale − 12, with a floor of 26. The dots
            // therefore move up as the tilt or scale grows.
            this.dots.Margin = new Thickness(0.0, 0.0, 45.0, Math.Max(26.0, 52.0 + MainWindow.WallTilt * this.window.ContentScale - 12.0));
        }

        internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            this.PlaceDots();
        }

        /// <summary>
        /// Rebuilds the copy for the current slide from cached details when available, falling back
        /// to the slide's own item. It remembers what it used so RefreshCopy can detect changes.
        /// </summary>
        internal void RenderCopy(bool animate)
        {
            MainWindow.BillboardSlide slide = this.slides[this.index];
            this.rendered = this.window._details.GetValueOrDefault(slide.Item.Key);
            this.renderedLogo = this.window.TitleLogo(slide.Item, this.rendered);
            Control control = this.window.HeroCopy(this.rendered?.Item ?? slide.Item, this.rendered, false, slide.Eyebrow);
            if (animate && Motion.Enabled)
            {
                // For the fade, opacity starts at 0 with a transition attached. Setting it to 1
                // from a Render-priority post, after the control has become the host's content,
                // lets the transition play.
                control.Opacity = 0.0;
                control.Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(520.0),
                        Easing = new SplineEasing(0.23, 1.0, 0.32, 1.0)
                    }
                };
                Dispatcher.UIThread.Post(delegate
                {
                    control.Opacity = 1.0;
                }, DispatcherPriority.Render);
            }
            this.copyHost.Content = control;
            // Refits after the swap, since the new copy may have a different height.
            this.fit.Invoke();
        }

        internal void RefreshCopy()
        {
            // Copy is left alone while the hero is not current or holds keyboard focus, since
            // rebuilding it would replace the focused control.
            if (!this.isCurrent.Invoke() || this.hero.IsKeyboardFocusWithin)
            {
                return;
            }
            TitleDetails details = this.window._details.GetValueOrDefault(this.slides[this.index].Item.Key);
            if (!ReferenceEquals(details, this.rendered) || this.window.TitleLogo(this.slides[this.index].Item, details) != this.renderedLogo)
            {
                this.RenderCopy(false);
            }
        }

        internal IBrush DotBrush(int position, bool hovered)
        {
            // Hovered dots get 0.7 opacity, the active dot 0.3 and the others 0.35.
            return new SolidColorBrush(CardStyle.ColorOf(Ui.Action), hovered ? 0.7 : ((position == this.index) ? 0.3 : 0.35));
        }

        internal void UpdateFills()
        {
            // Progress is elapsed time divided by the interval, clamped to 0–1. With fewer than
            // two slides it is always full. At half the interval the active fill is 22 of its 44
            // px.
            double fraction = ((this.slides.Length < 2) ? 1.0 : Math.Clamp(this.elapsed / MainWindow.BillboardInterval, 0.0, 1.0));
            for (int i = 0; i < this.fills.Count; i++)
            {
                this.fills[i].Width = ((i == this.index) ? (44.0 * fraction) : 0.0);
            }
        }

        internal void ResetProgress()
        {
            this.elapsed = TimeSpan.Zero;
            this.UpdateFills();
        }

        internal void UpdateDots()
        {
            for (int i = 0; i < this.dots.Children.Count; i++)
            {
                Button button = (Button)this.dots.Children[i];
                button.Classes.Set("active", i == this.index);
                Border border = (Border)button.Content!;
                border.Width = ((i == this.index) ? 44.0 : 22.0);
                border.Background = this.DotBrush(i, button.IsPointerOver);
            }
        }

        /// <summary>
        /// Warms the image cache for the next slide's artwork and logo so the following advance can
        /// show them quickly. Any failure other than running out of memory is swallowed.
        /// </summary>
        internal async Task PrefetchNextAsync()
        {
            if (this.slides.Length < 2)
            {
                return;
            }
            try
            {
                MainWindow.BillboardSlide next = this.slides[(this.index + 1) % this.slides.Length];
                string artwork = await this.LoadArtworkAsync(next);
                string logo = await this.LoadLogoAsync(next);
                foreach (string url in new string[] { artwork, logo })
                {
                    if (url.Length != 0)
                    {
                        await RemoteImage.PrefetchAsync(url, this.lifetime.Token);
                    }
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
            }
        }

        /// <summary>
        /// Moves to target, or to the next slide after it that has loadable artwork. It tries at
        /// most Length − 1 candidates, wraps around and skips the current index. With 4 slides,
        /// index 1 and target 2, it tries 2, 3 and 0. A slide whose artwork URL is empty or fails
        /// to show is skipped.
        /// </summary>
        internal async Task AdvanceToAsync(int target)
        {
            if (this.busy || !this.attached || target == this.index)
            {
                return;
            }
            this.busy = true;
            CancellationToken ct = this.lifetime.Token;
            try
            {
                int attempt = 0;
                while (attempt < this.slides.Length - 1)
                {
                    int candidate = (target + attempt) % this.slides.Length;
                    if (candidate != this.index)
                    {
                        string url = await this.LoadArtworkAsync(this.slides[candidate]);
                        // Each await can outlast the billboard, so cancellation and the
                        // current-page check are repeated after it.
                        if (ct.IsCancellationRequested || !this.isCurrent.Invoke())
                        {
                            break;
                        }
                        if (url.Length != 0)
                        {
                            await this.LoadLogoAsync(this.slides[candidate]);
                            if (ct.IsCancellationRequested || !this.isCurrent.Invoke())
                            {
                                break;
                            }
                            if (await this.art.ShowAsync(url, true))
                            {
                                if (ct.IsCancellationRequested)
                                {
                                    break;
                                }
                                // The index changes only after the backdrop has accepted the new
                                // image, so copy, dots and progress never run ahead of the
                                // artwork.
                                this.index = candidate;
                                this.RenderCopy(true);
                                this.UpdateDots();
                                this.ResetProgress();
                                _ = this.PrefetchNextAsync();
                                break;
                            }
                        }
                    }
                    attempt++;
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
            }
            finally
            {
                // The busy flag is always cleared, even after an error or a break, so later
                // advances are not blocked.
                this.busy = false;
            }
        }

        /// <summary>
        /// Shows the first slide's artwork when the billboard is attached without an image. If it
        /// has none or it fails to show, the billboard tries the following slides.
        /// </summary>
        internal async Task LoadInitialAsync()
        {
            try
            {
                string artwork = await this.LoadArtworkAsync(this.slides[this.index]);
                if (!this.attached || !this.isCurrent.Invoke())
                {
                    return;
                }
                this.RefreshCopy();
                // A lone slide has nowhere else to go, so its poster stands in for missing
                // artwork.
                if (artwork.Length == 0 && this.slides.Length == 1)
                {
                    artwork = this.slides[this.index].Item.Poster;
                }
                if (artwork.Length == 0 || !(await this.art.ShowAsync(artwork, false)))
                {
                    if (this.slides.Length > 1)
                    {
                        await this.AdvanceToAsync((this.index + 1) % this.slides.Length);
                    }
                }
                else
                {
                    await this.LoadLogoAsync(this.slides[this.index]);
                    if (this.attached && this.isCurrent.Invoke())
                    {
                        this.RefreshCopy();
                    }
                    _ = this.PrefetchNextAsync();
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
            }
        }

        /// <summary>
        /// True only when focus is inside the hero and the focused control carries :focus-visible,
        /// so focus from a mouse click does not pause rotation.
        /// </summary>
        internal bool HasVisibleFocus()
        {
            if (this.hero.IsKeyboardFocusWithin)
            {
                Control? control;
                if ((control = this.window.FocusManager?.GetFocusedElement() as Control) != null)
                {
                    return control.Classes.Contains(":focus-visible");
                }
            }
            return false;
        }

        internal bool CanAdvance()
        {
            // Rotation pauses while detached, with a single slide, mid-transition, off the current
            // page, under the pointer, with visible keyboard focus, while a player exists, or
            // while minimized.
            return this.attached && this.slides.Length > 1 && !this.busy && this.isCurrent.Invoke() && !this.copyHost.IsPointerOver && !this.dots.IsPointerOver && !this.HasVisibleFocus() && this.window._player == null && this.window.WindowState != WindowState.Minimized;
        }

        internal void OnTick(object? sender, EventArgs e)
        {
            if (!this.CanAdvance())
            {
                return;
            }
            // Elapsed time is only added on ticks that pass CanAdvance, so a pause keeps the
            // progress where it stopped.
            this.elapsed += MainWindow.BillboardTick;
            this.UpdateFills();
            if (this.elapsed >= MainWindow.BillboardInterval)
            {
                this.elapsed = TimeSpan.Zero;
                // Elapsed is reset before the advance starts. If the advance fails, the next cycle
                // therefore begins from zero.
                _ = this.AdvanceToAsync((this.index + 1) % this.slides.Length);
            }
        }

        internal void OnFocusChanged(object? sender, RoutedEventArgs e)
        {
            // Refresh is posted at background priority so it runs after the focus change has
            // finished and the focus check in RefreshCopy sees the new state.
            Dispatcher.UIThread.Post(this.RefreshCopy, DispatcherPriority.Background);
        }

        /// <summary>
        /// Only details for the slide being shown can change the copy.
        /// </summary>
        internal void OnDetailsUpdated(TitleDetails details)
        {
            if (details.Item.Key == this.slides[this.index].Item.Key)
            {
                this.RefreshCopy();
            }
        }

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            this.attached = true;
            this.lifetime = new CancellationTokenSource();
            this.window.DetailsUpdated += this.OnDetailsUpdated;
            this.RefreshCopy();
            this.UpdateDots();
            this.UpdateFills();
            // An artwork URL that is already set means the backdrop still holds an image from an
            // earlier attach, so no initial load is needed.
            if (this.art.Url.Length == 0)
            {
                _ = this.LoadInitialAsync();
            }
            // A single slide never rotates, so its timer is not started.
            if (this.slides.Length > 1)
            {
                this.timer.Start();
            }
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            this.attached = false;
            this.timer.Stop();
            // Cancel comes before Dispose so pending loads observe the cancellation. The next
            // attach creates a fresh source.
            this.lifetime.Cancel();
            this.lifetime.Dispose();
            this.window.DetailsUpdated -= this.OnDetailsUpdated;
        }
    }
}
