using Avalonia;
using Avalonia.Media;

namespace BriroRa.Desktop;

// Where to put the picon's plate. What it belongs to depends on what sits beneath it: the light plate goes to a dark logo, the dark plate to a light one, a logo that fills its own frame is shown as it is, and one cut from a plate of its own keeps that plate.
public enum PiconPlate { Light, Dark, Bleed, Own }

// The picon as analysis found it: what it is cropped to, which plate it gets, and the colour of the edges it cut behind.
sealed record PiconLayout(Rect Crop, PiconPlate Plate, Color Fill);
