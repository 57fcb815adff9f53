/*
 * Immutable license record holding a sim identifier, key, plan, and validity window.
 */
namespace Links.Bridge.Licensing;

public sealed record LicensePayload
{
    public string SimId { get; init; } = "";

    public string LicenseKey { get; init; } = "";

    /// <summary>
    /// Defaults to "standard" unless an initializer sets it.
    /// </summary>
    public string Plan { get; init; } = "standard";

    public DateTimeOffset IssuedAt { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }
}
