namespace BriroRa.Core;

/// <summary>Preferred track per category; an empty value means "player default".</summary>
public sealed record TrackPreference(string Audio = "", string Subtitle = "");
