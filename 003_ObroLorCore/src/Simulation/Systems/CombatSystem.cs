/*
 * Each tick this ages every character's guard, stagger and flinch counters, then turns each strike
 * hit that reaches someone into a parry, block, guard break or landed blow. Run updates the timers
 * first and writes them back, so the parry window check in Strike sees this tick's GuardTicks.
 * TryFindTarget chooses the defender. Strike then consults GuardOf and Faces before ChoosePart and
 * the injury rules. Results go into the world's character, body and event stores. A body part roll
 * hashes the seed, tick and both ids, so a replay repeats it.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Actions.Definitions;
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Combat;
using ObroLor.Core.Combat.Definitions;
using ObroLor.Core.Determinism;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Resolves strike contacts: guards, parries and where a landed blow falls.
///
/// Blocking faces the strike at contact: a held guard only counts when the
/// defender is turned toward the attacker, the same cone rule the strike
/// itself obeys. A guard that cannot pay the stamina a blow costs is broken;
/// a guard within its parry window turns the strike aside.
/// Whatever the guard leaves still has the whole body to find, so it lands on
/// the same location model an unguarded strike does.
/// </summary>
internal sealed class CombatSystem : ISimulationSystem
{
    /// <summary>Force at or below which a strike does no harm.</summary>
    private const double NegligibleForce = 1e-4;

    public string Name => "combat";

    /// <summary>
    /// Timers are updated for every character before any hit is resolved, so a guard raised this
    /// tick already counts: its first guarded tick has GuardTicks 1, inside any parry window of at
    /// least one tick.
    /// </summary>
    public void Run(WorldState world, float tickSeconds)
    {
        CombatDefinition combat = world.Definitions.Combat;

        // Timers run whether or not anyone guards this tick.
        for (int i = 0; i < world.Characters.Count; i++)
            world.Characters.SetAt(i, UpdateTimers(world, world.Characters.All[i], combat));

        // Hits are walked by index so each can be rewritten in place. Non-strikes, strikes from a
        // missing actor and strikes without a weapon are skipped and stay unconsumed.
        for (int hitIndex = 0; hitIndex < world.Events.Hits.Count; hitIndex++)
        {
            ActionHit hit = world.Events.Hits[hitIndex];
            ActionDefinition? action = world.Definitions.Actions.Find(hit.Action);
            if (action is null || action.Effect != ActionEffect.Strike)
                continue;

            if (!world.Characters.TryGet(hit.Actor, out CharacterState attacker))
                continue;

            WeaponDefinition? weapon = ActionSystem.WeaponOf(world, attacker, hit.Item);
            if (weapon is null)
                continue; // A strike needs an edge

            if (!TryFindTarget(world, hit, out CharacterState target))
                continue; // Swung at the air

            // Consumed as soon as it counts as a hit, so nothing downstream
            // resolves the same swing again.
            world.Events.Hits[hitIndex] = hit with { Consumed = true };
            Strike(world, hit, attacker, weapon, target, combat);
        }
    }

    /// <summary>The guard that meets an attacker, as the defender holds it.</summary>
    public static GuardDefinition? GuardOf(WorldState world, CharacterState character)
    {
        // A character with no inventory falls back to its definition's unarmed guard.
        if (!world.Inventories.TryGet(character.Id, out Items.Inventory inventory))
            return world.Definitions.CharacterOf(character).Unarmed.Guard;

        // An off-hand item that defines a guard wins over the held weapon. An off-hand item
        // without one falls through to the held weapon's guard, which is null when the weapon has
        // none.
        if (!inventory.OffHand.IsEmpty)
        {
            GuardDefinition? offHand = world.Definitions.Items.Find(inventory.OffHand.Definition)?.OffHandGuard;
            if (offHand is not null)
                return offHand;
        }

        return ActionSystem.WeaponOf(world, character, inventory.Held.Definition)?.Guard;
    }

    /// <summary>The instance a held guard is made of, so guarding is attributed.</summary>
    private static ItemInstanceId GuardItemOf(WorldState world, CharacterState character)
    {
        // Mirrors GuardOf's precedence so wear goes to the item whose guard was used. Whenever the
        // off hand gives no guard, the held instance is returned without checking that the held
        // weapon has a guard.
        if (!world.Inventories.TryGet(character.Id, out Items.Inventory inventory))
            return ItemInstanceId.None;

        if (!inventory.OffHand.IsEmpty && world.Definitions.Items.Find(inventory.OffHand.Definition)?.OffHandGuard is not null)
            return inventory.OffHand.Instance;

        return inventory.Held.Instance;
    }

    /// <summary>
    /// Each counter drops by one per tick and is floored at zero. A StaggerTicks of 5 set during
    /// tick t reads 4 after tick t+1's update and 0 after tick t+5's.
    /// </summary>
    private static CharacterState UpdateTimers(WorldState world, CharacterState character, CombatDefinition combat)
    {
        CombatState combatState = character.Combat;
        combatState.GuardBrokenTicks = Math.Max(0, combatState.GuardBrokenTicks - 1);
        combatState.StaggerTicks = Math.Max(0, combatState.StaggerTicks - 1);
        combatState.FlinchTicks = Math.Max(0, combatState.FlinchTicks - 1);

        // GuardTicks counts consecutive guarded ticks. Any tick without guard control, without the
        // ability to act, with a broken guard or with no guard source resets it to 0, which
        // restarts the parry window.
        bool guarding = character.Control.Guard
            && ActionSystem.CanAct(character)
            && combatState.GuardBrokenTicks == 0
            && GuardOf(world, character) is not null;

        combatState.GuardTicks = guarding ? combatState.GuardTicks + 1 : 0;

        // Putting up a guard interrupts gathering for a swing.
        if (guarding)
            combatState.ChargeTicks = 0;

        // The stored character is only replaced when the updated combat state differs from the old
        // one.
        return combatState == character.Combat
            ? character
            : character with { Combat = combatState };
    }

    /// <summary>Whether another action reaches a body: thrown, shouted past, fallen on.</summary>
    public static bool IsBodyInReach(
        WorldState world,
        CharacterId actor,
        WorldPosition at,
        PlanarVector facing,
        double reach,
        double coneHalfAngleCosine)
        => TryFindTarget(
            world,
            new ActionHit(actor, default, default, default, at, facing, reach, coneHalfAngleCosine, false, 1f, false, default),
            out _);

    /// <summary>The closest character the strike reaches and turns toward.</summary>
    private static bool TryFindTarget(WorldState world, ActionHit hit, out CharacterState target)
    {
        // bestDistance doubles as a sentinel: the method returns true only once some candidate has
        // been accepted.
        target = default;
        double bestDistance = double.MaxValue;

        foreach (CharacterState candidate in world.Characters.All)
        {
            // The attacker never strikes itself, and indoor characters are never targets.
            if (candidate.Id == hit.Actor || candidate.Indoors)
                continue;

            // Candidates whose height differs from the strike origin by more than VerticalReach
            // are skipped, so reach works as an upright cylinder.
            if (Math.Abs(candidate.Position.Y - hit.Origin.Y) > world.Definitions.Combat.VerticalReach)
                continue;

            (double deltaX, double deltaZ) = WorldPosition.HorizontalDelta(hit.Origin, candidate.Position);
            double distance = Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
            // The target's collision radius extends the reach. A reach of 2 finds a body of radius
            // 0.5 whose centre is 2.5 away.
            double reach = hit.Reach + world.Definitions.CharacterOf(candidate).CollisionRadius;
            // Because the test is >=, a tie keeps the candidate met first in list order.
            if (distance > reach || distance >= bestDistance)
                continue;

            // This is the dot product of the facing with the direction to the candidate. A
            // candidate within 1e-6 counts as dead ahead, which avoids dividing by zero.
            double cosine = distance < 1e-6
                ? 1.0
                : (deltaX * hit.Facing.X + deltaZ * hit.Facing.Z) / distance;

            // A candidate outside the cone is still struck when the origin lies within its
            // collision radius. With a cone cosine of 0.5, a body of radius 0.4 directly behind at
            // 0.3 is hit.
            if (cosine < hit.ConeHalfAngleCosine && distance > world.Definitions.CharacterOf(candidate).CollisionRadius)
                continue; // Behind or beside, and not pressed against

            bestDistance = distance;
            target = candidate;
        }

        return bestDistance < double.MaxValue;
    }

    private static void Strike(
        WorldState world,
        ActionHit hit,
        CharacterState attacker,
        WeaponDefinition weapon,
        CharacterState target,
        CombatDefinition combat)
    {
        CharacterDefinition attackerDefinition = world.Definitions.CharacterOf(attacker);

        // What the swing carries into the blow: the weapon, how hard the arm
        // drove it, and - what a poor forging cost it - the edge in the hand.
        double force = weapon.Force
            * (hit.Heavy ? weapon.HeavyForceFactor : 1.0)
            * hit.Vigour
            * (weapon.Quality?.MultiplierFor(hit.Quality) ?? 1.0);

        // Arm injuries scale force only for attackers that have a body.
        if (world.Bodies.TryGet(attacker.Id, out BodyState attackerBody))
            force *= InjuryRules.ArmForceFactor(attackerBody, world.Definitions.BodyPlanOf(attackerDefinition), world.Definitions.Injuries);

        // targetCurrent is a working copy. Every exit path below writes it back with
        // Characters.Set.
        CharacterState targetCurrent = target;

        // Blocking is checked first, against the stance the defender actually
        // holds: a guard only turns a strike while they are turned toward it.
        if (targetCurrent.Combat.IsGuarding)
        {
            GuardDefinition? guard = GuardOf(world, targetCurrent);
            if (guard is not null && Faces(targetCurrent, attacker, guard))
            {
                // A parry inside the guard's window turns the strike aside
                // and leaves the defender standing.
                if (guard.ParryTicks > 0 && targetCurrent.Combat.GuardTicks <= guard.ParryTicks)
                {
                    CharacterState parried = targetCurrent;
                    // A parry costs a flat stamina amount floored at zero. It never breaks the
                    // guard and never reaches the body.
                    parried.Stamina = (float)Math.Max(0.0, targetCurrent.Stamina - combat.ParryStamina);
                    world.Characters.Set(parried);

                    // The parried attacker loses its current action and any gathered charge, and
                    // is staggered for the full StaggerTicks.
                    CharacterState parriedAttacker = attacker;
                    parriedAttacker.Action = ActionState.None;
                    CombatState stagger = attacker.Combat;
                    stagger.StaggerTicks = combat.StaggerTicks;
                    stagger.ChargeTicks = 0;
                    parriedAttacker.Combat = stagger;
                    world.Characters.Set(parriedAttacker);

                    // Parried and blocked blows carry an empty part id. Only the defender's guard
                    // item wears.
                    world.Events.Blows.Add(new Blow(attacker.Id, target.Id, BlowOutcome.Parried, ""));
                    ItemWearing.Apply(world, targetCurrent.Id, GuardItemOf(world, targetCurrent), WearKind.Block);
                    return;
                }

                // An ordinary block soaks in proportion to how hard the strike
                // came, so a heavy blow costs more stamina.
                double cost = guard.StaminaPerForce * force;
                if (targetCurrent.Stamina >= cost)
                {
                    targetCurrent.Stamina = (float)(targetCurrent.Stamina - cost);
                    // A block extends the stamina regeneration delay to at least the defined delay
                    // and never shortens it.
                    targetCurrent.RegenDelay = (float)Math.Max(targetCurrent.RegenDelay, world.Definitions.CharacterOf(targetCurrent).Stamina.RegenDelaySeconds);

                    force *= 1.0 - guard.Block;
                    ItemWearing.Apply(world, targetCurrent.Id, GuardItemOf(world, targetCurrent), WearKind.Block);

                    // A Block of 1 leaves zero force, so the strike ends as Blocked with no body
                    // change.
                    if (force <= NegligibleForce)
                    {
                        world.Characters.Set(targetCurrent);
                        world.Events.Blows.Add(new Blow(attacker.Id, target.Id, BlowOutcome.Blocked, ""));
                        return;
                    }
                }
                else
                {
                    // A guard that cannot pay is broken. Stamina empties, the parry window resets,
                    // and the full, undiminished force goes on to the body. UpdateTimers refuses
                    // guarding until GuardBrokenTicks is back to zero.
                    targetCurrent.Stamina = 0f;
                    CombatState broken = targetCurrent.Combat;
                    broken.GuardTicks = 0;
                    broken.GuardBrokenTicks = combat.GuardBreakTicks;
                    targetCurrent.Combat = broken;
                }
            }
        }

        // When no force is left or the target has no body, any stamina or guard-break changes are
        // still saved, but no blow is recorded.
        if (force <= NegligibleForce
            || !world.Bodies.TryGet(targetCurrent.Id, out BodyState body))
        {
            world.Characters.Set(targetCurrent);
            return;
        }

        CharacterDefinition definition = world.Definitions.CharacterOf(targetCurrent);
        BodyPlanDefinition plan = world.Definitions.BodyPlanOf(definition);

        int partIndex = ChoosePart(world, plan, hit, targetCurrent.Id);
        BodyState damaged = InjuryRules.Blow(body, plan, partIndex, weapon.DamageType, force, world.Definitions.Injuries);
        world.Bodies.Set(targetCurrent.Id, damaged);
        world.Events.BodiesChanged.Add(targetCurrent.Id);

        // A landed blow makes the target flinch and discards any charge it was gathering.
        CharacterState landed = targetCurrent;
        CombatState flinch = targetCurrent.Combat;
        flinch.FlinchTicks = combat.FlinchTicks;
        flinch.ChargeTicks = 0;
        landed.Combat = flinch;
        world.Characters.Set(landed);

        // Only a landed blow names the part struck and wears the attacker's striking instance.
        world.Events.Blows.Add(new Blow(attacker.Id, target.Id, BlowOutcome.Landed, plan.Parts[partIndex].Id));
        ItemWearing.Apply(world, attacker.Id, hit.Instance, WearKind.Hit);
    }

    /// <summary>A defender meets a strike face on: the attacker is in their forward cone.</summary>
    private static bool Faces(CharacterState defender, CharacterState attacker, GuardDefinition guard)
    {
        (double deltaX, double deltaZ) = WorldPosition.HorizontalDelta(defender.Position, attacker.Position);
        // This applies the same cone test as TryFindTarget, but from the defender's facing and
        // with the guard's cone. Defender and attacker at the same spot always count as facing.
        double distance = Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
        if (distance < 1e-6)
            return true;

        return (deltaX * defender.Facing.X + deltaZ * defender.Facing.Z) / distance >= guard.ConeHalfAngleCosine;
    }

    /// <summary>
    /// Where a landed blow fell: weighted by how much of the body each part
    /// presents, drawn from the seed and the tick so a replay repeats it.
    /// </summary>
    private static int ChoosePart(WorldState world, BodyPlanDefinition plan, ActionHit hit, CharacterId target)
    {
        // The roll depends only on the seed, tick, attacker and target. Two strikes by the same
        // attacker on the same target in one tick therefore land on the same part.
        ulong roll = SeededHash.Hash(
            world.Seed,
            world.Clock.Tick,
            (long)hit.Actor.Value,
            (long)target.Value,
            BlowSalt);

        // With weights 1, 3 and 2 (total 6) and a unit roll of 0.5, remaining starts at 3. It
        // becomes 2 after the first part and -1 after the second, so index 1 is chosen.
        double remaining = SeededHash.ToUnitDouble(roll) * plan.TotalHitWeight;
        for (int i = 0; i < plan.Parts.Count; i++)
        {
            remaining -= plan.Parts[i].HitWeight;
            if (remaining < 0)
                return i;
        }

        // If remaining never drops below zero, the last part is taken.
        return plan.Parts.Count - 1;
    }

    /// <summary>Salt selecting struck-in-the-body in the seeded roll.</summary>
    private const ulong BlowSalt = SimulationHashChannels.HitLocation;
}
