/*
 * Tests downloads through MainWindow as a signed-in user: queueing a movie and a whole season,
 * pausing and resuming on the Downloads page, playing a finished file and deleting it, and holding
 * downloads while a stream plays. SignedIn gives each test a new data folder and commits its own
 * download folder. OneConnectionLine sits between the window and StandIns.Provider. It rewrites
 * max_connections from 2 to 1 in API answers, hands out /movie/ files slowly so a download is
 * still running when the test acts, and records the Range headers of file requests.
 */
using Avalonia.Automation;
using System.Net;
using System.Net.Sockets;

namespace BriroRa.Tests;

/// <summary>Downloads as a signed-in user: a movie from its details and a season from the episode dialog, the
/// Downloads page, and downloads held for playback on a one-connection line.</summary>
[Collection("window")]
public class DownloadsTests
{
    // A folder of each test's own: a window quit by the next test may still be tidying its files.
    readonly string Folder = Directory.CreateTempSubdirectory("raldeza-downloads").FullName;

    async Task<MainWindow> SignedIn(string server = StandIns.Provider)
    {
        // A new user each time: no line or connection another test kept leads elsewhere.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("raldeza-tests").FullName);
        // With no mirrors, every request goes to the given server, which may be the
        // OneConnectionLine.
        var window = StandIns.Window(new AppConfig { Server = server, Mirrors = [] });
        window.Show();
        await window.SignInAsync(StandIns.User, StandIns.Password, CancellationToken.None);
        // The test expects null from CommitDownloadFolderAsync when the folder is accepted.
        Assert.Null(await window.CommitDownloadFolderAsync(Folder));
        return window;
    }

    /// <summary>
    /// Returns the first logical descendant of that type with that name, or null.
    /// </summary>
    static T? Find<T>(ILogical root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c.Name == name);

    /// <summary>The named control of a window the main window has open (dialogs, the palette).</summary>
    static async Task<T> Owned<T>(MainWindow window, string name) where T : Control
    {
        T? control = null;
        // Polls every window the main window owns; control is set as a side effect inside the
        // lambda.
        await Until(() => window.OwnedWindows.Any(w => (control = Find<T>(w, name)) != null));
        return control!;
    }

    static async Task Confirm(MainWindow window, string name) => Click(await Owned<Button>(window, name));

    /// <summary>Opens a title's details, as its card does, and clicks its download button.</summary>
    static async Task DownloadTitle(MainWindow window, CatalogItem item)
    {
        // Before opening the next title, the test waits until no owned window holds a ModalCard,
        // so a confirmation dialog from the previous step has closed.
        await Until(() => !window.OwnedWindows.Any(w => Find<Control>(w, "ModalCard") != null));
        // The call is not awaited; the test goes on by polling for the download button and the
        // title's name in the details.
        _ = window.ShowDetailsAsync(item);
        await Until(() => Find<Button>(window, "DownloadTitle") != null &&
            window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == item.Name));
        Click(Find<Button>(window, "DownloadTitle"));
    }

    static DownloadEntry? Entry(MainWindow window) => window.Downloads.Entries.FirstOrDefault();

    [AvaloniaFact]
    public async Task MovieAndSeasonLandInTheDownloadFolderNamedAsDownloadNamingSays()
    {
        var window = await SignedIn();
        // The film as the catalogue lists it: its year is the one the file name takes.
        await DownloadTitle(window, new("201", MediaKind.Movie, "The Silent Harbor (2019)", "10", "", Year: "2019"));
        await Confirm(window, "ConfirmDownload");
        await DownloadTitle(window, new("301", MediaKind.Series, "Harbor Precinct", "20", ""));
        (await Owned<CheckBox>(window, "SelectWholeSeason")).IsChecked = true;
        await Confirm(window, "StartEpisodeDownloads");
        // Four entries: the movie and three episodes of the season.
        await Until(() => window.Downloads.Entries.Count == 4 && window.Downloads.Entries.All(e => e.Status == DownloadStatus.Completed));
        Assert.True(File.Exists(Path.Combine(Folder, "Movies", "The Silent Harbor (2019).mp4")));
        foreach (var episode in new[] { "S01E01", "S01E02", "S01E03" })
            Assert.True(File.Exists(Path.Combine(Folder, "Series", "Harbor Precinct", "Season 01", $"Harbor Precinct - {episode}.mp4")));
        // Removing with deleteFile cleans up the files this test created in its folder.
        foreach (var entry in window.Downloads.Entries) await window.Downloads.RemoveAsync(entry.Id, deleteFile: true);
    }

    [AvaloniaFact]
    public async Task DownloadsPagePausesResumesFromTheByteOffsetPlaysOfflineAndDeletes()
    {
        using var line = new OneConnectionLine();
        var window = await SignedIn(line.Server);
        await DownloadTitle(window, new("201", MediaKind.Movie, "The Silent Harbor (2019)", "10", ""));
        await Confirm(window, "ConfirmDownload");
        await window.NavigateAsync("Downloads");
        // Pausing only after some bytes have arrived makes it interrupt a transfer that is already
        // running.
        await Until(() => Entry(window)?.Received > 0 && Find<Button>(window, "PauseDownload") != null);
        Click(Find<Button>(window, "PauseDownload"));
        // The .part length is read only after the transfer stops, so it can't grow between this
        // read and the resume.
        await Until(() => !window.Downloads.IsTransferring && Find<Button>(window, "ResumeDownload") != null);
        var offset = new FileInfo(Entry(window)!.FilePath + ".part").Length;
        Click(Find<Button>(window, "ResumeDownload"));
        await Until(() => Find<Button>(window, "PlayDownload") != null);
        // The resume has to ask for exactly the bytes the .part file already held.
        Assert.Equal($"bytes={offset}-", line.Ranges.Last());
        // The finished file has to match a direct fetch from the provider, so no part was repeated
        // or lost across the pause.
        Assert.Equal(await new HttpClient().GetByteArrayAsync($"{StandIns.Provider}/movie/{StandIns.User}/{StandIns.Password}/201.mp4"), File.ReadAllBytes(Entry(window)!.FilePath));

        Click(Find<Button>(window, "PlayDownload"));
        await Until(() => window.ActivePlayer != null);
        // A finished download plays from the local file, not as a stream.
        Assert.False(window.ActivePlayer!.IsStreaming);
        await window.ActivePlayer.ClosePlaybackAsync();

        var file = Entry(window)!.FilePath;
        Click(Find<Button>(window, "DeleteDownload"));
        await Confirm(window, "ConfirmDeleteDownload");
        await Until(() => window.Downloads.Entries.Count == 0 && !File.Exists(file));
    }

    [AvaloniaFact]
    public async Task OnAOneConnectionLineDownloadsWaitForPlaybackAndThenContinue()
    {
        using var line = new OneConnectionLine();
        var window = await SignedIn(line.Server);
        await DownloadTitle(window, new("201", MediaKind.Movie, "The Silent Harbor (2019)", "10", ""));
        await Confirm(window, "ConfirmDownload");
        await Until(() => Entry(window)?.Received > 0);
        // Playback on a one-connection line raises a dialog first. The play task finishes only
        // after that dialog is confirmed.
        var play = window.PlayAsync(new CatalogItem("203", MediaKind.Movie, "Last Train to Bremen", "11", ""));
        await Confirm(window, "PauseDownloadsForPlayback");
        await play;
        // Suspended marks a download that was paused for playback, as opposed to one the user
        // paused.
        Assert.True(Entry(window) is { Status: DownloadStatus.Paused, Suspended: true });
        // A download started while the stream plays waits for it too.
        await DownloadTitle(window, new("204", MediaKind.Movie, "Paper Planets", "12", ""));
        await Confirm(window, "ConfirmDownload");
        await Until(() => window.Downloads.Entries.Count == 2);
        // The second download is queued straight into Paused while the stream holds the line.
        Assert.All(window.Downloads.Entries, e => Assert.Equal(DownloadStatus.Paused, e.Status));

        await window.ActivePlayer!.ClosePlaybackAsync();
        // Closing playback has to let both held downloads go on to completion.
        await Until(() => window.Downloads.Entries.All(e => e.Status == DownloadStatus.Completed));
        foreach (var entry in window.Downloads.Entries) await window.Downloads.RemoveAsync(entry.Id, deleteFile: true);
    }

    /// <summary>The stand-in provider behind a line that allows one connection and hands out its files slowly;
    /// it notes the ranges asked of them.</summary>
    sealed class OneConnectionLine : IDisposable
    {
        readonly HttpListener _listener = new();
        readonly HttpClient _http = new();
        public readonly List<string> Ranges = [];
        public string Server { get; }

        public OneConnectionLine()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Server = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Server + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening) _ = Forward(await _listener.GetContextAsync());
            });
        }

        async Task Forward(HttpListenerContext context)
        {
            // RawUrl keeps the path and query, so the request goes to StandIns.Provider unchanged
            // apart from the host.
            var request = new HttpRequestMessage(HttpMethod.Get, StandIns.Provider + context.Request.RawUrl);
            var range = context.Request.Headers["Range"];
            if (range is not null) request.Headers.TryAddWithoutValidation("Range", range);
            // Only file requests under /movie/ are recorded, with an empty string when no Range
            // was sent.
            var file = context.Request.RawUrl!.StartsWith("/movie/");
            if (file) lock (Ranges) Ranges.Add(range ?? "");
            // ResponseHeadersRead lets the body be streamed on in chunks instead of being buffered
            // whole.
            using var answer = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            var response = context.Response;
            response.StatusCode = (int)answer.StatusCode;
            response.ContentType = answer.Content.Headers.ContentType?.ToString();
            if (answer.Content.Headers.ContentRange is { } served) response.AddHeader("Content-Range", served.ToString());
            try
            {
                if (!file)
                {
                    // The rewrite applies only if the provider's answer carries exactly
                    // "max_connections":"2"; then the window sees a one-connection line.
                    var body = (await answer.Content.ReadAsStringAsync()).Replace("\"max_connections\":\"2\"", "\"max_connections\":\"1\"");
                    await response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                }
                else
                {
                    // When the provider gives no length, it becomes 0.
                    response.ContentLength64 = answer.Content.Headers.ContentLength ?? 0;
                    var stream = await answer.Content.ReadAsStreamAsync();
                    var buffer = new byte[32 * 1024];
                    // 32 KB every 25 ms is at most about 1.3 MB per second (32 768 bytes × 40
                    // chunks).
                    for (int read; (read = await stream.ReadAsync(buffer)) > 0; await Task.Delay(25))
                        await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
                }
                response.Close();
            }
            catch (HttpListenerException) { }
        }

        public void Dispose() => _listener.Close();
    }
}
