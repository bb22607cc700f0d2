/*
 * Reads combat-wide tuning from its data file into one record, converting every duration from
 * seconds to whole ticks once at load so timing code only works in ticks.
 */
using System;
using ObroLor.Core.Data;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Combat.Definitions;

/// <summary>
/// Combat-wide tuning: how long a hold makes a heavy blow, and the lengths of timed
/// effects. Content files state times in seconds; converted to ticks once, at load.
/// </summary>
public sealed record CombatDefinition(
    int HeavyHoldTicks,
    double VigourFloor,
    int GuardBreakTicks,
    int StaggerTicks,
    int FlinchTicks,
    double ParryStamina,
    double VerticalReach = 1.2)
{
    /// <summary>The relative path of the file.</summary>
    public const string FilePath = "combat/combat.json";

    /// <summary>
    /// Only the four durations pass through Ticks; the vigour floor, parry stamina and vertical
    /// reach keep their file values as read.
    /// </summary>
    public static CombatDefinition Read(DataObject data) => new(
        Ticks(data.GetDouble("heavy_hold_seconds", 0.05, 5)),
        data.GetDouble("vigour_floor", 0, 1),
        Ticks(data.GetDouble("guard_break_seconds", 0, 10)),
        Ticks(data.GetDouble("stagger_seconds", 0, 10)),
        Ticks(data.GetDouble("flinch_seconds", 0, 5)),
        data.GetDouble("parry_stamina", 0, 1000),
        data.GetDouble("vertical_reach", 0.1, 10));

    /// <summary>
    /// Multiplies by 30 and rounds to nearest with ties to even: 0.5 s gives 15 ticks, and 0.05 s
    /// gives 1.5, which rounds to 2.
    /// </summary>
    private static int Ticks(double seconds) => (int)Math.Round(seconds * SimulationRate.TicksPerSecond);
}
