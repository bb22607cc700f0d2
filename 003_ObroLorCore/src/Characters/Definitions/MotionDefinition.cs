using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>How a creature changes its velocity: how fast it speeds up (acceleration), how fast it slows down (deceleration), how quickly it turns, and how sharp a turn counts as one it must plant on. Seconds and degrees.</summary>
public sealed record MotionDefinition(
    double AccelerationSeconds,
    double DecelerationSeconds,
    double TurnRateDegreesPerSecond,
    double SharpTurnDegrees)
{
    /// <summary>The turn rate in radians a second, since arithmetic is done in radians.</summary>
    public double TurnRateRadiansPerSecond => TurnRateDegreesPerSecond * System.Math.PI / 180.0;

    /// <summary>The sharpest turn in radians.</summary>
    public double SharpTurnRadians => SharpTurnDegrees * System.Math.PI / 180.0;

    /// <summary>Reads a motion from its data entry.</summary>
    public static MotionDefinition Read(DataObject data) => new(
        data.GetDouble("acceleration_seconds", 0.0, 2.0),
        data.GetDouble("deceleration_seconds", 0.0, 2.0),
        data.GetDouble("turn_rate_degrees_per_second", 30.0, 3600.0),
        data.GetDouble("sharp_turn_degrees", 90.0, 180.0));
}
