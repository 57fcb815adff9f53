/*
 * Checks the conversion of launch monitor readings into simulator data against hand-worked
 * numbers. It covers the unit change, the back and side split by spin axis, the bay's spin scale
 * and limits, and the fallbacks for low confidence or non-finite readings. It also checks the
 * impact model's ranges and the Compact Classic putting side.
 */
using Links.Bridge.Conversion;
using Links.Bridge.Hardware;

namespace Links.Bridge.Tests;

public sealed class ConversionTests
{
    private const double MphPerMps = 2.2369362920544;

    /// <summary>
    /// Back 0.8 and side 0.6 give an axis with cosine 0.8 and sine 0.6, so 5000 rpm splits exactly
    /// into 4000 back and 3000 side, which keeps the expected values below round.
    /// </summary>
    private static readonly LaunchMonitorShot Measured = new()
    {
        VelocityMps = 60, VLaunchDeg = 15, HLaunchDeg = -2, TotalSpinRpm = 5000,
        SpinRifle = 0.3, SpinBack = 0.8, SpinSide = 0.6, SpinConfidence = 0.9,
        ClubData = new LaunchMonitorClubData
        {
            SpeedPreImpactMps = 40, HorizPathAngleDeg = 2, VertPathAngleDeg = -4, FaceAngleAtImpactDeg = 1,
            SpeedConfidence = 0.9, PathConfidence = 0.9, FaceConfidence = 0.9
        }
    };

    [Fact]
    public void MeasuredShotWithClubDataConverts()
    {
        var converted = ShotConverter.ToGSPro(Measured, new BridgeOptions())!;

        var ball = converted.BallData;
        Assert.False(converted.SpinEstimated);
        Assert.Equal(60 * MphPerMps, ball.Speed, 6);
        Assert.Equal((15.0, -2.0), (ball.VLA, ball.HLA));
        // The axis comes from side 0.6 and back 0.8 only; the rifle component has no part in it.
        Assert.Equal(Math.Atan2(0.6, 0.8) * 180 / Math.PI, ball.SpinAxis, 6);
        Assert.Equal(5000, ball.TotalSpin, 6);
        Assert.Equal(4000, ball.BackSpin, 6);
        Assert.Equal(3000, ball.SideSpin, 6);
        var club = converted.ClubData!;
        Assert.Equal(40 * MphPerMps, club.Speed, 6);
        Assert.Equal((-4.0, 2.0, 1.0), (club.AngleOfAttack, club.Path, club.FaceToTarget));
    }

    [Fact]
    public void SpinSettingsKeepTheFourSpinValuesAgreeing()
    {
        // Only side spin is scaled: 3000 × 0.5 = 1500 while back stays 4000, so the total becomes
        // about 4272 and the axis narrows.
        var scaled = ShotConverter.ToGSPro(Measured, new BridgeOptions { SideSpinScale = 0.5 })!.BallData;
        Assert.Equal((4000.0, 1500.0), (scaled.BackSpin, scaled.SideSpin));
        Assert.Equal(Math.Sqrt(4000.0 * 4000 + 1500 * 1500), scaled.TotalSpin, 6);
        Assert.Equal(Math.Atan2(1500, 4000) * 180 / Math.PI, scaled.SpinAxis, 6);

        // The clamp cuts side spin from 3000 to 1000 and leaves back spin at 4000.
        var limited = ShotConverter.ToGSPro(Measured, new BridgeOptions { MaxSideSpinRpm = 1000 })!.BallData;
        Assert.Equal((4000.0, 1000.0), (limited.BackSpin, limited.SideSpin));
        Assert.Equal(Math.Sqrt(4000.0 * 4000 + 1000 * 1000), limited.TotalSpin, 6);

        // The cap applies to the total before the split, so 2500 rpm keeps the measured axis and
        // splits into 2000 back and 1500 side.
        var capped = ShotConverter.ToGSPro(Measured, new BridgeOptions { MaxTotalSpinRpm = 2500 })!.BallData;
        Assert.Equal((2500.0, 2000.0, 1500.0), (Math.Round(capped.TotalSpin, 6), Math.Round(capped.BackSpin, 6), Math.Round(capped.SideSpin, 6)));
    }

    [Fact]
    public void UntrustedReadingsAreEstimatedDroppedOrRejected()
    {
        // Estimated spin uses an axis of zero, so all of it becomes back spin and both side spin
        // and axis come out 0.
        var estimated = ShotConverter.ToGSPro(Measured with { SpinConfidence = 0.5 }, new BridgeOptions())!;
        Assert.True(estimated.SpinEstimated);
        Assert.Equal(AglPhysics.EstimateSpinRpm(60, 15), estimated.BallData.TotalSpin, 6);
        Assert.Equal((0.0, 0.0), (estimated.BallData.SpinAxis, estimated.BallData.SideSpin));

        var weakFace = Measured with { ClubData = Measured.ClubData! with { FaceConfidence = 0.4 } };
        // One club confidence below the minimum drops all club data, while the ball data still
        // converts.
        Assert.Null(ShotConverter.ToGSPro(weakFace, new BridgeOptions())!.ClubData);

        // A single non-finite reading rejects the whole shot.
        Assert.Null(ShotConverter.ToGSPro(Measured with { SpinSide = double.NaN }, new BridgeOptions()));
        Assert.Null(ShotConverter.ToGSPro(Measured with { VelocityMps = double.PositiveInfinity }, new BridgeOptions()));
    }

    [Fact]
    public void ImpactModelGivesPlausibleClubSpeedAndSpin()
    {
        // Traced: 2700 rpm gives about 6.04 m/s at the surface, a departure near 2° and a loft
        // near 14°, so 70 × 0.9994 / (1.488 × 0.970) ≈ 48.4 m/s.
        Assert.InRange(AglPhysics.TryGetClubSpeedMps(70, 12, 2700)!.Value, 45, 50);
        Assert.InRange(AglPhysics.TryGetClubSpeedMps(54, 17, 7000)!.Value, 37, 43);
        // 3 m/s is under the full-swing floor of 10, so the model gives no club speed.
        Assert.Null(AglPhysics.TryGetClubSpeedMps(3, 1, 100));
        // NaN fails the guard's comparisons, so no club speed comes back.
        Assert.Null(AglPhysics.TryGetClubSpeedMps(70, double.NaN, 2700));
        Assert.InRange(AglPhysics.EstimateSpinRpm(70, 12), 2000, 3500);
        Assert.InRange(AglPhysics.EstimateSpinRpm(54, 17), 5500, 8500);
    }

    [Fact]
    public void CompactClassicPuttsFromTheRightHandedSide()
    {
        Assert.Equal(Handedness.Left, CompactClassic.DeviceHandedness(ArmMode.Normal, Handedness.Left));
        // In putting mode the device side is right whatever side the player stands on.
        Assert.Equal(Handedness.Right, CompactClassic.DeviceHandedness(ArmMode.Putting, Handedness.Left));
    }
}
