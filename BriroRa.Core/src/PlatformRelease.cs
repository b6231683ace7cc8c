namespace BriroRa.Core;

/// <summary>
/// A release together with the minimum version it applies to.
/// </summary>
public sealed record PlatformRelease(string MinimumVersion, AppRelease Release);
