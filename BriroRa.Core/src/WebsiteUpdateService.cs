/*
 * Two update services that make no request and return an unconfigured status that carries only a
 * localized message.
 */
namespace BriroRa.Core;

public sealed class WebsiteUpdateService(string version) : IUpdateService
{
    public Task<UpdateStatus> CheckAsync(CancellationToken ct = default) => Task.FromResult(new UpdateStatus(version,
        Localization.T("Neue Versionen gibt es auf player-downloads.example.", "New versions are available on player-downloads.example."), Configured: false));
}

public sealed class UnconfiguredUpdateService : IUpdateService
{
    /// <summary>
    /// Reports a fixed version string instead of a version passed in.
    /// </summary>
    public Task<UpdateStatus> CheckAsync(CancellationToken ct = default) => Task.FromResult(new UpdateStatus("0.1.10",
        Localization.T("Entwicklungsbuild: Der öffentliche Schlüssel des Release-Panels ist noch nicht eingerichtet.", "Development build: the release panel public key has not been configured."), Configured: false));
}
