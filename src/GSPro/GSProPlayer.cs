namespace Links.Bridge.GSPro;

/// <summary>
/// Player information the simulator sends with code 201: Handed "RH" or "LH", Club such as "DR"
/// or "PT".
/// </summary>
public sealed record GSProPlayer
{
    public string? Handed { get; init; }
    public string? Club { get; init; }
}
