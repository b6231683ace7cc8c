namespace BriroRa.Core;

/// <summary>What the panel hands out when a device is registered: the id to show and the token later checks are signed with.</summary>
public sealed record PanelRegistration(string Id, string Token);

/// <summary>The panel's announcements.</summary>
public sealed record PanelMessages(AppNotice[] Messages);

/// <summary>
/// At is a long timestamp whose unit the record does not fix.
/// </summary>
public sealed record CrashReportEntry(string Name, string Area, long At, string Text);

public sealed record CrashReportBundle(string Install, string Version, string Os, IReadOnlyList<CrashReportEntry> Reports);

/// <summary>
/// RetryAfter is null when the upload result names no delay.
/// </summary>
public sealed record CrashUploadResult(int Status, TimeSpan? RetryAfter);
