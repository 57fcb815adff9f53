/*
 * Settings for the GSPro connection: host, port, device name, heartbeat, receive timeout and
 * reconnect retry timing, all in seconds.
 */
namespace Links.Bridge;

public sealed class GSProOptions
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 921;
    public string DeviceId { get; set; } = "Links Bridge";
    public double HeartbeatIntervalSeconds { get; set; } = 5;
    public double ConnectRetrySeconds { get; set; } = 2;
    public double ConnectRetryMaxSeconds { get; set; } = 30;
    public double ReceiveTimeoutSeconds { get; set; } = 20;
}
