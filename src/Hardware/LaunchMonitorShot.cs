namespace Links.Bridge.Hardware;

/// <summary>
/// A reading from a launch monitor: speed (m/s), spin (rpm) and launch
/// angles (deg) for a ball, with the monitor's confidence values as reported.
/// </summary>
public sealed record LaunchMonitorShot
{
    public double VelocityMps { get; init; }

    public double VLaunchDeg { get; init; }

    public double HLaunchDeg { get; init; }

    public double TotalSpinRpm { get; init; }

    /// <summary>
    /// Spin components as reported; nothing here checks that they add up to TotalSpinRpm.
    /// </summary>
    public double SpinRifle { get; init; }

    public double SpinBack { get; init; }

    public double SpinSide { get; init; }

    public double SpinConfidence { get; init; }

    public double TrajectoryConfidence { get; init; }

    public int ShotIndex { get; init; }

    public int CameraCount { get; init; }

    /// <summary>
    /// Null when the shot carries no club data.
    /// </summary>
    public LaunchMonitorClubData? ClubData { get; init; }
}
