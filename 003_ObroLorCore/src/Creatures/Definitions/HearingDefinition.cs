/*
 * Reads a pack's hearing radii from data and maps a person's movement state to one of them.
 * Strongest treats a radius of zero as out of hearing, so Walk, Run, Sprint and Wade each turn
 * their movement's sound off when set to zero.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;

namespace ObroLor.Core.Creatures.Definitions;

/// <summary>
/// How far a pack hears, by how the person is moving -- walking, running,
/// sprinting, or in the water -- and how far a blow struck carries.
/// </summary>
public sealed record HearingDefinition(
    double Walk,
    double Run,
    double Sprint,
    double Wade,
    double Combat)
{
    /// <summary>
    /// Limits of 0 to 200 are passed for each movement radius and 0 to 500 for the blow radius.
    /// </summary>
    public static HearingDefinition Read(DataObject data) =>
        new(
            data.GetDouble("walk", 0, 200),
            data.GetDouble("run", 0, 200),
            data.GetDouble("sprint", 0, 200),
            data.GetDouble("wade", 0, 200),
            data.GetDouble("combat", 0, 500));

    /// <summary>How far a person moving this way carries a sound.</summary>
    public double RadiusOf(MovementState movement) =>
        movement switch
        {
            MovementState.Walk => Walk,
            MovementState.Run => Run,
            MovementState.Sprint => Sprint,

            // Swimming carries exactly as far as wading does.
            MovementState.Wade or MovementState.Swim => Wade,

            // Any other movement makes no sound that carries.
            _ => 0.0
        };
}
