using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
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
    /// Standing in for the episode stack while the background read is running.
    private static Control EpisodeSkeleton()
    {
        var seasons = Ui.Row(8,
            Skeleton(96, 34, 17),
            Skeleton(96, 34, 17),
            Skeleton(96, 34, 17),
            Skeleton(96, 34, 17));
        var rows = Ui.Stack(14);
        for (var i = 0; i < 4; i++)
        {
            var copy = Ui.Stack(9,
                Skeleton(260, 16, 4),
                Skeleton(420, 12, 4),
                Skeleton(360, 12, 4));
            copy.VerticalAlignment = VerticalAlignment.Center;
            rows.Children.Add(Ui.Row(16,
                new Border { Width = 40 },
                Skeleton(216, 122, 8),
                copy));
        }
        var body = Ui.Stack(16, seasons, rows);
        // Three seconds: a fast provider answers well inside this, and with
        // caching the notice should appear only for the genuinely slow ones.
        var hint = Ui.Text(L.T(
            "Der Anbieter stellt die Episodenliste zusammen. Bei großen Serien "
            + "dauert das beim ersten Öffnen etwas – danach ist sie sofort da.",
            "The provider is putting the episode list together. For large series "
            + "this takes a moment the first time – after that it appears at once."),
            13, Ui.TextSecondary);
        hint.Name = "EpisodesLoadingHint";
        hint.IsVisible = false;
        hint.MaxWidth = LiveSidebarMaximum;
        hint.HorizontalAlignment = HorizontalAlignment.Left;
        var section = Ui.Stack(12,
            Ui.Text(L.T("Episoden", "Episodes"), 20, Ui.TextPrimary, FontWeight.SemiBold),
            hint,
            body);
        section.Name = "EpisodesLoading";
        // The hint is revealed only if the placeholder is still attached when the three-second
        // timer fires; once real episodes or an error replace it, the callback does nothing.
        section.AttachedToVisualTree += (_, _) => DispatcherTimer.RunOnce(
            () =>
            {
                if (section.IsAttachedToVisualTree())
                {
                    hint.IsVisible = true;
                    Reveal(hint);
                }
            },
            TimeSpan.FromSeconds(3));
        AutomationProperties.SetName(section, L.T("Episoden werden geladen …", "Loading episodes …"));
        // The pulse runs only when motion is enabled; with motion off the skeleton stays at full
        // opacity and is still a valid placeholder.
        if (Motion.Enabled) Motion.Loop(body, new Animation
        {
            Duration = TimeSpan.FromMilliseconds(1100),
            IterationCount = IterationCount.Infinite,
            PlaybackDirection = PlaybackDirection.Alternate,
            Easing = new SineEaseInOut(),
            Children =
            {
                new KeyFrame { Cue = new Cue(0),   Setters = { new Setter(OpacityProperty, 1d) } },
                new KeyFrame { Cue = new Cue(1),   Setters = { new Setter(OpacityProperty, 0.55) } },
            },
        });
        return section;
    }

    /// A provider/network failure is reported as such — not as a series with
    /// no episodes.
    private Control EpisodesUnavailable(string message, Func<Task> retry)
    {
        // The retry delegate is handed to the button unchanged, so the caller decides what a retry
        // reloads and where the result is shown.
        var action = ActionButton(L.T("Erneut versuchen", "Try again"), "refresh", "glass", retry);
        action.HorizontalAlignment = HorizontalAlignment.Left;
        var section = Ui.Stack(12,
            Ui.Text(L.T("Episoden", "Episodes"), 20, Ui.TextPrimary, FontWeight.SemiBold),
            Ui.Text(L.T(
                "Die Episoden konnten gerade nicht geladen werden. ",
                "The episodes could not be loaded right now. ") + message,
                14, Ui.TextSecondary),
            action);
        // The name lets other code find this error state apart from the loading placeholder and
        // the real episode section.
        section.Name = "EpisodesUnavailable";
        return section;
    }

    /// Entering a detail page: a light opacity fade-in and a very subtle
    /// settle-in (slight scale down toward the natural size).
    private static void DetailEnter(Control page)
    {
        if (!Motion.Enabled) return;
        page.Transitions =
        [
            new DoubleTransition { Property = OpacityProperty,        Duration = TimeSpan.FromMilliseconds(380), Easing = new SplineEasing(0.22, 1, 0.36, 1) },
            new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(620), Easing = new SplineEasing(0.22, 1, 0.36, 1) },
        ];
        // Start values are set after the transitions are attached, and the final values are posted
        // at render priority, so both changes animate instead of snapping to the end state.
        page.Opacity = 0;
        page.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1.018)");
        Dispatcher.UIThread.Post(() =>
        {
            page.Opacity = 1;
            page.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("none");
        }, DispatcherPriority.Render);
    }

    /// Warms the hero artwork the details response says this title will show.
    private async Task HeroWarmAsync(Task<TitleDetails> details, CancellationToken ct)
    {
        try
        {
            // Any failure, whether from the details task, the artwork lookup or the prefetch, is
            // swallowed here; warming is best effort and must never surface an error.
            // Out-of-memory is the one exception that still propagates.
            var resolved = await details;
            // The details response arrives after this page's rating decision;
            // never fetch an adult backdrop the restricted hero will blur away.
            if (!AdultArtworkVisible && IsAdultContent(resolved.Item)) return;
            var art = HeroArtwork(resolved.Item, resolved);
            // Falls back to the poster when the title has no hero artwork; an empty poster skips
            // the prefetch entirely.
            var url = art is { Length: > 0 } ? art : resolved.Item.Poster;
            if (url.Length > 0) await RemoteImage.PrefetchAsync(url, ct);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    private Control EpisodeSection(TitleDetails details, int? preferred = null, Action<int>? chosen = null)
    {
        var episodes = details.Episodes;
        // Seasons are distinct and ascending, so the chips appear in order, for example 1, 2, 5,
        // even when episodes arrive shuffled.
        var seasons = episodes.Select(e => e.Season).Distinct().Order().ToArray();
        // A remote position (existing catch-up) starts on its own season.
        var remote = ResumeProgress(details.Item)?.Episode?.Season;
        // Priority: the caller's preferred season, then the season of the resume position, then
        // the lowest season. Each candidate is used only if it exists in the list. With no
        // episodes at all the result is -1, which matches no episode, so the list stays empty.
        var season = preferred is { } keep && seasons.Contains(keep)
            ? keep
            : remote is { } saved && seasons.Contains(saved) ? saved : seasons.FirstOrDefault(-1);
        var list = Ui.Stack(4);
        var chips = new WrapPanel { Name = "SeasonChips", Orientation = Orientation.Horizontal };

        void Rebuild()
        {
            list.Children.Clear();
            // The list is rebuilt from scratch on every season change, sorted by episode number
            // inside the chosen season.
            foreach (var e in episodes.Where(e => e.Season == season)
                         .OrderBy(e => e.Number))
                list.Children.Add(EpisodeRow(
                    details,
                    e));
        }

        foreach (var s in seasons)
        {
            var chip = new ToggleButton
            {
                Content = L.T("Staffel ", "Season ") + s.ToString(L.Culture),
                IsChecked = s == season,
                Margin = new Thickness(0, 0, 8, 8),
            };
            chip.Classes.Add("chip");
            // Setting the captured season before Rebuild is what switches the list; the chosen
            // callback lets the caller remember the choice for the next build.
            chip.Click += (_, _) => { season = s; chosen?.Invoke(s); Rebuild(); };
            chips.Children.Add(chip);
        }

        Rebuild();
        var section = Ui.Stack(12, Ui.Text(L.T("Episoden", "Episodes"), 20, Ui.TextPrimary, FontWeight.SemiBold));
        // With no seasons there are no chips, so the chip panel is left out rather than shown
        // empty.
        if (chips.Children.Count > 0) section.Children.Add(chips);
        section.Children.Add(list);
        return section;
    }


    private Control EpisodeRow(TitleDetails details, Episode episode)
    {
        // Thumbnail: the episode's own still, else the series backdrop.
        var thumb = new Grid { Background = Ui.Surface };
        thumb.Children.Add(MediaPreview(
            details.Item,
            episode.Image.Length > 0 ? episode.Image : details.Backdrop,
            400, Stretch.UniformToFill, false));
        var play = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(CardStyle.ColorOf(Ui.Canvas), 0.6),
            Child = Ui.Icon("play", Ui.TextPrimary, 14),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
        };
        thumb.Children.Add(play);
        // The rail starts empty and is filled by RefreshWatched below.
        var rail = CardStyle.ProgressRail(0, 3);
        rail.Margin = new Thickness(8, 0, 8, 8);
        rail.VerticalAlignment = VerticalAlignment.Bottom;
        thumb.Children.Add(rail);
        var media = Ui.Poster(thumb, 8);
        media.Classes.Add("static");
        var playButton = new Button
        {
            Name = "EpisodeThumbnail",
            Width = 216, Height = 122,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Content = media,
        };
        playButton.Classes.Add("card");
        AutomationProperties.SetName(playButton, L.T("Episode abspielen: ", "Play episode: ") + episode.Title);
        ToolTip.SetTip(playButton, L.T("Episode abspielen", "Play episode"));
        playButton.Click += (_, _) => _ = PlayAsync(details.Item, details, episode);

        var number = Ui.Text(episode.Number.ToString(L.Culture), 22, Ui.TextSecondary, FontWeight.SemiBold);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        titleRow.Children.Add(Ui.Text(episode.Title, 16, Ui.TextPrimary, FontWeight.SemiBold));
        // Runtimes under a minute are not shown, because dividing by 60 would give zero minutes;
        // for example 2700 seconds shows 45 minutes.
        if (episode.DurationSeconds >= 60)
        {
            var runtime = Ui.Text(RuntimeLabel(episode.DurationSeconds / 60), 13, Ui.TextSecondary);
            runtime.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(runtime, 1);
            titleRow.Children.Add(runtime);
        }
        var plot = Ui.Text(episode.Plot, 13, Ui.TextSecondary);
        plot.MaxLines = 2;
        plot.LineHeight = 19;
        plot.TextTrimming = TextTrimming.WordEllipsis;
        plot.IsVisible = episode.Plot.Length > 0;
        var watched = Ui.Text(L.T("Angesehen", "Watched"), 12, Ui.TextSecondary, FontWeight.Medium);
        var copy = Ui.Stack(6, titleRow, plot, watched);
        copy.VerticalAlignment = VerticalAlignment.Center;
        // The progress key combines the series key and the episode id, so equal episode ids in
        // different series never share watched state.
        var key = details.Item.Key + ":" + episode.Id;
        void RefreshWatched()
        {
            var tracked = State.Data.Progress.TryGetValue(key, out var p);
            watched.IsVisible = tracked && p.Finished;
            // The rail shows only for partial progress strictly between 1% and 95%; a finished
            // episode shows the Watched label instead.
            rail.IsVisible = tracked && !p.Finished && p.Fraction > 0.01 && p.Fraction < 0.95;
            ((Df.Player.Rail)rail).Fraction = tracked ? p!.Fraction : 0;
        }
        // The refresh callback is stored on the copy panel's Tag so later code can update watched
        // state without rebuilding the row.
        copy.Tag = (Action)RefreshWatched;
        RefreshWatched();

        // A container row: the poster opens the episode, the play button is its
        // own sibling (a card inside a button can't contain a second one).
        var actions = Ui.Row(4,
            EpisodeDownloadButton(details, episode),
            Ui.IconButton("play", L.T("Episode abspielen", "Play episode"),
                () => _ = PlayAsync(details.Item, details, episode)));
        actions.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,Auto,*,Auto"),
            ColumnSpacing = 16,
        };
        grid.Children.Add(number);
        Grid.SetColumn(playButton, 1);
        grid.Children.Add(playButton);
        Grid.SetColumn(copy, 2);
        grid.Children.Add(copy);
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);
        var row = new Border
        {
                Child = grid,
                Padding = new Thickness(8, 10, 12, 10),
                CornerRadius = new CornerRadius(10),
                Background = Avalonia.Media.Brushes.Transparent,
            };
        row.PointerEntered += (_, _) =>
        {
            play.Opacity = 1;
        };
        row.PointerExited += (_, _) => play.Opacity = 0;
        return row;
    }

    private async Task PlayItemAsync(CatalogItem item)
    {
        var owner = _profile;
        if (owner is null) return;
        // The page token is captured up front, so navigating away cancels every later step of this
        // launch.
        var pageToken = _pageCts.Token;
        // Launch authorization is upstream of both the live-stream and detail
        // branches, so a blocked title cannot reach the player.
        if (!await EnsureContentAccessAsync(item)) return;
        pageToken.ThrowIfCancellationRequested();
        // After each await, the profile must still be the one that started the launch and the item
        // must still be authorized; a profile switch in between aborts silently.
        if (!ReferenceEquals(_profile, owner) || !IsPlaybackAuthorized(item)) return;
        if (item.Kind == MediaKind.Live)
        {
            await PlayAsync(item, null);
            return;
        }
        var details = await DetailsAsync(item, pageToken);
        pageToken.ThrowIfCancellationRequested();
        // The resolved details item passes the same content gate.
        if (!await EnsureContentAccessAsync(details.Item)) return;
        pageToken.ThrowIfCancellationRequested();
        if (!ReferenceEquals(_profile, owner)
            || !IsPlaybackAuthorized(item) || !IsPlaybackAuthorized(details.Item)) return;
        var recent = owner.Data.Progress.Values
            .Where(p => p.Item.Key == item.Key && !p.Finished)
            .OrderByDescending(p => p.Updated)
            .FirstOrDefault();
        // For a series, play the most recently updated unfinished episode, else the first listed
        // episode; for other kinds the episode is null.
        var episode = item.Kind != MediaKind.Series ? null
            : details.Episodes.FirstOrDefault(e => e.Id == recent?.Episode?.Id) ?? details.Episodes.FirstOrDefault();
        if (item.Kind == MediaKind.Series && episode is null)
        {
            Notify(L.T("Für diese Serie sind noch keine Episoden verfügbar.",
                "No episodes are available for this series yet."));
            return;
        }
        await PlayAsync(details.Item, details, episode);
    }

    /// Resolves a playable stream and opens it in the engine.
    /// A <see cref="PlaybackRequest"/> is the downloaded-file path: the same
    /// engine, host, recovery and progress bookkeeping as streaming, but against
    /// the file's path instead of a freshly resolved URL.
    internal async Task PlayAsync(CatalogItem item, TitleDetails? details, Episode? episode = null,
        PlaybackRequest? request = null, Avalonia.Controls.ContentControl? embeddedHost = null,
        CancellationToken playbackToken = default, Action<bool>? fullscreen = null, LiveControls? live = null)
    {
        var owner = State.Data.Active;
        // Every entry point — a running preview tile included — lands here,
        // so this is the one gate between an adult interest and a stream.
        // Downloaded files replay content already decided on stream out.
        if (request is null && !await Access.PlaybackAllowedAsync(owner, item))
            return;
        // Completion reflects the active profile at completion time; recovery
        // must be scoped to the profile that admitted this launch.
        var recoveryOwner = new LibraryRecoveryScope(owner);
        // Launch may run again for error recovery, so every gate inside it is checked again on
        // each attempt, not only on the first.
        async Task<PlayerWindow?> Launch(StreamRequest s, bool recovered)
        {
            // A blocked child profile must not learn a stream URL from a
            // MediaOpened/ticker race or an error-recovery retry; active-only
            // recovery progress enters through the profile-checked exit path.
            if (request is null && !Access.MayWatch(owner)) return null;
            var p = new PlayerWindow(s, owner, id => recoveryOwner.Current,
                EpisodeTephraPaths.For(item, episode, Sources, State.SourcePaths),
                embeddedHost, item.NameKey, playbackToken);
            // First data is confirmed; only now may playback enter the store-
            // enforced open state. Reached only after every gate above passed.
            if (request is null) Access.BeginWatching();
            var closeToken = playbackToken;
            void OnClosed(object? c, System.EventArgs a)
            {
                SaveProgressCore(recoveryOwner, item, episode, s,
                    p.Position, p.Duration,
                    recovered || p.RecoveryAttempts > 0 || p.BackendSwitch,
                    p.IsClosingForBackendSwitch);
                if (request is null) Access.EndWatching(closeToken);
            }

            p.Closed += OnClosed;
            if (request is not null)
                p.OpenLocal(request.Path, request.Title);
            else
            {
                // Cancellation belongs to a concrete URL. Re-resolve after
                // expiry and keep the player on that attempt's current URL.
                StreamRequest OnRefresh()
                {
                    // Each refresh checks cancellation and the active profile both before and
                    // after resolving, because the resolve can take a while and the profile may
                    // change meanwhile.
                    playbackToken.ThrowIfCancellationRequested();
                    if (!ReferenceEquals(State.Data.Active, owner)) throw new OperationCanceledException(playbackToken);
                    var replacement = Streams.Resolve(Sources, owner, item, episode);
                    var active = State.Data.Active;
                    if (!ReferenceEquals(active, owner)) throw new OperationCanceledException(playbackToken);
                    // The password may have changed while this run queued or
                    // waited. Never publish an obsolete replacement URL. Tokens
                    // are provider-owned and permitted to differ.
                    State.SourcePaths.TryGetValue(s.Path, out var current);
                    current ??= Sources.FirstOrDefault(src => src.SourceKind == SourceKind.Local); // Xtream gets its own expiry/attempt retry.
                    if (current is null
                        || replacement.Path?.Length == 0
                        || !Equals(request?.Path, StreamRequests.PathReference(replacement.Path))
                        || !Ownership.ResolvedStreamMatches(
                            s, replacement, current.XtreamToken, current.Endpoint.Key, context: "Resolver"))
                        throw new OperationCanceledException(playbackToken);
                    // The replacement path is mapped to the same source, so later lookups of the
                    // new URL find the credentials that produced it.
                    State.SourcePaths[replacement.Path] = current;
                    return replacement;
                }
                var resume = SeriesResumeMilliseconds(item, episode);
                // The resume value is in milliseconds and the player expects seconds; for example
                // 90000 becomes 90.
                var position = resume > 0 ? resume / 1000d : 0;
                playbackToken.ThrowIfCancellationRequested();
                p.OpenStreams([StreamRequests.WithAbsoluteStart(s, position)], position, OnRefresh);
            }

            try
            {
                p.Deactivated += (_, _) => { if (p.IsActive) Dispatcher.UIThread.Post(Activate); };
                // Fullscreen stays the player's own action — a second entry
                // point beside the overlay's bottom-right button — and acts on
                // the player's window however it came to have one. The overlay
                // keeps an explicit close, which this path does not.
                p.BecameFullscreen += (_, _) => fullscreen?.Invoke(true);
                void OnKey(object? _, KeyEventArgs e)
                {
                    if (e.Key == Key.F11) { fullscreen?.Invoke(true); e.Handled = true; }
                }

                p.KeyDown += OnKey;
                // The preview session owns the player's lifetime and *pauses*
                // on hide — session teardown belongs to the mode checkpoint
                // alone, so a transient VLC fault must not kill the open
                // preview, and a crashed player must not wedge future opens.
                var session = embeddedHost is null ? null : live;
                if (session is not null)
                    p.Closed += (_, _) => Dispatcher.UIThread.Post(() =>
                    {
                        // In a preview session, OnClosed is detached after the close event, and
                        // the session's player is cleared only when no preview instance remains.
                        p.Closed -= OnClosed;
                        if (PreviewInstance.Current is null)
                        {
                            session.Player = null;
                            session.ResumeSource = null;
                        }
                    });
                if (playbackToken != CancellationToken.None)
                    await Dispatcher.UIThread.InvokeAsync(
                        () => State.CurrentTask(p, SettingsTab.CurrentRevision()),
                        DispatcherPriority.Background, playbackToken);
                if (embeddedHost is not null) { p.Show(); return p; }
                // The player is shown only if it is still the current task for this settings
                // revision; a newer launch or a settings change closes it unshown.
                if (!await Dispatcher.UIThread.InvokeAsync(() => State.IsCurrentTask(p, SettingsTab.CurrentRevision()),
                        DispatcherPriority.Background, playbackToken))
                {
                    p.Close();
                    return null;
                }
                playbackToken.ThrowIfCancellationRequested();
                // The player shares the library's close path and app identity;
                // a modal owned window must never have to promise parent Show.
                p.Show();
            }
            catch (OperationCanceledException)
            {
                // A cancelled launch closes the half-built player before rethrowing, so no hidden
                // window stays open.
                p.Close();
                throw;
            }
            return p;
        }

        try
        {
            if (request is not null)
            {
                if (await Launch(new StreamRequest(request.Path), recovered: false) is null) return;
            }
            else
            {
                var initial = Streams.Resolve(Sources, owner, item, episode);
                var active = State.Data.Active;
                // If the active profile changed during the resolve, the launch is dropped through
                // cancellation, which the outer catch swallows.
                if (!ReferenceEquals(active, owner)) throw new OperationCanceledException(playbackToken);
                var currentSource = State.SourcePaths.TryGetValue(initial.Path, out var resolved)
                    ? resolved
                    : Sources.First(s => s.SourceKind == SourceKind.Local);
                if (!Ownership.ResolvedStreamMatches(
                        initial, initial, currentSource.XtreamToken, currentSource.Endpoint.Key, context: "Launch"))
                    throw new OperationCanceledException(playbackToken);
                var stream = initial;
                await Launch(stream, recovered: false);
            }
        }
        catch (OperationCanceledException) { /* restored live stream superseded it */ }
        catch (Exception error)
        {
            Notify(error.Message);
        }
    }

    /// Every rail that promises a batch of pictures warms it once the catalog
    /// is in: the media cache persists, so artwork survives a restart even when
    /// the network is offline at the time. A newer warmup supersedes a running
    /// one through the generation counter.
    private void ScheduleCatalogWarmup()
    {
        // A background provider read completes through Dispatcher.UIThread.Post,
        // not only against the captured visual tree. Publish an owner token with
        // the page so every presentation path rejects a continuation that a
        // switch or back navigation superseded during that hop.
        var generation = ++_warmupGeneration;
        var catalogs = new[] { MediaKind.Movie, MediaKind.Series }
            .Select(State.Repository.Catalog)
            .OfType<IReadOnlyList<CatalogItem>>()
            .ToArray();
        // One shared enumerator spans all catalogs, so successive prefetch steps continue where
        // the last one stopped.
        var pending = catalogs.SelectMany(catalog => catalog).GetEnumerator();
        foreach (var catalog in catalogs)
        {
            _ = Task.Run(() => CatalogIndex.Extract(catalog));
        }
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        Dispatcher.UIThread.Post(() =>
        {
            // Guide work is always preferred over artwork, and artwork is prefetched one picture
            // per pass; the loop ends when nothing is left or a newer warmup starts.
            while (generation == _warmupGeneration)
            {
                GuideRequest? request;
                // The protected account answer is deliberately parked outside
                // the ordinary queue. Foreground EPG work still runs first, so
                // parental state cannot consume the guide window's reads.
                if (guideQueue.TryPeek(out var active) && guideRequestActive == active
                    && (request = active) is not null)
                {
                    Dispatcher.UIThread.Post(
                        () => _ = RefreshGuideForProtectedStateAsync(request.Client, request.Account, _pageCts.Token),
                        DispatcherPriority.Background);
                }
                else if (Catalogs.Dequeue() is { } next)
                    Dispatcher.UIThread.Post(() => _ = GuideAsync(next.Client, next.Account), DispatcherPriority.Background);
                else if (Rail.Generate(pending, culture) is { } url)
                    RemoteImage.Prefetch(url);
                else
                    break;
            }
        }, DispatcherPriority.Background);
    }

    internal Window ExitDialog { get; private set; }
}
