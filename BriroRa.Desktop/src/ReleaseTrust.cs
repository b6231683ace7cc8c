using BriroRa.Core;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace BriroRa.Desktop;

/// <summary>
/// Overwrites the update key and panel URL in a config with values from an embedded resource, so
/// user-editable settings cannot redirect updates.
/// </summary>
internal static class ReleaseTrust
{
    public static string AppVersion =>
        typeof(ReleaseTrust).Assembly.GetName().Version?.ToString(3) ?? "0.1.10";

    public static void Apply(AppConfig config)
    {
        using Stream? resource = typeof(ReleaseTrust).Assembly.GetManifestResourceStream("UpdateTrust");
        if (resource is null)
            throw new InvalidDataException("Missing compiled release trust.");
        // Any of the checks failing throws rather than leaving the config half-updated; both
        // fields are assigned only after all checks pass.
        AppConfig? trusted = JsonSerializer.Deserialize<AppConfig>(resource)
            ?? throw new InvalidDataException("Invalid compiled release trust.");
        // A blank compiled key (a source checkout) is copied too, so a key from the user's
        // settings never stands in for it and the callers leave the panel off.
        if (trusted.UpdatePublicKey is null || !ReleaseVersions.IsHttps(trusted.PanelUrl))
            throw new InvalidDataException("Invalid compiled update service.");

        config.UpdatePublicKey = trusted.UpdatePublicKey;
        config.PanelUrl = trusted.PanelUrl;
    }
}
