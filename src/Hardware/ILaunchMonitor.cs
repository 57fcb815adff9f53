namespace Links.Bridge.Hardware;

/// <summary>
/// What the bridge needs from a launch monitor, so the mock and the 3Trak SDK can stand in for each
/// other; the bridge disposes it when it stops.
/// </summary>
public interface ILaunchMonitor : IDisposable
{
    string Name { get; }

    /// <summary>False when the device is not usable yet; the bridge retries.</summary>
    bool Initialize();

    void Arm(ArmMode mode);

    void Disarm();

    void SetHandedness(Handedness handedness);

    bool IsBallDetected();

    /// <summary>The completed shot since arming, or null while none is ready.</summary>
    LaunchMonitorShot? PollShot();
}
