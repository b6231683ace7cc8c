using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>
/// What a failure looks like in a support report: when, in which build and area, on which system, and the chain of exceptions
/// with their stack frames, masked before it is written.
/// </summary>
internal static partial class Diagnostics
{
    /// <summary>How many reports a folder keeps before the oldest go away.</summary>
    private const int Kept = 20;
    /// <summary>Reports from a failure that ended the process are kept longer than the rest.</summary>
    private const int KeptCrashes = 5;
    /// <summary>How many exceptions of a chain of causes a report describes.</summary>
    private const int MaxBlocks = 6;
    private const int MaxMessage = 1000;
    /// <summary>The areas reported by an unhandled exception: they get the longer retention.</summary>
    internal static readonly string[] CrashAreas = ["fatal", "startup"];

    /// <summary>Where the reports were written: next to the application data, never anywhere uploaded.</summary>
    internal static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALDEZA PLAY", "logs");

    /// <summary>
    /// What is loading at the moment of a failure, whatever the work loses.
    /// </summary>
    /// <remarks>
    /// It is only read when a report is being written.
    /// </remarks>
    internal static Func<string>? State { get; set; }

    /// <summary>
    /// Writes a diagnostic report. It never fails and never consumes its exception: it is called from the boundaries that
    /// already handle it, possibly while the disk is no longer giving anything. A report that fails to be written costs the
    /// report, never the work that triggered it.
    /// </summary>
    public static void Record(string area, Exception error)
    {
        // Everything is swallowed here, including a failure to create the folder, so recording a
        // report never throws into the caller.
        try
        {
            var folder = Folder;
            Directory.CreateDirectory(folder);
            var now = DateTimeOffset.UtcNow;
            Write(folder, now, Report(area, error, now));
            Trim(folder, now);
        }
        catch
        {
        }
    }

    internal static string Report(string area, Exception error, DateTimeOffset now)
    {
        var report = new StringBuilder();
        // Every header value is flattened to one line, so a newline in a value cannot forge
        // another header that AreaOf would read back.
        void Header(string key, string value) => report.Append(key).Append(": ").Append(OneLine(value)).Append('\n');
        Header("Time", now.ToString("O", CultureInfo.InvariantCulture));
        // The four-part assembly version tells one build from another.
        Header("Version", typeof(Diagnostics).Assembly.GetName().Version?.ToString() ?? "?");
        Header("Area", area);
        Header("OS", OperatingSystemName());
        Header("Runtime", RuntimeInformation.FrameworkDescription + " · " + RuntimeInformation.ProcessArchitecture);
        // The system's language and the one the application is shown in.
        Header("Language", CultureInfo.CurrentUICulture.Name + " · app " + L.Culture.TwoLetterISOLanguageName);
        // A failure caused by memory or a thread that will not start is indistinguishable from any other one without these.
        Header("Process", ProcessLine());
        Header("State", StateLine());
        report.Append('\n');
        var blocks = 0;
        Describe(report, error, prefix: "", ref blocks);
        // Masking runs over the whole text, headers and frames alike, so nothing is written
        // unmasked.
        return Redaction.Mask(report.ToString());
    }

    private static void Describe(StringBuilder report, Exception error, string prefix, ref int blocks)
    {
        // The counter is shared across the whole recursion, so an aggregate with many inner
        // exceptions still yields at most six blocks in all, counted depth-first.
        if (blocks++ >= MaxBlocks) return;
        report.Append(prefix).Append(error.GetType().FullName);
        var message = OneLine(error.Message);
        if (message is { Length: > 0 }) report.Append(": ").Append(message.Length > MaxMessage ? message[..MaxMessage] + " …" : message);
        report.Append('\n');
        var details = Details(error);
        if (details is { Length: > 0 }) report.Append("  ").Append(details).Append('\n');
        foreach (var frame in Frames(error.StackTrace)) report.Append(frame).Append('\n');
        // An AggregateException's inner exceptions are all described, in place of its single
        // InnerException.
        var causes = error is AggregateException aggregate ? aggregate.InnerExceptions : error.InnerException is null ? [] : [error.InnerException];
        foreach (var cause in causes) Describe(report, cause, prefix: "Caused by: ", ref blocks);
    }

    /// <remarks>The fields that tell apart failures of the same type: the HTTP status, the socket or native error code, the
    /// refused parameter.</remarks>
    private static string? Details(Exception error)
    {
        var parts = new List<string>();
        switch (error)
        {
            case ServiceException service:
                parts.Add("Failure: " + service.Failure);
                if (service.StatusCode is { } status) parts.Add("HTTP " + (int)status);
                if (service.Action is { Length: > 0 } action) parts.Add("action " + action);
                break;
            case HttpRequestException http:
                if (http.StatusCode is { } code) parts.Add("HTTP " + (int)code);
                if (http.HttpRequestError != HttpRequestError.Unknown) parts.Add("error " + http.HttpRequestError);
                break;
            case SocketException socket:
                parts.Add($"socket {socket.SocketErrorCode} ({socket.ErrorCode})");
                break;
            case System.ComponentModel.Win32Exception win32:
                parts.Add("native error " + win32.NativeErrorCode);
                break;
            case ArgumentException { ParamName: { Length: > 0 } name }:
                parts.Add("parameter " + name);
                break;
            // This case comes after the more specific ones: SocketException and Win32Exception are
            // ExternalException types themselves and have already matched above.
            case IOException or UnauthorizedAccessException or ExternalException:
                parts.Add($"HResult 0x{error.HResult:X8}");
                break;
        }
        return string.Join(" · ", parts);
    }

    /// <summary>Each frame keeps its method, and its source file and line below the sources folder; the rest of a path is
    /// dropped.</summary>
    private static IEnumerable<string> Frames(string? trace)
    {
        if (string.IsNullOrWhiteSpace(trace)) yield break;
        foreach (var raw in trace.Split('\n'))
        {
            var frame = raw.TrimEnd('\r');
            if (frame.Trim().Length == 0) continue;
            yield return FrameSource().Replace(frame, match =>
                " in " + SourcePath(match.Groups["path"].Value) + ":line " + match.Groups["line"].Value);
        }
    }

    /// <remarks>What identifies the code is what is below its sources folder, the same whoever built it. A path without a
    /// sources folder keeps a single last name only, because the folders it passes through are as often personal as
    /// shared.</remarks>
    private static string SourcePath(string path)
    {
        var normalized = path.Replace('\\', '/');
        var sources = normalized.LastIndexOf("/src/", StringComparison.OrdinalIgnoreCase);
        // The cut is made on the original path at the index found in the normalized copy.
        // Replacing a character does not change the length, so the indexes line up.
        // "C:\b\src\App\X.cs" becomes "src\App\X.cs".
        if (sources >= 0) return path[(sources + 1)..];
        var separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        return separator < 0 ? path : path[(separator + 1)..];
    }

    /// <remarks>The system's family, version and architecture, kept within 80 characters.</remarks>
    internal static string OperatingSystemName()
    {
        var family = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : RuntimeInformation.OSDescription;
        var line = OneLine($"{family} {Environment.OSVersion.Version} {RuntimeInformation.OSArchitecture}");
        return line.Length <= 80 ? line : line[..80];
    }

    private static string ProcessLine()
    {
        try
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            // The time is local on both sides because StartTime is local. Hours are not wrapped at
            // 24, so a process 30 hours old shows "30:00:00".
            var up = DateTime.Now - process.StartTime;
            return $"up {(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00} · {process.WorkingSet64 / 1048576} MB · managed {GC.GetTotalMemory(forceFullCollection: false) / 1048576} MB";
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception) { return "unavailable"; }
    }

    private static string StateLine()
    {
        try { return State?.Invoke() ?? "no window"; }
        // An out-of-memory failure is let through rather than reported as an unavailable state.
        catch (Exception error) when (error is not OutOfMemoryException) { return "unavailable"; }
    }

    private static string OneLine(string? text) => Whitespace().Replace(text ?? "", " ").Trim();

    private static void Write(string folder, DateTimeOffset now, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Up to ten names are tried, each one millisecond later. If all ten exist, the report is
        // dropped without an error.
        for (var offset = 0; offset < 10; offset++)
        {
            var name = $"error-{now.UtcDateTime.AddMilliseconds(offset):yyyyMMdd-HHmmssfff}-{Environment.ProcessId}.txt";
            var path = Path.Combine(folder, name);
            try
            {
                using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                output.Write(bytes);
                return;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Two failures in the same instant: the next name is tried rather than one being lost.
            }
        }
    }

    /// <remarks>The newest reports are kept; of the older ones, a few crash reports from the last week are spared, because
    /// that is when the application was no longer there to be asked.</remarks>
    private static void Trim(string folder, DateTimeOffset now)
    {
        var spared = 0;
        // The 20 newest files are never touched, whatever their area.
        foreach (var old in new DirectoryInfo(folder).GetFiles("error-*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Skip(Kept))
        {
            // At most five older crash or startup reports under seven days old are spared. Any
            // further ones are deleted like the rest.
            if (spared < KeptCrashes && now.UtcDateTime - old.LastWriteTimeUtc < TimeSpan.FromDays(7) && CrashAreas.Contains(AreaOf(old.FullName))) { spared++; continue; }
            try { old.Delete(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The area a report was filed under, read back out of its header.</summary>
    internal static string? AreaOf(string path)
    {
        try
        {
            // The Area header sits within the first lines of a report, so at most 12 lines are
            // read and a large stack trace is never loaded.
            foreach (var line in File.ReadLines(path).Take(12))
                if (line.StartsWith("Area: ", StringComparison.Ordinal)) return line[6..].Trim();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return null;
    }

    [GeneratedRegex(@" in (?<path>.+?):line (?<line>\d+)\s*$")]
    private static partial Regex FrameSource();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
