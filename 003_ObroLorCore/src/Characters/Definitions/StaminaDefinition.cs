/*
 * Reads a stamina definition and then checks its fields against each other, throwing a data error
 * that names the field at fault.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// How a creature's stamina works: its pool, the drain the action states take, and the regeneration
/// that brings it back. Drain is a number a second; regeneration starts only after a delay in seconds.
/// </summary>
public sealed record StaminaDefinition(
    double Max,
    double RunDrainPerSecond,
    double SprintDrainPerSecond,
    double SprintStartMinimum,
    double RegenPerSecond,
    double RegenDelaySeconds,
    double RunResumeThreshold)
{
    /// <summary>Reads stamina from its data entry.</summary>
    public static StaminaDefinition Read(DataObject data)
    {
        // Every field is read with its own low and high bound, and max starts at 1.
        var stamina = new StaminaDefinition(
            data.GetDouble("max", 1.0, 10000.0),
            data.GetDouble("run_drain_per_second", 0.0, 10000.0),
            data.GetDouble("sprint_drain_per_second", 0.0, 10000.0),
            data.GetDouble("sprint_start_minimum", 0.0, 10000.0),
            data.GetDouble("regen_per_second", 0.0, 10000.0),
            data.GetDouble("regen_delay_seconds", 0.0, 60.0),
            data.GetDouble("run_resume_threshold", 0.0, 10000.0));
        // These checks come after construction because they compare fields with each other; values
        // equal to max still pass.
        if (stamina.RunResumeThreshold > stamina.Max)
            throw data.Error("run_resume_threshold", "must not be greater than max");
        if (stamina.SprintStartMinimum > stamina.Max)
            throw data.Error("sprint_start_minimum", "must not be greater than max");
        // Equal drains are allowed, so a sprint may cost the same as a run but never less.
        if (stamina.SprintDrainPerSecond < stamina.RunDrainPerSecond)
            throw data.Error("sprint_drain_per_second", "must not be less than run_drain_per_second");
        return stamina;
    }
}
