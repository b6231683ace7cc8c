using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>Locally stored privacy choices and dismissed notices. Loads fall back
/// to the defaults on any read or parse error.</summary>
sealed class ManagementPreferences
{
    /// <summary>Whether anonymous usage data may be shared (default on).</summary>
    public bool SharePresence { get; set; } = true;

    /// <summary>Whether crash reports are sent (default on).</summary>
    public bool SendCrashReports { get; set; } = true;

    /// <summary>Keys of the notices that were dismissed; at most 500 are kept.</summary>
    public HashSet<string> DismissedNotices { get; set; } = [];

    public static ManagementPreferences Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<ManagementPreferences>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return new();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Which 500 entries are kept depends on the set's enumeration order, not on when notices
        // were dismissed.
        if (DismissedNotices.Count > 500)
            DismissedNotices = DismissedNotices.TakeLast(500).ToHashSet();
        // Writing a temporary file and moving it over the old one means a failed write leaves the
        // previous file intact.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }

    public static string AccountKey(string server, string username) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server + "\n" + username)));
}
