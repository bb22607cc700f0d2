/*
 * Resolves one horizontal step of a circular body against tree trunks, settlement footprints,
 * climbable faces, deep water and slopes, all in the terrain's local frame. Each candidate target
 * is first pushed out of whatever trunks and footprints overlap it, and only then tested. The line
 * from the start to the pushed-out target must cross no face, must not lead a body that cannot
 * swim into deeper water, and must not rise too steeply. When the full step fails, the resolver
 * falls back to one axis and then the other, and otherwise leaves the body where it stands. The
 * separate overlap tests answer yes or no without moving the point.
 */
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// Moves a body through the trees and footprints standing in its way, and out of any it ended a
/// step overlapping.
/// </summary>
public static class MovementResolver
{
    // How many trunks and settlement footprints one overlap query may answer.
    private const int MaxTrunksPerQuery = 32;
    /// <summary>
    /// Both buffer sizes are stack-allocated afresh in each query, so a step allocates nothing on
    /// the heap, and the terrain can report at most this many per query.
    /// </summary>
    private const int MaxObstaclesPerQuery = 48;

    // How many push-out passes a step gets. Trunks and footprints alternate inside one pass, so
    // each kind of resolution leaves the other the chance to push back.
    private const int PushOutPasses = 3;

    // Coincident centres leave the push-out direction zero; either axis is then as good as another.
    private const double CoincidentDistance = 1e-9;

    // Below this a step is too small to carry a meaningful slope, so the slope test does not apply.
    private const double MinSlopeRun = 1e-6;

    /// <summary>
    /// Resolves a horizontal step for a body of the given radius standing in the terrain's
    /// local frame: tries the full step, then each axis alone, the larger first (the
    /// deterministic slide), and keeps the spot it stands on when none fits.
    /// </summary>
    /// <remarks>
    /// Every candidate must clear the trunks, the obstacles and the climbable faces, and pass the
    /// slope test: a step rising steeper than <paramref name="maxSlope" /> is refused.
    /// </remarks>
    public static (double X, double Z) Resolve(
        IMovementTerrain terrain,
        double x,
        double z,
        double dx,
        double dz,
        double radius,
        double maxSlope,
        bool canSwim = true)
    {
        ArgumentNullException.ThrowIfNull(terrain);

        if (TryStep(terrain, x, z, dx, dz, radius, maxSlope, canSwim, out var result))
        {
            return result;
        }

        // The larger component goes first, and equal ones favour X. Example: a step of (3, -1)
        // that fails whole tries (3, 0), then (0, -1), and if both fail the body stays at (x, z).
        var horizontalFirst = Math.Abs(dx) >= Math.Abs(dz);

        // Each axis try is a full TryStep, so it is pushed out and tested for faces, water and
        // slope just like the whole step.
        return TryStep(terrain, x, z, horizontalFirst ? dx : 0, horizontalFirst ? 0 : dz, radius, maxSlope, canSwim, out result)
            || TryStep(terrain, x, z, horizontalFirst ? 0 : dx, horizontalFirst ? dz : 0, radius, maxSlope, canSwim, out result)
                ? result
                : (x, z);
    }

    /// <summary>Whether the body at the local point overlaps any tree trunk.</summary>
    public static bool OverlapsTrunk(IMovementTerrain terrain, double x, double z, double radius)
    {
        ArgumentNullException.ThrowIfNull(terrain);

        Span<TrunkCircle> nearby = stackalloc TrunkCircle[MaxTrunksPerQuery];
        // The query range is the body's radius; because the overlap test is strict, a body just
        // touching a trunk does not overlap it.
        var found = terrain.QueryTrunks(x, z, radius, nearby);

        for (var index = 0; index < found; index++)
        {
            var dx = x - nearby[index].X;
            var dz = z - nearby[index].Z;
            var overlap = radius + nearby[index].Radius;

            if (dx * dx + dz * dz < overlap * overlap)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the body at the local point overlaps any settlement obstacle.
    /// True means the footprint leaves no room to stand.</summary>
    public static bool OverlapsObstacle(IMovementTerrain terrain, double x, double z, double radius)
    {
        ArgumentNullException.ThrowIfNull(terrain);

        Span<StructureObstacle> nearby = stackalloc StructureObstacle[MaxObstaclesPerQuery];
        var found = terrain.QueryObstacles(x, z, radius, nearby);

        for (var index = 0; index < found; index++)
        {
            // A footprint overlaps when the body's centre lies closer to the shape than the body's
            // radius.
            if (nearby[index].Shape.Distance(x, z) < radius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a body could not stand at the local point, for trunks or
    /// footprints.</summary>
    public static bool IsBlocked(IMovementTerrain terrain, double x, double z, double radius) =>
        OverlapsTrunk(terrain, x, z, radius)
        || OverlapsObstacle(terrain, x, z, radius);

    /// <summary>
    /// Tries one target; when the step is refused it answers false and reports the start point.
    /// </summary>
    private static bool TryStep(
        IMovementTerrain terrain,
        double x,
        double z,
        double dx,
        double dz,
        double radius,
        double maxSlope,
        bool canSwim,
        out (double X, double Z) result)
    {
        var targetX = x + dx;
        var targetZ = z + dz;

        // The target is pushed out before any test, so the tests judge the point the body would
        // really end on, which may differ from x + dx, z + dz.
        PushOut(terrain, ref targetX, ref targetZ, radius);

        // A climbable face between the start and the pushed-out target blocks the step.
        if (EdgeQueries.CrossesEdge(terrain, x, z, targetX, targetZ))
        {
            result = (x, z);
            return false;
        }

        // Water deeper than the wading depth, at either end of the step, is deep water.
        var wading = terrain.WadingDepth;
        var wasDeep = terrain.WaterDepth(x, z) > wading;
        // Equal depth counts as no shallower: a body that cannot swim, standing in 0.8 m, cannot
        // step to another 0.8 m spot but may step to one of 0.7 m.
        var isDeep = terrain.WaterDepth(targetX, targetZ) > wading;

        // A body that cannot swim does not step into deep water that is no shallower than the
        // water it stands in.
        if (!canSwim && isDeep && terrain.WaterDepth(targetX, targetZ) >= terrain.WaterDepth(x, z))
        {
            result = (x, z);
            return false;
        }

        // The slope test: a step rising more than the cap over its run is refused, unless either
        // end lies in deep water or the body already stands at least half the wading depth in.
        var stepX = targetX - x;
        var stepZ = targetZ - z;
        // The run is measured on the pushed-out step, not on the step that was asked for.
        var run = Math.Sqrt(stepX * stepX + stepZ * stepZ);

        var deepWater = wasDeep || isDeep;
        // With the default wading depth of 0.5, standing in 0.25 m of water or more lifts the
        // slope cap.
        var bodyWading = terrain.WaterDepth(x, z) >= wading * 0.5;

        // Only a rise is tested, so a step downhill of any steepness passes. Example: with
        // maxSlope 1 and a run of 0.5 m, a rise of 0.6 m is refused and a rise of 0.5 m passes.
        if (run >= MinSlopeRun
            && !deepWater
            && !bodyWading
            && terrain.HeightAt(targetX, targetZ) - terrain.HeightAt(x, z) > maxSlope * run)
        {
            result = (x, z);
            return false;
        }

        result = (targetX, targetZ);
        return true;
    }

    /// <summary>
    /// Up to three deterministic passes out of trunks and settlement footprints, trunks first and
    /// footprints after within each pass, moving the point as each overlap is resolved; stops early
    /// once a pass finds nothing to push out of.
    /// </summary>
    private static void PushOut(IMovementTerrain terrain, ref double x, ref double z, double radius)
    {
        Span<TrunkCircle> nearbyTrunks = stackalloc TrunkCircle[MaxTrunksPerQuery];
        Span<StructureObstacle> nearbyObstacles = stackalloc StructureObstacle[MaxObstaclesPerQuery];

        for (var pass = 0; pass < PushOutPasses; pass++)
        {
            var blocked = false;

            // Trunks first and walls last, so a footprint's exact push-out is the one the body
            // keeps at the end of each pass.
            var trunkCount = terrain.QueryTrunks(x, z, radius, nearbyTrunks);

            // Trunks are gathered once, at the point where the pass begins, but each push moves
            // the point, so later trunks in the list are tested against the moved point.
            for (var index = 0; index < trunkCount; index++)
            {
                var circle = nearbyTrunks[index];
                var dx = x - circle.X;
                var dz = z - circle.Z;
                var distance = Math.Sqrt(dx * dx + dz * dz);
                var overlap = radius + circle.Radius;

                if (distance >= overlap)
                {
                    continue;
                }

                // When the centres coincide, the body is pushed out along +X.
                if (distance < CoincidentDistance)
                {
                    dx = 1;
                    dz = 0;
                    distance = 1;
                }

                // The point is placed at exactly touching distance along the line from the trunk's
                // centre. Example: a body of radius 0.4 at (0.35, 0) against a trunk of radius 0.3
                // at the origin moves to (0.7, 0).
                x = circle.X + (dx / distance) * overlap;
                z = circle.Z + (dz / distance) * overlap;
                blocked = true;
            }

            // Footprints are queried at the point the trunks left, and each Shape.PushOut moves
            // the point through its refs; its answer marks the pass as blocked.
            var footprints = terrain.QueryObstacles(x, z, radius, nearbyObstacles);

            for (var index = 0; index < footprints; index++)
            {
                blocked |= nearbyObstacles[index].Shape.PushOut(ref x, ref z, radius);
            }

            // A pass that pushed nothing ends the search; after three passes that all pushed, the
            // point is left wherever the last push put it.
            if (!blocked)
            {
                return;
            }
        }
    }
}
