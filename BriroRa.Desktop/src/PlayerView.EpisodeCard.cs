/*
 * Builds one clickable episode entry: a 128x72 thumbnail with a play marker for the current
 * episode, a progress rail and a number badge, beside the title and a status line. Progress comes
 * from the live player position for the episode now playing and from the saved resume point for
 * the others. Clicking the current entry only closes the drawer; clicking any other one switches
 * playback to that episode's request.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class PlayerView
{
    private Button EpisodeCard(Episode episode)
    {
        // The current episode is matched by Id; a request without an episode marks none as
        // playing.
        var playing = episode.Id == _request.Episode?.Id;
        // A preview supplied by the host is used when it returns one; otherwise the episode image
        // is loaded remotely.
        var image = _episodePreview?.Invoke(episode) ?? new RemoteImage(episode.Image, 240);
        image.Width = 128;
        image.Height = 72;
        var thumb = new Grid
        {
            Width = 128,
            Height = 72
        };
        thumb.Children.Add(image);
        // For the playing episode, position 300000 of 1200000 gives .25; a zero duration gives 0
        // instead of dividing.
        var progress = playing
            ? _lastDuration > 0 ? (double)_lastPosition / _lastDuration : 0
            : EpisodeProgress(episode);
        if (playing)
        {
            thumb.Children.Add(new Border
            {
                Background = Brush.Parse("#73000000"),
                Child = Ui.Icon("play", Brushes.White, 20)
            });
        }
        // Progress at or below 2 percent shows no rail.
        if (progress > .02)
        {
            var rail = ProgressRail.Create(progress, height: 3);
            rail.VerticalAlignment = VerticalAlignment.Bottom;
            rail.Margin = new(6, 0, 6, 6);
            thumb.Children.Add(rail);
        }
        thumb.Children.Add(new Border
        {
            Child = Ui.Text(episode.Number.ToString(L.Culture), 11, Brushes.White, FontWeight.Bold),
            Background = Brush.Parse("#D90B0B0F"),
            CornerRadius = new(5),
            Padding = new(6, 1),
            Margin = new(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        });
        var mediaFrame = new Border
        {
            Child = thumb,
            CornerRadius = new(8),
            ClipToBounds = true,
            Background = Ui.SurfaceRaised,
            VerticalAlignment = VerticalAlignment.Center
        };
        var title = Ui.Text(episode.Title, 14, Ui.TextPrimary,
            FontWeight.SemiBold);
        title.MaxLines = 2;
        title.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        // Minutes are truncated by integer division: 1499 seconds shows as 24; an unknown duration
        // adds nothing.
        var duration = episode.DurationSeconds > 0
            ? L.T($" · {episode.DurationSeconds / 60} Min.", $" · {episode.DurationSeconds / 60} min")
            : "";
        Control status = playing
            ? Ui.Row(6,
                new Ellipse { Width = 6, Height = 6, Fill = Ui.Action,
                    VerticalAlignment = VerticalAlignment.Center },
                Ui.Text(L.T("Wird abgespielt", "Now playing") + duration, 12, Ui.TextPrimary, FontWeight.SemiBold))
            : Ui.Text(L.T("Folge ", "Episode ") + episode.Number + duration, 12, Ui.TextSecondary);
        var meta = Ui.Stack(5, title, status);
        meta.VerticalAlignment = VerticalAlignment.Center;
        var columns = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 14 };
        columns.Children.Add(mediaFrame);
        Grid.SetColumn(meta, 1);
        columns.Children.Add(meta);
        // The button name carries the episode Id, so each entry has its own name.
        var button = new Button
        {
            Name = "Episode" + episode.Id,
            Content = columns,
            Padding = new(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Classes.Add("episode-item");
        if (playing) button.Classes.Add("current");
        // The accessible name holds number, title and the playing state, which the visual layout
        // shows only through icon and colour.
        AutomationProperties.SetName(button,
            L.T("Folge ", "Episode ") + episode.Number + ": " + episode.Title +
            (playing ? L.T(", wird abgespielt", ", now playing") : ""));
        button.Click += async (_, _) =>
        {
            if (playing)
            {
                CloseDrawer();
                return;
            }
            await SwitchAsync(_episodeRequest(episode));
        };
        return button;
    }

    private double EpisodeProgress(Episode episode)
    {
        // Progress is the resume time over the duration, both in milliseconds and clamped to 0
        // through 1: resuming at 600000 ms of an 1800-second episode gives one third. A missing
        // duration or a ServiceException while building the request gives 0, so one failing
        // episode does not break the list.
        if (episode.DurationSeconds <= 0) return 0;
        try
        {
            return Math.Clamp(_episodeRequest(episode).ResumeMs /
                (episode.DurationSeconds * 1000.0), 0, 1);
        }
        catch (ServiceException)
        {
            return 0;
        }
    }
}
