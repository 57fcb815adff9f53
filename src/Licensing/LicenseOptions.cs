/*
 * Licensing settings: on/off switch, server URL, key, sim id, PEM public key, offline grace days
 * and check-in hours.
 */
namespace Links.Bridge.Licensing;

public sealed class LicenseOptions
{
    public bool Enabled { get; set; }
    public string ServerUrl { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string SimId { get; set; } = "";
    public string PublicKeyPem { get; set; } = "";
    public double OfflineGraceDays { get; set; } = 14;
    public double CheckInIntervalHours { get; set; } = 24;
}
