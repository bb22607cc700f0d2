/*
 * For every NPC plan in the world, this allocates a character and places it either at its work
 * stand or in its home interior, depending on whether the current hour falls in its role's working
 * hours. It then records the character's state, an unhurt body, its NPC activity and, for traders,
 * a shop ledger. All of this goes into the passed WorldState under the same allocated id. The hour
 * is read once per plan, so stand, facing, activity and route index always agree.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Npcs;
using ObroLor.Core.Npcs.Definitions;
using ObroLor.Core.Players;
using ObroLor.Core.Trade;
using ObroLor.Core.Trade.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>
/// Brings the settlement's people into the world.
/// </summary>
internal static class NpcSpawning
{
    public static void CreateAll(WorldState world)
    {
        // Each plan yields exactly one character, so the number of people spawned equals the
        // number of plans.
        foreach (var plan in world.NpcPlans.Values)
        {
            // The role decides both the working hours and the outfit, and whether the NPC trades.
            var role = world.Definitions.Npcs.Find(plan.Id.Role);
            var character = world.Characters.AllocateId();

            // If working, the NPC gets its work stand, its stored facing, AtWork and the last
            // route index, so a four-stop route starts at index 3. If not, it gets its home
            // interior, +Z facing, AtHome and index 0.
            var working = role.IsWorkingHour(world.Clock.HourOfDay);
            var stand = working ? plan.WorkStand : plan.HomeInterior;
            // A worker faces her counter; off duty she faces along +Z.
            var forward = working ? new PlanarVector((float)plan.WorkFacingX, (float)plan.WorkFacingZ) : new PlanarVector(0f, 1f);

            var appearance = AppearanceGenerator.Generate(world.Seed, character, world.Definitions.Appearance);
            // Apron and hat from the role overwrite whatever the generator produced, so every
            // holder of a role dresses alike.
            appearance.Apron = role.Apron;
            appearance.Hat = role.Hat;

            // Height comes from terrain at the stand's X and Z, so the NPC stands on the ground.
            // Stamina starts at the survivor maximum.
            world.Characters.Add(new CharacterState(
                character, PlayerId.None, appearance,
                WorldPosition.FromWorldMetres(stand.X, world.Terrain.HeightAt(stand.X, stand.Z), stand.Z),
                PlanarVector.Zero, forward, (float)world.Definitions.Survivor.Stamina.Max, false, 0f,
                MovementState.Idle, CharacterControl.None, default(Actions.ActionState),
                false, !working, CharacterDefinitionId.Survivor, // people share the player's body
                default(CombatState), default(TraversalState)));

            // People get the same body plan and health as a survivor.
            world.Bodies.Set(character, InjuryRules.Unhurt(
                world.Definitions.BodyPlanOf(world.Definitions.Survivor), world.Definitions.Survivor.Health));

            // Whoever spawns in working hours starts at the end of her route, already at work.
            world.Npcs.Add(new NpcState(plan.Id, character,
                working ? NpcActivity.AtWork : NpcActivity.AtHome,
                working ? plan.Route.Count - 1 : 0));

            // Only some people are traders: the role must name a trader the content knows.
            if (role.Trader is { } trader && world.Definitions.Trade.Find(trader) is { } shop)
            {
                // Capacity is set to the goods count because MoveToImmutable throws unless the
                // builder is exactly full.
                var goods = System.Collections.Immutable.ImmutableArray.CreateBuilder<TraderStock>(shop.Goods.Count);
                foreach (var good in shop.Goods) goods.Add(new TraderStock(good.Item, good.StartingStock));
                // Canonical order by item, whatever order the shop's definition lists its goods in.
                goods.Sort((a, b) => a.Item.CompareTo(b.Item));
                // The trader is keyed by the plan id, not the character id. It records the shop's
                // starting coins and the current day.
                world.Traders.Set(new TraderState(plan.Id, shop.Id, goods.MoveToImmutable(),
                    shop.StartingCoins, world.Clock.Day));
            }
        }
    }
}
