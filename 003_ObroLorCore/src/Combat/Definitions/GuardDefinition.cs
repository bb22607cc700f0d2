using System;
using ObroLor.Core.Data;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Combat.Definitions;

/// <summary>
/// How a weapon guards against a blow. Authored in degrees and seconds, because that is
/// how anyone holds an angle or a beat; kept here as cosine and ticks, because that is
/// what the arithmetic wants.
/// </summary>
/// <param name="ConeHalfAngleCosine">
/// The guard covers a blow only within this half-angle, kept as its cosine.
/// </param>
/// <param name="Block">The fraction of full force it still arrives with.</param>
/// <param name="StaminaPerForce">What each point of force costs the guard in stamina.</param>
/// <param name="ParryTicks">
/// Within this long of the blow it is a parry rather than a plain block.
/// </param>
public sealed record GuardDefinition(
    double ConeHalfAngleCosine,
    double Block,
    double StaminaPerForce,
    int ParryTicks)
{
    /// <summary>Read the definition from its file contents.</summary>
    public static GuardDefinition Read(DataObject data) => new(
        Math.Cos(data.GetDouble("cone_degrees", 1, 360) * 0.5 * Math.PI / 180),
        data.GetDouble("block", 0, 1),
        data.GetDouble("stamina_per_force", 0, 1000),
        (int)Math.Round(data.GetDouble("parry_seconds", 0, 2) * SimulationRate.TicksPerSecond));
}
