namespace BriroRa.Core;

public interface IUpdateService
{
    Task<UpdateStatus> CheckAsync(CancellationToken ct = default);
}

/// <summary>One downloadable build: its version, installer URL, integrity data and
/// a human-readable summary.</summary>
public sealed record AppRelease(string Version, string DownloadUrl, string Sha256, long Size, string Notes);

/// <summary>One notice shown on the start screen.</summary>
public sealed record AppNotice(string Id, string Title, string Body, string Url = "");
