namespace BriroRa.Desktop;

/// <summary>
/// The command palette's groups. The catalogue sections come first and the commands after them;
/// PaletteSearch buckets by the integer values, so they run from 0 without gaps.
/// </summary>
internal enum PaletteSection { Channels, Movies, Series, Navigation, Actions }
