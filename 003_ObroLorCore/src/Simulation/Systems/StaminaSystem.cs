/*
 * Once per tick, updates each character's stamina, regeneration delay and exhausted flag from the
 * movement state already stored on it. Run looks up the stamina and swim definitions and the
 * carried weight, which only affects the swimming drain, then writes Step's result back in place.
 * The exhausted flag set here is what AllowedGait reads to refuse running and sprinting.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Drains and regenerates stamina from a body's movement state. Sprinting,
/// running and swimming drain the pool; everything else recovers, after a
/// pause. A body whose pool empties is exhausted until it has recovered past
/// the authored threshold.
/// </summary>
internal sealed class StaminaSystem : ISimulationSystem
{
    public string Name => "stamina";

    public void Run(WorldState world, float tickSeconds)
    {
        for (var index = 0; index < world.Characters.Count; index++)
        {
            var character = world.Characters.All[index];
            var definition = world.Definitions.CharacterOf(character);
            var carried = world.Inventories.TryGet(character.Id, out var inventory) ? inventory.Weight : 0d;
            world.Characters.SetAt(
                index,
                Step(character, definition.Stamina, tickSeconds, definition.Swim, carried));
        }
    }

    /// <summary>One tick of the stamina rules for a character.</summary>
    public static CharacterState Step(
        CharacterState character,
        StaminaDefinition definition,
        float tickSeconds,
        SwimDefinition? swim = null,
        double carried = 0)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var stamina = character.Stamina;
        var regenDelay = character.RegenDelay;
        var exhausted = character.Exhausted;

        // A character with no swim definition drains nothing while swimming; walking, wading and
        // idling never drain.
        var drain = character.Movement switch
        {
            MovementState.Sprint => definition.SprintDrainPerSecond,
            MovementState.Run => definition.RunDrainPerSecond,
            MovementState.Swim => swim?.DrainFor(carried) ?? 0,
            _ => 0d,
        };
        var draining = drain > 0;

        // Any drain resets the delay to its full value, so recovery starts only after
        // RegenDelaySeconds without drain. For example, a 1.5 s delay at 0.05 s ticks waits 30
        // ticks, and stamina rises from the 31st.
        if (draining)
        {
            stamina -= (float)(drain * tickSeconds);
            regenDelay = (float)definition.RegenDelaySeconds;
            // Reaching zero clamps the value and sets exhausted.
            if (stamina <= 0f)
            {
                stamina = 0f;
                exhausted = true;
            }
        }
        else if (regenDelay > 0f)
        {
            regenDelay = System.Math.Max(0f, regenDelay - tickSeconds);
        }
        else
        {
            // Regeneration is capped at Max, and the tick that finishes the delay does not also
            // regenerate.
            stamina = (float)System.Math.Min(
                definition.Max,
                stamina + (definition.RegenPerSecond * tickSeconds));
        }

        // Exhaustion clears only on a non-draining tick once stamina reaches RunResumeThreshold,
        // not as soon as it rises above zero.
        if (exhausted && !draining && stamina >= definition.RunResumeThreshold)
        {
            exhausted = false;
        }

        return character with
        {
            Stamina = stamina,
            RegenDelay = regenDelay,
            Exhausted = exhausted,
        };
    }
}
