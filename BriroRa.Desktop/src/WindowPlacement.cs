using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace BriroRa.Desktop;

/// <summary>Checks whether a restored window still belongs on this desktop.</summary>
/// <remarks>
/// The frame is kept within the client's own file.
/// One <c>PixelPoint</c> spans every display, in physical pixels.
/// </remarks>
internal static class WindowPlacement
{
    internal static readonly Size Preferred = new(1440, 940);
    internal static readonly Size Minimum = new(1100, 720);

    // Frame chrome the client rectangle does not include.
    internal static readonly Size EstimatedChrome = new(16, 40);

    private const double Breathing = 0.92;

    internal readonly record struct Fit(Size Client, Size Minimum, PixelPoint Position, bool Maximized);
    internal sealed record Saved(int X, int Y, double Width, double Height, bool Maximized);

    /// <summary>The screen a saved frame still lies on, or null when it lies on none.</summary>
    internal static Screen ScreenFor(Saved saved, IReadOnlyList<Screen> screens)
    {
        // The first screen whose working area holds the anchor wins.
        foreach (var screen in screens)
        {
            // 16: the minimum sliver of the top on screen that still keeps the caption in reach.
            var anchor = new PixelPoint(saved.X + (int)(saved.Width * screen.Scaling / 2),
                saved.Y + (int)(16 * screen.Scaling));
            // Anchor is the frame's top centre, 16 scaled pixels down; Width is in
            // device-independent units, so it is scaled to pixels. Example: X 100, Width 1440,
            // Scaling 1.5 gives anchor X 1180.
            if (screen.WorkingArea.Contains(anchor))
            {
                return screen;
            }
        }

        return null;
    }

    /// <summary>
    /// The frame for a screen's working area (physical pixels at <paramref name="scaling"/>): the
    /// saved size and position where they still fit, else the preferred size with some breathing
    /// room, centred. The minimum shrinks on screens smaller than it.
    /// </summary>
    internal static Fit ForScreen(PixelRect workingArea, double scaling, Size chrome, Saved? saved)
    {
        var available = new Size(
            Math.Max(1, workingArea.Width / scaling - chrome.Width),
            Math.Max(1, workingArea.Height / scaling - chrome.Height));
        var minimum = new Size(Math.Min(Minimum.Width, available.Width), Math.Min(Minimum.Height, available.Height));
        var client = saved is null
            ? new Size(
                Math.Max(minimum.Width, Math.Min(Preferred.Width, available.Width * Breathing)),
                Math.Max(minimum.Height, Math.Min(Preferred.Height, available.Height * Breathing)))
            : new Size(
                Math.Clamp(saved.Width, minimum.Width, available.Width),
                Math.Clamp(saved.Height, minimum.Height, available.Height));
        // The whole frame, chrome included, in pixels; it stays inside the working area.
        var frameWidth = (int)Math.Ceiling((client.Width + chrome.Width) * scaling);
        var frameHeight = (int)Math.Ceiling((client.Height + chrome.Height) * scaling);
        var x = saved?.X ?? workingArea.X + (workingArea.Width - frameWidth) / 2;
        var y = saved?.Y ?? workingArea.Y + (workingArea.Height - frameHeight) / 2;
        var position = new PixelPoint(
            Math.Clamp(x, workingArea.X, Math.Max(workingArea.X, workingArea.Right - frameWidth)),
            Math.Clamp(y, workingArea.Y, Math.Max(workingArea.Y, workingArea.Bottom - frameHeight)));
        return new Fit(client, minimum, position, saved?.Maximized == true);
    }

    /// <summary>Applied before the handle exists.</summary>
    internal static void Apply(Window window, Fit fit)
    {
        window.MinWidth = fit.Minimum.Width;
        window.MinHeight = fit.Minimum.Height;
        window.Width = fit.Client.Width;
        window.Height = fit.Client.Height;
        // Manual makes the window keep Position instead of being centred.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Position = fit.Position;

        // After size and position: maximising applies the saved geometry as the restore size.
        if (fit.Maximized)
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    private static string FilePath => Path.Combine(LanguagePreferences.StorageDirectory, "window.json");

    internal static Saved Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
            // A JSON "null" or a zero or negative size counts as nothing saved.
            return saved is { Width: > 0, Height: > 0 } ? saved : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Failures are logged and read as no saved frame.
            Diagnostics.Record("window-placement-load", exception);
            return null;
        }
    }

    internal static void Save(Saved saved)
    {
        try
        {
            Directory.CreateDirectory(LanguagePreferences.StorageDirectory);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(saved));
            // Writing a temporary file and then moving it over means a failed write leaves the
            // previous file whole.
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Record("window-placement-save", exception);
        }
    }
}
