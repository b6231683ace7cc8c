using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroRa.Core;

/// <summary>Stored as its number in the downloads file; new entries are Queued (0).</summary>
public enum DownloadStatus { Queued, Downloading, Paused, Completed, Failed }

/// <summary>
/// Pending downloads persist as JSON. Episodes travel with the entry (they can't
/// be re-fetched while offline).
/// </summary>
public sealed class DownloadEntry {
    /// <summary>
    /// A fresh 32-character hex id for new entries; a deserialized entry keeps its saved id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public CatalogItem Item { get; set; } = null!;
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long Received { get; set; }
    public long Total { get; set; }
    public DownloadStatus Status { get; set; }
    public string Error { get; set; } = "";
    public DateTimeOffset Added { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? Finished { get; set; }
    /// <summary>The episode to fetch; null for a movie.</summary>
    public Episode? Episode { get; set; }
    /// <summary>The user paused this one.</summary>
    public bool Suspended { get; set; }

    // Derived.
    [JsonIgnore] public string Key => Episode is null ? Item.Key : $"{Item.Key}:{Episode.Id}";
    /// <summary>
    /// An unknown or zero Total reads as 0; overshoot past Total is clamped to 1, e.g. 150/100
    /// gives 1.
    /// </summary>
    [JsonIgnore] public double Fraction => Total > 0 ? Math.Clamp((double)Received / Total, 0, 1) : 0;
    /// <summary>
    /// Suspended is separate from Status, so a paused entry still counts as pending while its
    /// status is Queued or Downloading.
    /// </summary>
    [JsonIgnore] public bool IsPending => Status is DownloadStatus.Queued or DownloadStatus.Downloading;
    /// <summary>
    /// JsonIgnore keeps the live rate out of persistence; it reads 0 after reload.
    /// </summary>
    [JsonIgnore] public double BytesPerSecond { get; set; }
}
