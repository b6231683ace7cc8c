/*
 * Selects a live channel by rebuilding its stage, optionally starting playback, and loading the
 * channel's schedule into the guide panel. Three cancellation sources, each linked to the scope
 * token ct, keep the work apart: epgCts covers schedule loading, channelCts covers playback for
 * the chosen channel, and startCts covers one start attempt. Select replaces epgCts on every call
 * but replaces channelCts only when play is true, so a schedule reload keeps the current playback
 * token. PlaySelected sets starting, and only the newest attempt clears it.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class LiveScope
    {
    internal async Task Select(CatalogItem channel, bool play)
    {
        this.state.Selection = channel.Key;
        // The stage's callback calls Select with play true, which replaces channelCts and starts
        // playback again.
        this.stage.Content = this.owner.LiveStage(channel, () => Select(channel, true));
        this.UpdatePlayerLayout();
        // Cancelling the previous schedule load stops its result from reaching the panel after
        // another channel is chosen.
        this.epgCts?.Cancel();
        this.epgCts?.Dispose();
        this.epgCts = CancellationTokenSource.CreateLinkedTokenSource(this.ct);
        var token = this.epgCts.Token;
        if (play)
        {
            this.channelCts?.Cancel();
            this.channelCts?.Dispose();
            this.channelCts = CancellationTokenSource.CreateLinkedTokenSource(this.ct);
        }
        // If play has never been true, channelCts is null and playback started from the schedule
        // falls back to ct.
        var channelToken = this.channelCts?.Token ?? this.ct;
        // Selection starts playback, which can fail or stall while the stream
        // opens. The chosen channel's schedule must not wait behind that
        // side effect; EPG is the reliable, immediately useful loading work.
        this.guide.Content = Ui.Stack(10,
            Ui.Text(channel.DisplayName, 22, Ui.TextPrimary, FontWeight.SemiBold),
            Ui.Text(L.T("Programm wird geladen …", "Loading schedule …"), 14, Ui.TextSecondary));
        if (play) this.owner.Run(() => this.PlaySelected(channel, channelToken));
        try
        {
            var entries = await Task.Run(() => this.owner._xc.EpgAsync(channel, token), token);
            // The fetch can finish just as a newer Select cancels the token, so this check keeps a
            // stale schedule out of the panel.
            token.ThrowIfCancellationRequested();
            // The cache key is EpgId when it is non-empty, otherwise Id. For example, an empty
            // EpgId with Id "42" stores the entries under "42".
            var epgId = channel.EpgId.Length > 0 ? channel.EpgId : channel.Id;
            this.owner._guide[epgId] = entries;
            this.owner.GuideChanged?.Invoke();
            if (entries.Count == 0)
            {
                this.guide.Content = Ui.Stack(12,
                    Ui.Text(channel.DisplayName, 22, Ui.TextPrimary, FontWeight.SemiBold),
                    Ui.Text(L.T("Für diesen Sender sind keine Programmdaten vorhanden. Du kannst ihn trotzdem live ansehen.",
                        "No schedule is available for this channel. You can still watch it live."),
                        15, Ui.TextSecondary),
                    owner.ActionButton(L.T("Live ansehen", "Watch live"), "play", "primary",
                        () => this.PlaySelected(channel, channelToken)));
            }
            else this.guide.Content = this.owner.LiveSchedule(
                channel, entries, this.largeText, request => PlaySelected(channel, channelToken, request),
                () => owner.Run(() => Select(channel, false)));
        }
        catch (OperationCanceledException) { }
        catch (ServiceException)
        {
            // A cancelled token means a newer selection now owns the panel, so no error message is
            // shown.
            if (!token.IsCancellationRequested) this.guide.Content = Ui.Stack(12,
                Ui.Text(L.T("Das Programm ist gerade nicht erreichbar. Die Wiedergabe bleibt verfügbar.",
                    "The schedule is currently unavailable. You can still watch this channel."), 15, Ui.TextSecondary),
                owner.ActionButton(L.T("Erneut laden", "Reload"), null, "glass", () => Select(channel, false)));
        }
    }

    private async Task PlaySelected(CatalogItem channel, CancellationToken token,
        PlaybackRequest request = null)
    {
        // A start for a channel whose token is already cancelled is refused before any state
        // changes.
        token.ThrowIfCancellationRequested();
        this.startCts?.Cancel();
        this.startCts?.Dispose();
        // Linking to the channel token means that cancelling channelCts also ends this start
        // attempt.
        var startCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        this.startCts = startCts;
        // These values are set before the await so that UpdatePlayerLayout shows the starting
        // state while the stream opens.
        this.activeChannel = channel;
        this.starting = true;
        this.UpdatePlayerLayout();
        try
        {
            await this.owner.PlayAsync(
                channel, null, null,
                // Live is the common path; an explicit request only comes from
                // the schedule.
                request ?? this.owner._xc.Playback(channel, null, 0, this.owner._liveFormat),
                this.playerHost, startCts.Token,
                fullscreen: SetFullscreen,
                live: this.liveControls);
        }
        finally
        {
            // Cancellation of a superseded start must not hide the newer one.
            if (ReferenceEquals(this.startCts, startCts))
            {
                this.starting = false;
                this.UpdatePlayerLayout();
            }
        }
    }
    }
}
