namespace Links.Bridge.GSPro;

/// <summary>
/// Club data of an Open Connect shot; property names are the wire names. Speed is in mph, angles
/// in degrees.
/// </summary>
public sealed record GSProClubData
{
    public double Speed { get; init; }
    public double AngleOfAttack { get; init; }
    public double FaceToTarget { get; init; }
    public double Path { get; init; }
}
