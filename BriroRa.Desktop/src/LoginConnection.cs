using Avalonia.Controls;

namespace BriroRa.Desktop;

/// <summary>Everything the login form needs from its own Connection presentation: its view,
/// the server box, and delegates into the state that presentation keeps (which mode is
/// selected, HTTPS, expanding it, the enabled state while a sign-in runs).</summary>
internal sealed class LoginConnection
{
    public required Control View { get; init; }

    public required TextBox Server { get; init; }

    /// <summary>
    /// Delegates read the presentation's live state at call time, not a snapshot taken when this
    /// object was built.
    /// </summary>
    public required Func<string> Selected { get; init; }
    public required Func<bool> UseHttps { get; init; }
    public required Action Expand { get; init; }
    public required Action<bool> SetEnabled { get; init; }

    /// <summary>
    /// Compares against the mode key ordinally and case-sensitively.
    /// </summary>
    public bool CustomSelected => Selected() == "custom";
}
