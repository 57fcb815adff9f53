using System.Text.Json;
using System.Text.Json.Serialization;

namespace Links.Bridge.GSPro;

/// <summary>
/// Serializer options of the Open Connect wire, shared with the shot journal so both read alike.
/// </summary>
public static class GSProJson
{
    /// <summary>
    /// Nulls are left out, so a shot without club data carries no ClubData; named floating-point
    /// literals let the journal record a rejected shot whose readings are NaN or infinite.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}
