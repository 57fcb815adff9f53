namespace Links.Bridge.Conversion;

/// <summary>
/// A plain impact model of club face and ball. The ball leaves the face at a dynamic loft L: along
/// the face normal it takes NormalTransfer times the club's normal speed, and across the face it
/// rolls off, so its spin speed at the surface is RollSpinRatio times its speed across the face.
/// The launch therefore sits below L by the angle of that cross-face speed, and the smash factor
/// falls as L rises.
/// </summary>
public static class AglPhysics
{
    private const double BallRadiusM = 0.02135;
    private const double BallMassKg = 0.0459;
    private const double HeadMassKg = 0.2;
    private const double Restitution = 0.83;
    /// <summary>Ball speed along the face normal per unit of club speed along it.</summary>
    private const double NormalTransfer = (1 + Restitution) / (1 + BallMassKg / HeadMassKg);
    /// <summary>Surface spin speed of a ball rolling off the face per unit of its speed across the face.</summary>
    private const double RollSpinRatio = 2.5;
    /// <summary>
    /// How far across the face the ball leaves: tan(departure) = FaceGrip·sin²L, so the face grips
    /// the ball more as it opens up.
    /// </summary>
    private const double FaceGrip = 0.67;
    /// <summary>Below this ball speed (a putt) the impact model means nothing.</summary>
    private const double MinFullSwingMps = 10;
    private const double RpmPerRadPerSecond = 60 / (2 * Math.PI);
    private const double RadPerDeg = Math.PI / 180;

    /// <summary>
    /// The club-head speed that would have launched the ball, from the loft that launch and spin
    /// imply; null for a putt or a reading the model cannot use.
    /// </summary>
    public static double? TryGetClubSpeedMps(double ballSpeedMps, double vlaDeg, double totalSpinRpm)
    {
        // Comparisons with NaN are false, and infinite readings end in a non-finite speed below.
        if (!(ballSpeedMps >= MinFullSwingMps && vlaDeg > 0 && totalSpinRpm > 0)) return null;

        var surfaceSpeed = totalSpinRpm / RpmPerRadPerSecond * BallRadiusM;
        var departure = Math.Asin(surfaceSpeed / RollSpinRatio / ballSpeedMps);
        var loft = vlaDeg * RadPerDeg + departure;
        var clubSpeed = ballSpeedMps * Math.Cos(departure) / (NormalTransfer * Math.Cos(loft));
        return double.IsFinite(clubSpeed) && clubSpeed > 0 ? clubSpeed : null;
    }

    /// <summary>
    /// The spin the same model gives for a ball speed and launch angle, for shots whose measured
    /// spin is not trusted.
    /// </summary>
    public static double EstimateSpinRpm(double ballSpeedMps, double vlaDeg)
    {
        // launch = L − departure(L); departure changes slower than L, so this iteration settles.
        var launch = vlaDeg * RadPerDeg;
        var departure = 0.0;
        for (var i = 0; i < 50; i++)
        {
            var sinLoft = Math.Sin(launch + departure);
            departure = Math.Atan(FaceGrip * sinLoft * sinLoft);
        }
        var surfaceSpeed = RollSpinRatio * ballSpeedMps * Math.Sin(departure);
        return surfaceSpeed / BallRadiusM * RpmPerRadPerSecond;
    }
}
