/*
 * Holds one saved provider as mutable properties, with defaults: a 12-hex-digit id from a new
 * GUID, hue 200 and HTTPS on.
 */
namespace BriroRa.Desktop;

/// <summary>One saved provider: server, login and display details.</summary>
internal sealed class ProviderProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
    public string Name { get; set; } = "";
    public int Hue { get; set; } = 200;
    public bool BuiltIn { get; set; }
    public string Host { get; set; } = "";
    public bool UseHttps { get; set; } = true;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public DateTimeOffset? Expires { get; set; }
    public int Channels { get; set; }
    public DateTimeOffset LastUsed { get; set; }

    /// <summary>
    /// The copy is shallow, but every member is a string or value type, so it shares nothing
    /// mutable.
    /// </summary>
    public ProviderProfile Copy() => (ProviderProfile)MemberwiseClone();
}
