/*
 * Immutable records holding snapshots of removed history and list entries, a login route result,
 * and endpoint probe results that carry a classified issue.
 */
using System;
using System.Collections.Generic;

namespace BriroRa.Core;

public sealed record HistoryRemoval(string ItemKey, IReadOnlyDictionary<string, WatchProgress> Entries, bool WasHidden);

public sealed record HistoryClear(IReadOnlyDictionary<string, WatchProgress> Entries, IReadOnlyCollection<string> Hidden);

public sealed record ListRemoval(string Id, string Name, IReadOnlyList<CatalogItem> Items, int Index);

public sealed record LoginRoute(string Server, bool Downgraded, int Attempts);

public enum EndpointIssue { None, Unresolvable, Blocked, Intercepted, Interrupted }

public sealed record EndpointProbe(string Server, EndpointIssue Issue, TimeSpan Latency)
{
    /// <summary>
    /// Latency is not considered here; any issue other than None, including Interrupted, makes the
    /// probe unreachable.
    /// </summary>
    public bool Reachable => Issue == EndpointIssue.None;
}
