namespace Links.Bridge.Hardware;

/// <summary>The side the player stands on, which decides where the device looks for the ball.</summary>
public enum Handedness
{
    Right,
    Left
}
