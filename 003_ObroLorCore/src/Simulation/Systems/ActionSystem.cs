/*
 * Each tick this system first handles queued commands. Player commands count only for a character
 * the player still controls, while creature commands go to their character directly. It then steps
 * every character: an active action moves one tick forward, or a held charge counts up. TryStart
 * picks and pays for an action, checking that the character can act, has enough stamina, and for a
 * bandage has a bleeding wound. Advance records one ActionHit in Events.Hits when the action
 * lands. The body and chopping systems act on those hits later in the same tick.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Actions.Definitions;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Combat.Definitions;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Drains player commands onto their characters, starts and advances actions, and records
/// the hits actions deliver. Damage and knowledge respond to those events downstream.
/// </summary>
internal sealed class ActionSystem : ISimulationSystem
{
    public string Name => "action";

    public void Run(WorldState world, float tickSeconds)
    {
        foreach (var command in world.Commands)
        {
            // A command from a player with no controlled character is dropped without effect.
            if (world.TryGetControlledCharacter(command.Player, out var character))
            {
                Handle(world, character, command.Message);
            }
        }
        foreach (var (character, message) in world.CreatureCommands)
        {
            if (world.Characters.TryGet(character, out var state))
            {
                Handle(world, state, message);
            }
        }
        // Creature commands are cleared here, so each one is handled in only one tick.
        world.CreatureCommands.Clear();

        // The charge is capped at HeavyHoldTicks + 1, which is just enough to count as heavy on
        // release. For example, with a hold of 10 ticks the count stops at 11, and 11 > 10 makes
        // the release heavy however long the button is held.
        var holdTicks = world.Definitions.Combat.HeavyHoldTicks;
        // The loop goes by index so SetAt can replace each character value in place while the
        // table is being walked.
        for (var index = 0; index < world.Characters.Count; index++)
        {
            var character = world.Characters.All[index];
            // While an action runs, the charge does not grow.
            if (character.Action.IsActive)
            {
                world.Characters.SetAt(index, Advance(world, character));
            }
            else if (character.Combat.IsCharging)
            {
                world.Characters.SetAt(index, character with { Combat = character.Combat with
                {
                    ChargeTicks = Math.Min(character.Combat.ChargeTicks + 1, holdTicks + 1),
                } });
            }
        }
    }

    /// <summary>
    /// Acting is barred while an action is already running, while staggered, while swimming, and
    /// while a traversal is active.
    /// </summary>
    public static bool CanAct(CharacterState character) =>
        !character.Action.IsActive && !character.Combat.IsStaggered
        && character.Movement != MovementState.Swim
        && !character.Traversal.IsActive;

    private static void Handle(WorldState world, CharacterState character, ClientMessage message)
    {
        switch (message)
        {
            case PrimaryActionIntent:
                TryStart(world, character, false);
                break;
            // Case order matters here. If the weapon has no heavy action, pressing charge starts
            // the normal action at once instead of charging. The next case is reached only when a
            // heavy action exists.
            case ChargeAttackIntent { Held: true } when CanAct(character)
                && !character.Combat.IsCharging && HeavyActionOf(world, character).IsNone:
                TryStart(world, character, false);
                break;
            case ChargeAttackIntent { Held: true } when CanAct(character)
                && !character.Combat.IsCharging:
                world.Characters.Set(character with { Combat = character.Combat with { ChargeTicks = 1 } });
                break;
            // On release the action is heavy only if the charge went past HeavyHoldTicks. The
            // reset charge is stored before TryStart, so the charge is cleared even when TryStart
            // then refuses, for example for lack of stamina.
            case ChargeAttackIntent { Held: false } when character.Combat.IsCharging:
                var wasHeavy = character.Combat.ChargeTicks > world.Definitions.Combat.HeavyHoldTicks;
                character = character with { Combat = character.Combat with { ChargeTicks = 0 } };
                world.Characters.Set(character);
                TryStart(world, character, wasHeavy);
                break;
        }
    }

    /// <summary>The melee reference of the held item; empty hands fall back to the species.</summary>
    public static WeaponDefinition? WeaponOf(WorldState world, CharacterState character, ItemDefinitionId held) =>
        held.IsNone
            ? world.Definitions.CharacterOf(character).Unarmed
            : world.Definitions.Items.Find(held)?.Weapon;

    private static ItemStack Held(WorldState world, CharacterState character) =>
        world.Inventories.TryGet(character.Id, out var inventory) ? inventory.Held : ItemStack.Empty;

    /// <summary>
    /// If there is no weapon, or the weapon has no heavy action, this returns None.
    /// </summary>
    private static ActionDefinitionId HeavyActionOf(WorldState world, CharacterState character) =>
        WeaponOf(world, character, Held(world, character).Definition)?.HeavyAction ?? ActionDefinitionId.None;

    private static void TryStart(WorldState world, CharacterState character, bool heavy)
    {
        if (!CanAct(character))
        {
            return;
        }

        // The action is chosen in this order: the weapon's heavy action when heavy, otherwise the
        // species' unarmed action for empty hands, otherwise the held item's primary action. An id
        // that matches no definition starts nothing.
        var character_definition = world.Definitions.CharacterOf(character);
        var held = Held(world, character);
        var action_id = heavy ? HeavyActionOf(world, character)
            : held.IsEmpty ? character_definition.UnarmedAction
            : world.Definitions.Items.Get(held.Definition).PrimaryAction;
        if (world.Definitions.Actions.Find(action_id) is not { } action)
        {
            return;
        }

        // Wounded arms make a strike cost more stamina.
        double cost = action.StaminaCost;
        // Only strikes by a character with a body get the arm factor applied. Other actions pay
        // their plain cost.
        if (action.Effect == ActionEffect.Strike && world.Bodies.TryGet(character.Id, out var body))
        {
            cost *= InjuryRules.ArmStaminaFactor(body,
                world.Definitions.BodyPlanOf(character_definition), world.Definitions.Injuries);
        }
        // The full cost must be covered. For example, 8 stamina against a cost of 10 refuses the
        // action, and nothing is spent.
        if (character.Stamina < cost)
        {
            return;
        }

        // A bandage needs a bleeding wound to bind.
        if (action.Effect == ActionEffect.Bandage
            && (!world.Bodies.TryGet(character.Id, out var own_body) || !own_body.IsBleeding))
        {
            return;
        }

        // Vigour follows the stamina left: the floor when spent, full when rested.
        var floor = world.Definitions.Combat.VigourFloor;
        var vigour = (float)(floor + (1d - floor) * Math.Clamp(
            character.Stamina / character_definition.Stamina.Max, 0d, 1d));
        // The held item's definition is recorded with the action, so Advance can check the same
        // item is still in hand. The regen delay only grows here and is never shortened.
        world.Characters.Set(character with
        {
            Action = new ActionState(action.Id, 0, false, held.Definition, character.Facing, heavy, vigour),
            Stamina = (float)(character.Stamina - cost),
            RegenDelay = (float)Math.Max(character.RegenDelay, character_definition.Stamina.RegenDelaySeconds),
        });
    }

    private static CharacterState Advance(WorldState world, CharacterState character)
    {
        var state = character.Action;
        // If the action's definition is gone, the action is cancelled instead of advanced.
        if (world.Definitions.Actions.Find(state.Definition) is not { } action)
        {
            return character with { Action = ActionState.None };
        }

        var elapsed = state.ElapsedTicks + 1;
        var resolved = state.HitResolved;
        // A body that slides into reach takes the hit as it connects.
        var contact = !resolved && action.Dash is { HitOnContact: true } &&
            elapsed < action.HitTick && CombatSystem.IsBodyInReach(world,
                character.Id, character.Position, state.Facing,
                action.Reach, action.ConeHalfAngleCosine);
        // HitResolved makes sure an action gives at most one hit, whether the hit comes from
        // contact or from reaching the hit tick.
        if (!resolved && (elapsed >= action.HitTick || contact))
        {
            resolved = true;
            var held = Held(world, character);
            // If the item was swapped during the swing, no hit is recorded, but the action still
            // runs to its end. The hit's quality and instance come from the stack held now.
            if (held.Definition == state.Item)
            {
                world.Events.Hits.Add(new ActionHit(
                    character.Id, action.Id, state.Item, held.Quality,
                    character.Position, state.Facing,
                    action.Reach, action.ConeHalfAngleCosine, state.Heavy, state.Vigour, false,
                    held.Instance));
            }
        }

        // For example, with a hit tick of 4 and a duration of 10, the hit lands on the 4th advance
        // and the action clears on the 10th.
        if (elapsed >= action.DurationTicks)
        {
            return character with { Action = ActionState.None };
        }

        return character with
        {
            Action = state with { ElapsedTicks = elapsed, HitResolved = resolved },
        };
    }
}
