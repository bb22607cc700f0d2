/*
 * For each hit not yet consumed whose item has chop power, this finds a trunk in the strike's cone
 * within the terrain frame of the striker's region. It adds the power to that tree's stored
 * progress and wears the tool. Once progress reaches the tree's toughness, the tree is marked
 * felled with a fall direction, and its wood is spawned on the ground. Every change goes into the
 * world's TreeChanges table, which the streamed terrain reads, and into this tick's events.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.Trees;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Where this tick's axe blows meet trees: wood accrues, and a tree whose toughness is
/// met falls, its trunk lying sidelong across the ground. Runs after combat records
/// the hits and before knowledge records what they revealed.
/// </summary>
internal sealed class ChoppingSystem : ISimulationSystem
{
    /// <summary>
    /// Any distance below this counts as zero, so the direction is not found by dividing by almost
    /// nothing.
    /// </summary>
    private const double CoincidentDistance = 1e-06;

    public string Name => "chopping";

    public void Run(WorldState world, float tickSeconds)
    {
        foreach (var hit in world.Events.Hits)
        {
            if (hit.Consumed)
            {
                continue;
            }
            // An unknown item, or one with no chop power such as bare hands, cannot chop.
            var chop_power = world.Definitions.Items.Find(hit.Item)?.ChopPowerFor(hit.Quality) ?? 0d;
            if (chop_power <= 0d)
            {
                continue;
            }
            // The strike resolved against this frame; its trunks stand where that frame's
            // region is resident. The changes themselves live in the world, not the frame.
            var frame = world.Terrain.FrameAt(hit.Origin.Region);
            if (TreeTargeting.TryFind(frame, hit.Origin.LocalX, hit.Origin.LocalZ,
                    hit.Facing, hit.Reach, hit.ConeHalfAngleCosine, out var trunk)
                && world.Terrain.TryGetTree(trunk.Tree, out var tree))
            {
                Chop(world, hit, frame, trunk, tree, chop_power);
                // Wear is applied only when a tree was actually struck.
                ItemWearing.Apply(world, hit.Actor, hit.Instance, WearKind.Chop);
            }
        }
    }

    private static void Chop(WorldState world, ActionHit hit, IMovementTerrain frame,
        TrunkCircle trunk, Generation.Regions.TreeRecord tree, double power)
    {
        var felling = world.Definitions.Felling;
        var existing = world.TreeChanges.TryGet(tree.Id, out var stored);
        // The first blow on a tree starts from zero progress. For example, at power 3 against a
        // toughness of 10, the fourth blow fells it, since 12 ≥ 10.
        var change = (existing ? stored : new TreeChange(tree.Id, 0d, 0, false, PlanarVector.Zero)) with
        {
            Progress = (existing ? stored.Progress : 0d) + power,
            Hits = (existing ? stored.Hits : 0) + 1,
        };

        if (change.Progress >= TreeFelling.Toughness(tree, felling))
        {
            var direction = FallDirection(hit, trunk);
            change = change with { Felled = true, FallDirection = direction };
            world.TreeChanges.Set(change);
            // Drops are laid out from the trunk along the fall direction, using the world seed.
            foreach (var (stack, x, z) in TreeFelling.Drops(tree, trunk.X, trunk.Z, direction, world.Seed, felling))
            {
                GroundItemSpawning.Spawn(world, stack, frame, x, z);
            }
        }
        else
        {
            world.TreeChanges.Set(change);
        }
        // Every blow is reported, whether or not it fells the tree.
        world.Events.TreeChanges.Add(change);
    }

    /// <summary>
    /// The fall leans away from the striker through the trunk: toward the cut, on into the
    /// wood. A blow dead on the pith carries no direction of its own, so the fall keeps the
    /// striker's own facing.
    /// </summary>
    private static PlanarVector FallDirection(ActionHit hit, TrunkCircle trunk)
    {
        // For example, a striker at (0,0) and a trunk at (3,4) give a length of 5 and a direction
        // of (0.6, 0.8).
        var toward_x = trunk.X - hit.Origin.LocalX;
        var toward_z = trunk.Z - hit.Origin.LocalZ;
        var length = Math.Sqrt(toward_x * toward_x + toward_z * toward_z);
        return length < CoincidentDistance
            ? hit.Facing
            : new PlanarVector((float)(toward_x / length), (float)(toward_z / length));
    }
}
