using Links.Bridge.GSPro;

namespace Links.Bridge.Conversion;

/// <summary>
/// A shot ready for the simulator; SpinEstimated tells the journal that the spin came from the
/// model, not the monitor.
/// </summary>
public sealed record ConvertedShot(GSProBallData BallData, GSProClubData? ClubData, bool SpinEstimated);
