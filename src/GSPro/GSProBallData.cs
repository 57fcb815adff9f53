namespace Links.Bridge.GSPro;

/// <summary>
/// Ball data of an Open Connect shot; property names are the wire names. Speed is in mph, spins in
/// rpm, angles in degrees.
/// </summary>
public sealed record GSProBallData
{
    public double Speed { get; init; }
    public double SpinAxis { get; init; }
    public double TotalSpin { get; init; }
    public double BackSpin { get; init; }
    public double SideSpin { get; init; }
    public double HLA { get; init; }
    public double VLA { get; init; }
}
