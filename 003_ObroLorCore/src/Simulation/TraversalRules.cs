/*
 * Decides whether a climb or vault may start and gives back the first refusal found. Bodies that
 * cannot vault and busy characters are refused first. Next, TraversalPlanner is asked for a plan
 * from the character's position relative to the terrain frame. Last, gates on ability, load and
 * stamina are applied for whichever kind of move the plan turned out to be.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.Simulation.Systems;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>
/// Whether a character may climb or vault, and where they would land, without doing
/// either — the same answer the command gives.
/// </summary>
public static class TraversalRules
{
    /// <summary>
    /// The whole check the command makes — what the body is, how loaded it is, and
    /// whether it is too tired.
    /// </summary>
    public static TraversalRefusal Check(
        IMovementTerrain frame,
        TraversalCatalog catalog,
        TraversalDefinition rules,
        CharacterDefinition kind,
        CharacterState character,
        double carried,
        PlanarVector direction,
        bool vaultOnly,
        out TraversalPlan plan)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(kind);

        // Set first so that every early return leaves the out value defined. A refusal after
        // planning still hands back the planned move.
        plan = default;
        CharacterTraversalDefinition technique = kind.Traversing;
        // A body that cannot vault gets CannotClimb, before any busy or terrain check.
        if (!technique.Vaults)
            return TraversalRefusal.CannotClimb;
        if (character.Traversal.IsActive || !ActionSystem.CanAct(character)
            || character.Indoors || character.Combat.IsCharging)
            return TraversalRefusal.Busy;

        (double x, double z) = character.Position.OffsetFrom(frame.Origin);
        // The planner works in frame-local coordinates, so the position is passed as an offset
        // from frame.Origin.
        TraversalRefusal refusal = TraversalPlanner.Plan(
            frame, catalog, rules, x, z, direction.X, direction.Z, kind.CollisionRadius, vaultOnly, out plan);
        if (refusal != TraversalRefusal.None)
            return refusal;

        // For a climb, ability is checked first, then load, then stamina. Load counts only for
        // kinds with an inventory, and a load equal to Threshold passes: with Threshold 20,
        // carrying 20 is allowed but 20.5 gives TooHeavy. A vault is checked only against its own
        // minimum stamina.
        return plan.Kind == TraversalKind.Climb
            ? !technique.Climbs ? TraversalRefusal.CannotClimb
              : kind.Carry.HasInventory && carried > kind.Carry.Threshold ? TraversalRefusal.TooHeavy
              : character.Stamina < rules.Climb.MinStamina ? TraversalRefusal.TooTired
              : TraversalRefusal.None
            : character.Stamina < rules.Vault.MinStamina ? TraversalRefusal.TooTired
            : TraversalRefusal.None;
    }
}
