/*
 * Deletes files from a profile directory after sign-out. It removes the top level of the session
 * folder, optionally the top level of the connection folder, and any .tmp or .corrupt files
 * anywhere under the profile. IO and access failures are recorded through Diagnostics instead of
 * thrown, so one locked file doesn't stop the rest.
 */
namespace BriroRa.Desktop;

/// <summary>Signing out removes this profile's session files, optionally its connection
/// preferences, and leftover temporary and corrupt files. Everything else in the profile
/// remains untouched.</summary>
internal static class LocalState
{
    public static void ClearSignedOut(string profileDirectory, bool connectionPreferences)
    {
        // Only files directly in these folders go; subfolders and the folders themselves remain.
        DeleteFiles(Path.Combine(profileDirectory, "session"), "*", recursive: false);
        if (connectionPreferences)
            DeleteFiles(Path.Combine(profileDirectory, "connection"), "*", recursive: false);
        DeleteFiles(profileDirectory, "*.tmp", recursive: true);
        DeleteFiles(profileDirectory, "*.corrupt", recursive: true);
    }

    private static void DeleteFiles(string directory, string pattern, bool recursive)
    {
        // A missing folder is a no-op, such as a profile that never stored connection preferences.
        if (!Directory.Exists(directory)) return;
        try
        {
            foreach (string file in Directory.EnumerateFiles(
                         directory, pattern,
                         recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                // The inner catch lets the loop continue past an undeletable file; the outer one
                // covers enumeration failing partway. Other exception types reach the caller.
                try { File.Delete(file); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Diagnostics.Record("local-cleanup", exception);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Record("local-cleanup", exception);
        }
    }
}
