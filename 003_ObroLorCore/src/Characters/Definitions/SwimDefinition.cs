using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// A character's swimming, with its own speed and stamina drain, the damage taken while exhausted,
/// and the depth at which it floats.
/// </summary>
public sealed record SwimDefinition(
    double Speed,
    double StaminaDrainPerSecond,
    double DrainPerKilogram,
    double ExhaustedDamagePerSecond,
    double FloatDepth)
{
    /// <summary>Reads swimming from its data entry.</summary>
    public static SwimDefinition Read(DataObject data) => new(
        data.GetDouble("speed", 0.1, 10.0),
        data.GetDouble("stamina_drain_per_second", 0.0, 100.0),
        data.GetDouble("drain_per_kilogram", 0.0, 10.0),
        data.GetDouble("exhausted_damage_per_second", 0.0, 100.0),
        data.GetDouble("float_depth", 0.0, 3.0));

    /// <summary>
    /// The stamina drain a second while swimming, at a carry weight.
    /// </summary>
    public double DrainFor(double carried) => StaminaDrainPerSecond + (DrainPerKilogram * carried);
}
