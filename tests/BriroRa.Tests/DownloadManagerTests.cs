/*
 * Tests DownloadManager against an HttpListener on a loopback port that serves one random 600
 * 000-byte body. The listener records every Range header in order and can stall its first answer,
 * ignore Range, or answer with another content type or status. Download builds one entry, or a
 * state file an interrupted run would have left, runs a manager with a 2-second stall timeout, and
 * polls until the entry completes or fails. Each test instance has its own temporary folder, and
 * Dispose frees a stalled answer before closing the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroRa.Tests;

public class DownloadManagerTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Random bytes make the final file comparison catch any misplaced or repeated chunk.
    /// </summary>
    readonly byte[] _body = RandomNumberGenerator.GetBytes(600_000);
    /// <summary>
    /// Handlers run on separate tasks, so each one adds its Range header under a lock. The index it
    /// takes tells which request was first.
    /// </summary>
    readonly List<string?> _ranges = [];
    readonly HttpListener _listener = new();
    /// <summary>
    /// This holds the stalled first answer open. Nothing completes it during a test, so the manager
    /// has to give up through its stall timeout.
    /// </summary>
    readonly TaskCompletionSource _release = new();
    Uri _url = null!;

    /// <summary>Serves the film from 127.0.0.1, honouring Range unless told not to; the first answer may stop after 200 000 bytes and hang.</summary>
    void Serve(bool stallFirst = false, bool honourRange = true, string type = "video/mp4", HttpStatusCode status = HttpStatusCode.OK)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(_url.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    var range = context.Request.Headers["Range"];
                    int first;
                    lock (_ranges) { first = _ranges.Count; _ranges.Add(range); }
                    var response = context.Response;
                    // For example, "bytes=200000-" gives 200000, status 206, Content-Range "bytes
                    // 200000-599999/600000" and a length of 400000. With honourRange false, from
                    // stays 0 and the whole body goes out with a plain status.
                    var from = honourRange && range is not null ? int.Parse(range["bytes=".Length..].TrimEnd('-')) : 0;
                    // A range asking for byte 0 still gets the plain status (200 by default), not
                    // 206.
                    response.StatusCode = from > 0 ? 206 : (int)status;
                    response.ContentType = type;
                    if (from > 0) response.AddHeader("Content-Range", $"bytes {from}-{_body.Length - 1}/{_body.Length}");
                    response.ContentLength64 = _body.Length - from;
                    if (stallFirst && first == 0)
                    {
                        // It writes and flushes the first 200 000 bytes so the client can receive
                        // them, waits on _release, and then aborts the connection instead of
                        // finishing it.
                        await response.OutputStream.WriteAsync(_body.AsMemory(0, 200_000));
                        await response.OutputStream.FlushAsync();
                        await _release.Task;
                        response.Abort();
                        return;
                    }
                    await response.OutputStream.WriteAsync(_body.AsMemory(from));
                    response.Close();
                });
            }
        });
    }

    /// <summary>Enqueues the film, or with stored, finds it in the state file as an app that stopped mid-download left it.</summary>
    async Task<DownloadEntry> Download(string? partial = null, TimeSpan[]? retries = null, bool stored = false)
    {
        var entry = new DownloadEntry { Item = new CatalogItem("5", MediaKind.Movie, "Heat", "1", ""), Title = "Heat", FilePath = Path.Combine(_dir, "Heat.mp4") };
        // "stale bytes" is 11 characters, so a manager that resumes asks for "bytes=11-".
        if (partial is not null) File.WriteAllText(entry.FilePath + ".part", partial);
        var state = Path.Combine(_dir, "downloads.json");
        if (stored)
        {
            // A stored entry in Downloading status, with no manager running, is what an app that
            // stopped mid-download leaves in the state file.
            entry.Status = DownloadStatus.Downloading;
            File.WriteAllText(state, JsonSerializer.Serialize(new[] { entry }));
        }
        // Every entry resolves to the same URL on the local server. Unless a test passes its own
        // list, one immediate retry is allowed.
        using var manager = new DownloadManager(state, _ => new Uri(_url, "movie/5.mp4"),
            stallTimeout: TimeSpan.FromSeconds(2), retryDelays: retries ?? [TimeSpan.Zero]);
        // After loading, the test watches the manager's own entry object, because the one it wrote
        // to the file is a separate instance.
        if (stored) { await manager.LoadAsync(); entry = manager.Entries.Single(); }
        else await manager.EnqueueAsync([entry]);
        // 600 polls of 50 ms cap the wait at about 30 seconds. The entry comes back in whatever
        // state it reached, so the assertions catch a timeout.
        for (var i = 0; i < 600 && entry.Status is not (DownloadStatus.Completed or DownloadStatus.Failed); i++) await Task.Delay(50);
        return entry;
    }

    public void Dispose()
    {
        // Releasing first lets a stalled handler abort its answer before the listener closes.
        _release.TrySetResult();
        _listener.Close();
    }

    [Fact]
    public async Task InterruptedDownloadResumesFromItsByteOffset()
    {
        Serve(stallFirst: true);
        var entry = await Download();
        Assert.Equal(DownloadStatus.Completed, entry.Status);
        // The retry asks for the rest from what had arrived before the stall (all of the 200 000 bytes unless the
        // machine was slow to read them).
        Assert.Null(_ranges[0]);
        // The resume offset has to be more than zero and no more than the 200 000 bytes that were
        // sent.
        Assert.InRange(int.Parse(_ranges[1]!["bytes=".Length..].TrimEnd('-')), 1, 200_000);
        // Exactly two requests: the stalled one and a single resume.
        Assert.Equal(2, _ranges.Count);
        Assert.Equal(_body, File.ReadAllBytes(entry.FilePath));
        Assert.False(File.Exists(entry.FilePath + ".part"));
    }

    [Fact]
    public async Task DownloadRunningWhenTheAppStoppedGoesOnAtTheNextStart()
    {
        Serve();
        var entry = await Download(stored: true);
        Assert.Equal(DownloadStatus.Completed, entry.Status);
        Assert.Equal(_body, File.ReadAllBytes(entry.FilePath));
    }

    [Fact]
    public async Task ServerIgnoringRangeStartsTheFileAgain()
    {
        Serve(honourRange: false);
        var entry = await Download(partial: "stale bytes");
        Assert.Equal(DownloadStatus.Completed, entry.Status);
        // One request only: the manager asked for byte 11 onwards, got the whole body with a 200,
        // and the file still matches the body, so the 11 stale bytes were dropped, not kept in
        // front.
        Assert.Equal(["bytes=11-"], _ranges);
        Assert.Equal(_body, File.ReadAllBytes(entry.FilePath));
    }

    [Fact]
    public async Task PageInsteadOfTheFileIsNotSaved()
    {
        Serve(type: "text/html");
        // With no retries, an HTML answer must fail at once, and neither the file nor its .part
        // may remain.
        var entry = await Download(retries: []);
        Assert.Equal(DownloadStatus.Failed, entry.Status);
        Assert.Empty(Directory.GetFiles(_dir, "Heat*"));
    }

    [Fact]
    public async Task MissingFileFailsWithoutRetrying()
    {
        Serve(status: HttpStatusCode.NotFound);
        // Two retries are allowed, yet only one request is made, because a 404 is not retried.
        var entry = await Download(retries: [TimeSpan.Zero, TimeSpan.Zero]);
        Assert.Equal(DownloadStatus.Failed, entry.Status);
        Assert.Single(_ranges);
    }
}
