/*
 * First applies this tick's bandage hits, then steps every body through the injury rules using
 * both real seconds and game-scaled seconds. A swimmer with no stamina left also loses health to
 * drowning. The new body is always stored. BodiesChanged is raised only when what the client sees
 * changes: cut and bruise levels, bleeding, or bandages. Readout builds that client view by
 * pairing each body part with the plan part at the same index.
 */
using System.Collections.Immutable;
using ObroLor.Core.Actions;
using ObroLor.Core.Actions.Definitions;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Combat.Definitions;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Ticks every body: cuts bleed and clot, bruises fade, and blood loss tells on health.
/// Runs after combat, so the tick that lands a wound is also the first it bleeds.
/// </summary>
internal sealed class BodySystem : ISimulationSystem
{
    public string Name => "body";

    public void Run(WorldState world, float tickSeconds)
    {
        foreach (var hit in world.Events.Hits)
        {
            // Only hits whose action has the bandage effect are handled here. Strike hits are left
            // to other systems.
            if (world.Definitions.Actions.Find(hit.Action) is { Effect: ActionEffect.Bandage })
            {
                Bandage(world, hit);
            }
        }

        var rules = world.Definitions.Injuries;
        // For example, a 1/30 s tick with a time scale of 60 steps wounds by 2 game seconds.
        var gameSeconds = tickSeconds * world.Definitions.Clock.TimeScale;
        foreach (var character in world.Characters.All)
        {
            if (!world.Bodies.TryGet(character.Id, out var body))
            {
                continue;
            }

            var definition = world.Definitions.CharacterOf(character);
            var stepped = InjuryRules.Step(body, definition.Health, rules, tickSeconds, gameSeconds);
            // Drowning damage needs all of the following: swim data, swimming, empty stamina, and
            // health still above zero. For example, 5 damage per second over a 1/30 s tick takes
            // about 0.17 health, and health never goes below 0.
            if (definition.Swim is { } swim
                && character.Movement == MovementState.Swim
                && character.Stamina <= 0f
                && stepped.Health > 0f)
            {
                // Past her endurance the river itself begins to drown her.
                stepped = stepped with
                {
                    Health = (float)Math.Max(0d,
                        stepped.Health - swim.ExhaustedDamagePerSecond * tickSeconds),
                };
            }
            world.Bodies.Set(character.Id, stepped);
            // Small tissue changes that keep every level the same raise no event, so clients are
            // not flooded with updates.
            if (!SameReadout(body, stepped, rules))
            {
                world.Events.BodiesChanged.Add(character.Id);
            }
        }
    }

    /// <summary>The wound state the client sees: levels and bandages, not raw tissue counts.</summary>
    public static ImmutableArray<BodyPartReport> Readout(
        BodyState body, BodyPlanDefinition plan, InjuryDefinition rules)
    {
        // This assumes the plan's parts line up index by index with the body's parts.
        var builder = ImmutableArray.CreateBuilder<BodyPartReport>(body.Parts.Length);
        for (var index = 0; index < body.Parts.Length; index++)
        {
            var part = body.Parts[index];
            builder.Add(new BodyPartReport(
                plan.Parts[index].Id,
                InjuryRules.Level(part.Cut, rules),
                InjuryRules.Level(part.Bruise, rules),
                part.IsBleeding,
                part.Bandaged));
        }
        return builder.MoveToImmutable();
    }

    /// <summary>Spend one item to bind the worst-bleeding part.</summary>
    private static void Bandage(WorldState world, ActionHit hit)
    {
        if (!world.Bodies.TryGet(hit.Actor, out var body))
        {
            return;
        }
        // A negative part index means no part is bleeding, so nothing is bound.
        var part = InjuryRules.WorstBleeding(body);
        // The bandage needs one of the swung item still in the inventory. If it is missing,
        // nothing is bound, though the action's stamina was already paid when it started.
        if (part < 0 || !world.Inventories.TryGet(hit.Actor, out var inventory)
            || !InventoryRules.TryRemove(inventory, hit.Item, 1, world.Definitions.Items, out var spent))
        {
            return;
        }
        world.Inventories.Set(hit.Actor, spent);
        world.Events.InventoriesChanged.Add(hit.Actor);
        world.Bodies.Set(hit.Actor, InjuryRules.Bandage(body, part));
        world.Events.BodiesChanged.Add(hit.Actor);
    }

    /// <summary>
    /// Compares the parts pair by pair, the same way Readout reports them.
    /// </summary>
    private static bool SameReadout(BodyState before, BodyState after, InjuryDefinition rules)
    {
        for (var index = 0; index < before.Parts.Length; index++)
        {
            var a = before.Parts[index];
            var b = after.Parts[index];
            if (a.IsBleeding != b.IsBleeding || a.Bandaged != b.Bandaged
                || InjuryRules.Level(a.Cut, rules) != InjuryRules.Level(b.Cut, rules)
                || InjuryRules.Level(a.Bruise, rules) != InjuryRules.Level(b.Bruise, rules))
            {
                return false;
            }
        }
        return true;
    }
}
