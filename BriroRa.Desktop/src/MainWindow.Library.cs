/*
 * Bundles what a catalog preload shares, namely owner, cancellation token, sign-in flag, failure
 * list and live-load task, and fetches trends through the owner's _tmdb with that token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using BriroRa.Core;

namespace BriroRa.Desktop;

public sealed partial class MainWindow
{
    private sealed partial class CatalogPreloadScope
    {
        public MainWindow owner;
        public CancellationToken ct;
        public bool signingIn;
        public List<Exception> failures;
        public Task<int> liveLoad;

        internal Task<IReadOnlyList<TmdbTitle>> LoadTrendsAsync() => owner._tmdb.TrendsAsync(ct);
    }
}
