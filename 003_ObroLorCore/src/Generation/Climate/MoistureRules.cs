/*
 * Reads the moisture-trail settings from a data object into an immutable record. They cover how
 * many cells a step spans, how many steps a trail takes, the starting moisture, what each step
 * gains or loses over sea, land and climbing ground, and the noise added at each step.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Climate;

/// <param name="StepCells">Cells per trail step.</param>
/// <param name="Steps">Steps per trail.</param>
/// <param name="Start">Moisture a trail starts with.</param>
/// <param name="SeaPickup">Moisture a step takes on while over the sea.</param>
/// <param name="LandLoss">Moisture a step gives up while over land.</param>
/// <param name="ClimbLoss">Moisture lost per unit of climb.</param>
/// <param name="ClimbRain">Moisture rate tied to the grade.</param>
/// <param name="Noise">The noise applied to each step.</param>
/// <param name="NoiseAmplitude">Its amplitude, in moisture.</param>
public sealed record MoistureRules(
    int StepCells,
    int Steps,
    double Start,
    double SeaPickup,
    double LandLoss,
    double ClimbLoss,
    double ClimbRain,
    NoiseDefinition Noise,
    double NoiseAmplitude
)
{
    /// <summary>
    /// Each key is read with a low and a high figure beside it. Steps may be 0, but step_cells
    /// starts at 1, and the noise comes from a nested object read by NoiseDefinition.Read.
    /// </summary>
    public static MoistureRules Read(DataObject data) => new(
        data.GetInt("step_cells", 1, 64),
        data.GetInt("steps", 0, 64),
        data.GetDouble("start", 0, 1),
        data.GetDouble("sea_pickup", 0, 1),
        data.GetDouble("land_loss", 0, 1),
        data.GetDouble("climb_loss", 0, 10),
        data.GetDouble("climb_rain", 0, 10),
        data.GetObject("noise", NoiseDefinition.Read),
        data.GetDouble("noise_amplitude", 0, 1));
}
