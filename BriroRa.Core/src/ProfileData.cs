/*
 * Adds a large programme-text preference to the shared profile settings.
 */
namespace BriroRa.Core;

public sealed partial class ProfileData
{
    public bool LargeProgramText { get; set; }
}
