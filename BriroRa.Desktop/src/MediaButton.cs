namespace BriroRa.Desktop;

/// <summary>A button pressed on the system media controls.</summary>
internal enum MediaButton { Play, Pause, PlayPause, Stop, Next, Previous }
