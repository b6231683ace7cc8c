namespace BriroRa.Desktop;

/// <summary>The placeholder a loading page shows; Cards and TvEpg fall back to the poster layout.</summary>
internal enum SkeletonLayout { Posters, Cards, Detail, Live, TvEpg }
