using Links.Bridge.Hardware;

namespace Links.Bridge.Conversion;

/// <summary>
/// A Compact Classic bay reads full swings from the player's side and putts from its right-handed
/// side, so the device side follows the arm mode.
/// </summary>
public static class CompactClassic
{
    public static Handedness DeviceHandedness(ArmMode armMode, Handedness handedness) =>
        armMode == ArmMode.Putting ? Handedness.Right : handedness;
}
