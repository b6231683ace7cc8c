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
            Block(96, 34, 17),
            Block(96, 34, 17),
            Block(96, 34, 17),
            Block(96, 34, 17));
        var rows = Ui.Stack(14);
        for (var i = 0; i < 4; i++)
        {
            var copy = Ui.Stack(9,
                Block(260, 16, 4),
                Block(420, 12, 4),
                Block(360, 12, 4));
            copy.VerticalAlignment = VerticalAlignment.Center;
            rows.Children.Add(Ui.Row(16,
                new Border { Width = 40 },
                Block(216, 122, 8),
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
        hint.MaxWidth = 640;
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
            WatchProgress? p = null;
            var tracked = _profile?.Data.Progress.TryGetValue(key, out p) == true;
            watched.IsVisible = tracked && p!.Finished;
            // The rail shows only for partial progress strictly between 1% and 95%; a finished
            // episode shows the Watched label instead.
            rail.IsVisible = tracked && !p!.Finished && p.Fraction > 0.01 && p.Fraction < 0.95;
            CardStyle.SetProgress(rail, tracked ? p!.Fraction : 0);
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
        var profile = _profile;
        if (profile is null) return;
        // The page token is captured up front, so navigating away cancels every later step of this
        // launch.
        var pageToken = _pageCts.Token;
        // Launch authorization is upstream of both the live-stream and detail
        // branches, so a blocked title cannot reach the player.
        if (!await EnsureContentAccessAsync(item)) return;
        pageToken.ThrowIfCancellationRequested();
        // After each await, the profile must still be the one that started the launch and the item
        // must still be authorized; a profile switch in between aborts silently.
        if (!ReferenceEquals(_profile, profile) || !IsPlaybackAuthorized(item)) return;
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
        if (!ReferenceEquals(_profile, profile)
            || !IsPlaybackAuthorized(item) || !IsPlaybackAuthorized(details.Item)) return;
        var recent = profile.Data.Progress.Values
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
    internal async Task PlayAsync(CatalogItem item, TitleDetails? details = null, Episode? episode = null,
        PlaybackRequest? request = null, Avalonia.Controls.ContentControl? embeddedHost = null,
        CancellationToken playbackToken = default, Action<bool>? fullscreen = null, LiveControls? live = null)
    {
        var profile = _profile;
        if (profile is null) return;
        // Every entry point — a running preview tile included — lands here,
        // so this is the one gate between an adult interest and a stream.
        // Downloaded files replay content already decided on stream out.
        if (request is not { Url.IsFile: true } && (!await EnsureContentAccessAsync(item) || !IsPlaybackAuthorized(item)))
            return;
        try
        {
            // Episode progress keys take the form "itemKey:episodeId", as LocalPlayback and the
            // provider client build them.
            long Resume(Episode? e) => profile.Resume(e is null ? item.Key : item.Key + ":" + e.Id);
            PlaybackRequest Request(Episode? e) =>
                LocalPlayback(item, e, Resume(e)) ?? _xc.Playback(item, e, Resume(e), _liveFormat);
            request ??= Request(episode);
            // A stream needs the account's connection, which a running download may hold.
            if (request.Url.IsFile is false && !await FreeConnectionForPlaybackAsync()) return;
            playbackToken.ThrowIfCancellationRequested();
            if (_player is { } previous) await previous.ClosePlaybackAsync();
            var player = await PlayerView.CreateAsync(request, details?.Episodes ?? [], profile.Data.Volume, e => Request(e),
                async (r, position, duration, volume) =>
                {
                    await profile.SaveProgressAsync(r, position, duration, volume);
                    Dispatcher.UIThread.Post(RefreshWatchState);
                });
            // A launch superseded or a profile switched while the engine started closes the
            // half-built player unshown.
            if (playbackToken.IsCancellationRequested || !ReferenceEquals(_profile, profile))
            {
                await player.ClosePlaybackAsync();
                return;
            }
            player.Live = live;
            player.PreferredTracks = profile.PreferredTracks;
            player.RememberTracks = profile.RememberTracksAsync;
            // Fullscreen stays the player's own action; the page hosting it follows along.
            if (fullscreen is not null) player.FullscreenChanged += fullscreen;
            player.PlaybackStarted += (_, started) =>
            {
                if (started.Item.Kind == MediaKind.Live && started.Archive is null)
                    Run(() => profile.RecordLiveChannelAsync(started.Item));
            };
            player.PlaybackClosed += (_, _) =>
            {
                if (!ReferenceEquals(_player, player)) return;
                _player = null;
                if (embeddedHost is null) _stage.Children.Remove(player);
                else if (ReferenceEquals(embeddedHost.Content, player)) embeddedHost.Content = null;
                // Downloads held for a single-connection account continue once playback ends.
                _downloads?.ResumeSuspended();
            };
            _player = player;
            AttachMediaSession(player);
            // Without a host the player covers the whole stage; the page beneath stays as it was,
            // and picture-in-picture can lift the player out of it.
            if (embeddedHost is not null) embeddedHost.Content = player;
            else _stage.Children.Add(player);
            player.Focus();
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
            .Select(_catalog.GetValueOrDefault)
            .OfType<IReadOnlyList<CatalogItem>>()
            .ToArray();
        // One shared enumerator spans the home rails of all catalogs (the 24 newest of each), so
        // successive prefetch steps continue where the last one stopped.
        var pending = catalogs.SelectMany(catalog => catalog.Where(IsVisibleContent).OrderByDescending(item => item.Added).Take(24)).GetEnumerator();
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        foreach (var catalog in catalogs)
        {
            _ = Task.Run(() => CatalogIndex.For(catalog, culture));
        }
        Dispatcher.UIThread.Post(async () =>
        {
            // The guide has its own download (StartGuideLoad); artwork is prefetched one picture
            // per pass, and the loop ends when nothing is left or a newer warmup starts.
            while (generation == _warmupGeneration && pending.MoveNext())
            {
                if (pending.Current.Poster is { Length: > 0 } url)
                    await RemoteImage.PrefetchAsync(url, CancellationToken.None);
            }
        }, DispatcherPriority.Background);
    }

    internal Window ExitDialog { get; private set; }
}
