using Links.Bridge.GSPro;
using Links.Bridge.Hardware;

namespace Links.Bridge.Conversion;

/// <summary>
/// Turns a launch monitor reading into the simulator's ball and club data, applying the bay's
/// spin and confidence settings.
/// </summary>
public static class ShotConverter
{
    private const double MphPerMps = 2.2369362920544;

    /// <summary>Null when a ball reading is NaN or infinite, since the simulator cannot use it.</summary>
    public static ConvertedShot? ToGSPro(LaunchMonitorShot shot, BridgeOptions options)
    {
        double[] readings = [shot.VelocityMps, shot.VLaunchDeg, shot.HLaunchDeg, shot.TotalSpinRpm,
            shot.SpinRifle, shot.SpinBack, shot.SpinSide];
        if (!readings.All(double.IsFinite)) return null;

        // The rifle component is spin about the flight line, so only back and side spin tilt the axis.
        var spinEstimated = shot.SpinConfidence < options.MinSpinConfidence;
        var totalSpin = spinEstimated
            ? AglPhysics.EstimateSpinRpm(shot.VelocityMps, shot.VLaunchDeg)
            : Math.Min(shot.TotalSpinRpm, options.MaxTotalSpinRpm);
        var axisRad = spinEstimated ? 0 : Math.Atan2(shot.SpinSide, shot.SpinBack);

        var backSpin = totalSpin * Math.Cos(axisRad);
        var sideSpin = totalSpin * Math.Sin(axisRad) * options.SideSpinScale;
        if (options.MaxSideSpinRpm > 0)
            sideSpin = Math.Clamp(sideSpin, -options.MaxSideSpinRpm, options.MaxSideSpinRpm);

        // Total and axis are taken again from the scaled and limited parts, so the four agree.
        var ballData = new GSProBallData
        {
            Speed = shot.VelocityMps * MphPerMps,
            SpinAxis = Math.Atan2(sideSpin, backSpin) * 180 / Math.PI,
            TotalSpin = double.Hypot(backSpin, sideSpin),
            BackSpin = backSpin,
            SideSpin = sideSpin,
            HLA = shot.HLaunchDeg,
            VLA = shot.VLaunchDeg
        };

        var club = shot.ClubData;
        var clubTrusted = club is not null && club.SpeedConfidence >= options.MinClubConfidence
            && club.PathConfidence >= options.MinClubConfidence && club.FaceConfidence >= options.MinClubConfidence;
        var clubData = clubTrusted
            ? new GSProClubData
            {
                Speed = club!.SpeedPreImpactMps * MphPerMps,
                AngleOfAttack = club.VertPathAngleDeg,
                Path = club.HorizPathAngleDeg,
                FaceToTarget = club.FaceAngleAtImpactDeg
            }
            : null;

        return new ConvertedShot(ballData, clubData, spinEstimated);
    }
}
