using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// <summary>In-place update: a detached installer swaps the contents of the
/// running app bundle for the newer one, then relaunches it.</summary>
static class MacUpdater
{
    /// <summary>The .app directory containing this executable; null for a copy that
    /// does not run from inside an app bundle.</summary>
    internal static string? BundlePath(string baseDirectory)
    {
        var directory = new DirectoryInfo(baseDirectory.TrimEnd('/', '\\'));
        // The x64 app's executable sits in Contents/MacOS/x64.
        if (directory.Name is "arm64" or "x64" &&
            directory.Parent is { Name: "MacOS" } macos)
            directory = macos;
        // Contents/MacOS/
        if (directory.Name != "MacOS")
            return null;
        if (directory.Parent is not { Name: "Contents" } contents || contents.Parent is not { } bundle || !bundle.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            return null;
        return bundle.FullName;
    }

    /// <summary>Whether the bundle can be replaced in place: not on a mounted disk
    /// image, not a translocated copy, and writable where it lies.</summary>
    internal static bool CanReplace(string bundle)
    {
        // A bundle on a mounted volume or in a translocated copy is not replaced; the disk image
        // is opened instead.
        if (bundle.StartsWith("/Volumes/", StringComparison.Ordinal) ||
            bundle.Contains("/AppTranslocation/", StringComparison.Ordinal))
            return false;
        var parent = Path.GetDirectoryName(bundle);
        if (parent is null || !Directory.Exists(Path.Combine(bundle, "Contents")))
            return false;
        // Creating and deleting a uniquely named folder beside the bundle tests real write access
        // to the parent, which replacing the bundle needs.
        var probe = Path.Combine(parent, ".RALDEZA-PLAY-write-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(probe);
            Directory.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static string Script()
    {
        using var stream = typeof(MacUpdater).Assembly
            .GetManifestResourceStream("MacUpdateScript") ?? throw new InvalidOperationException("Update script missing.");
        using var reader = new StreamReader(stream);
        // Windows checkouts may deliver CRLF, which bash does not accept; normalize once.
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    internal static bool Start(string dmg, string version, string log)
    {
        var bundle = BundlePath(AppContext.BaseDirectory);
        if (bundle is null || !CanReplace(bundle))
        {
            // Guidance only: the user installs from the disk image themselves.
            Diagnostics.Record("update-install", new IOException("The app cannot replace itself here; the DMG opens for a manual install."));
            var info = new ProcessStartInfo("/usr/bin/open");
            info.ArgumentList.Add(dmg);
            using var opened = Process.Start(info);
            return opened is not null;
        }
        var start = new ProcessStartInfo("/bin/bash")
        {
            UseShellExecute = false,
        };
        // With bash -c, the word after the script becomes $0 and the rest become $1 onward:
        // process id, disk image, bundle, version, log.
        foreach (var argument in new[]
        {
            "-c", Script(), "raldeza-update",
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            dmg, bundle, version, log,
        })
            start.ArgumentList.Add(argument);
        // Only a successful launch is reported; the installer runs detached and its outcome goes
        // to the log.
        using var process = Process.Start(start);
        return process is not null;
    }
}
