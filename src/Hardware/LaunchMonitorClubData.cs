/*
 * Immutable record of club measurements: its init-only properties are set only at construction or
 * in a with-expression, and record equality compares every property's value.
 */
namespace Links.Bridge.Hardware;

public sealed record LaunchMonitorClubData
{
    public double SpeedPreImpactMps
    {
        get;
        init;
    }

    public double SpeedPostImpactMps
    {
        get;
        init;
    }

    public double HorizPathAngleDeg
    {
        get;
        init;
    }

    public double VertPathAngleDeg
    {
        get;
        init;
    }

    public double FaceAngleAtImpactDeg
    {
        get;
        init;
    }

    public double LateralBallOffsetM { get; init; }

    /// <summary>
    /// The three confidence values are plain doubles with no range check, so whatever a caller
    /// supplies is kept as given.
    /// </summary>
    public double SpeedConfidence { get; init; }

    public double PathConfidence { get; init; }

    public double FaceConfidence { get; init; }
}
