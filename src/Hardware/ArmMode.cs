namespace Links.Bridge.Hardware;

/// <summary>Putting arms the device for slow, flat putts instead of full swings.</summary>
public enum ArmMode
{
    Normal,
    Putting
}
