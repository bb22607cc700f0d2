/*
 * Decides, without changing anything, how a body of a given radius at (x, z) would cross what lies
 * along a heading, and either fills a TraversalPlan or says why not. Plan normalizes the heading,
 * gathers nearby structure obstacles and trunks into stack buffers, and finds the first distance
 * where a half-radius probe meets a structure. A terrain edge at least as near as that contact
 * goes to PlanLedge; otherwise a contact goes to PlanOver. Both scan forward in fixed steps for
 * the first landing clear of Touching and TouchingTrunk, then check height, edges and water there.
 */
using System.Runtime.CompilerServices;

using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Simulation.Definitions;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// What a hop does. Climb and Down describe the edge when <see cref="IsLedge"/>; Height
/// and Material are the crossing's when not (a ledge's material is always stone).
///
/// ContactX/ContactZ is where the hop started: the point where the obstacle or edge was
/// met along the heading.
/// </summary>
public readonly record struct TraversalPlan(
    TraversalKind Kind,
    bool          IsLedge,
    bool          Down,
    double        Height,
    StructureMaterial Material,
    double        ContactX,
    double        ContactZ,
    double        EndX,
    double        EndZ,
    double        EndY,
    float         Peak);

/// <summary>
/// Decides how an anchor would cross what is in front of it, and nothing else: no
/// clocks and no world state beyond the terrain it reads. Pure, so the answer given
/// while directing movement is the one given while acting on it.
///
/// A vault, a climb and an edge crossing are told apart here: an obstacle is found by
/// probing along the heading, an edge by asking the terrain for the nearest one.
/// </summary>
public static class TraversalPlanner
{
    // Distance between samples taken along the heading.
    private const double Step               = 0.05;
    /// <summary>
    /// Share of the radius used as the contact probe's size, and of the look distance used to
    /// centre and size the obstacle queries.
    /// </summary>
    private const double ProbeShare         = 0.5;
    // Coming down an edge the landing must be within this of the edge's other level.
    private const double LedgeLandingTolerance = 0.1;
    // How steep the ground just past a landing may still be, and how far ahead it is
    // sampled.
    private const double LandingSlope      = 0.8;
    /// <summary>
    /// With LandingSlope, the ground this far past a landing may differ from the landing's height
    /// by at most 0.8 × 0.3 = 0.24.
    /// </summary>
    private const double LandingSlopeRun   = 0.3;
    // Sizes of the stack-allocated scratch buffers handed to the terrain queries.
    private const int MaxObstacles = 64;
    private const int MaxTrunks    = 32;

    /// <param name="vaultOnly">
    /// Whether only a vault is being asked for: no edge is considered, and an obstacle
    /// that would need a climb is refused as too high.
    /// </param>
    public static TraversalRefusal Plan(
        IMovementTerrain       terrain,
        TraversalCatalog       catalog,
        TraversalDefinition    rules,
        double                 x,
        double                 z,
        double                 directionX,
        double                 directionZ,
        double                 radius,
        bool                   vaultOnly,
        out TraversalPlan      plan)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(rules);

        // Every refusal leaves plan as default; only a None result carries a filled plan.
        plan = default;

        double length = Math.Sqrt(directionX * directionX + directionZ * directionZ);
        // A zero or near-zero heading has no direction to probe, and dividing by it below would
        // not give a unit vector.
        if (length <= 1e-9)
        {
            return TraversalRefusal.NothingInReach;
        }

        // Unit heading: for (3, 4) the length is 5 and the forward vector is (0.6, 0.8), so
        // distances along it are true distances.
        double forwardX = directionX / length;
        double forwardZ = directionZ / length;

        // Contacts count only up to reach from the centre; the probe is half the radius, so 0.2
        // for a radius of 0.4.
        double reach = radius + rules.Reach;
        double probe = radius * ProbeShare;

        // How far a heading is asked for the obstacles in it: a crossing can be crossed
        // over a couple of steps' depth, so its nearest contact isn't always inside the
        // reach.
        double look = radius + Math.Max(rules.Vault.MaxCrossing, rules.Climb.MaxCrossing);

        Span<StructureObstacle> obstacles = stackalloc StructureObstacle[MaxObstacles];
        // The query circle is centred half the look distance ahead, with a radius of half the look
        // plus body radius and margin. It therefore spans from just behind the anchor to look +
        // radius + margin ahead.
        int count = terrain.QueryObstacles(
            x + forwardX * look * ProbeShare,
            z + forwardZ * look * ProbeShare,
            look * ProbeShare + radius + rules.LandingMargin,
            obstacles);

        // Only the filled entries are kept, so later loops never see unused buffer slots.
        obstacles = obstacles[..count];

        Span<TrunkCircle> trunks = stackalloc TrunkCircle[MaxTrunks];
        int trunkCount = terrain.QueryTrunks(
            x + forwardX * look * ProbeShare,
            z + forwardZ * look * ProbeShare,
            look * ProbeShare + radius + rules.LandingMargin,
            trunks);

        trunks = trunks[..trunkCount];

        // A trunk is never an obstacle to climb; it only counts against a landing
        // (TouchingTrunk below).

        double contact = FirstContact(obstacles, x, z, forwardX, forwardZ, probe, reach);

        // The nearest edge a climb could meet, taken over an obstacle when it is at
        // least as near as the first obstacle contact.
        EdgeHit? edge = vaultOnly
            ? null
            : EdgeQueries.NearestEdge(
                terrain,
                x,
                z,
                forwardX,
                forwardZ,
                reach,
                1.25);
        // A tie goes to the edge, and an edge is used whenever no obstacle was contacted within
        // reach.
        if (edge is { } found && (double.IsNaN(contact) || found.Distance <= contact))
        {
            return PlanLedge(
                terrain,
                rules,
                obstacles,
                trunks,
                x,
                z,
                forwardX,
                forwardZ,
                radius,
                found,
                out plan);
        }

        if (double.IsNaN(contact))
        {
            return TraversalRefusal.NothingInReach;
        }

        return PlanOver(
            terrain,
            catalog,
            rules,
            obstacles,
            trunks,
            x,
            z,
            forwardX,
            forwardZ,
            radius,
            contact,
            vaultOnly,
            out plan);
    }

    /// <summary>
    /// Marches t from 0 in Step increments up to reach minus probe, so the probe circle's far side
    /// never passes reach, and returns the first t where it overlaps any obstacle. The 1e-9 keeps
    /// the last sample despite accumulated rounding; reach 1.0 with probe 0.2 gives up to 17
    /// samples. The result is NaN when nothing touches.
    /// </summary>
    private static double FirstContact(
        ReadOnlySpan<StructureObstacle> obstacles,
        double                          x,
        double                          z,
        double                          fx,
        double                          fz,
        double                          probe,
        double                          reach)
    {
        for (double t = 0.0; t <= reach - probe + 1e-9; t += Step)
        {
            if (Touching(obstacles, x + fx * t, z + fz * t, probe))
            {
                return t;
            }
        }

        return double.NaN;
    }

    /// <summary>
    /// Walks the obstacle row from the contact to find its hardest crossing and where the row ends,
    /// then searches beyond that end for the first clear, level, dry landing within the chosen
    /// move's crossing width.
    /// </summary>
    private static TraversalRefusal PlanOver(
        IMovementTerrain       terrain,
        TraversalCatalog       catalog,
        TraversalDefinition    rules,
        ReadOnlySpan<StructureObstacle> obstacles,
        ReadOnlySpan<TrunkCircle>       trunks,
        double                 x,
        double                 z,
        double                 fx,
        double                 fz,
        double                 radius,
        double                 contact,
        bool                   vaultOnly,
        out TraversalPlan      plan)
    {
        plan = default;

        // Walk the run of what's in the way, taking the hardest crossing in it: the body
        // goes over the whole row, so a fence with a higher fence behind it is that one.
        // A hop the definitions class as Block refuses, however high the run is.
        double probe = radius * ProbeShare;
        // Block here is only a starting value; any stays false until the first touched obstacle
        // takes over.
        TraversalClass run = TraversalClass.Block;
        double runHeight = 0.0;
        StructureMaterial runMaterial = StructureMaterial.Timber;
        bool any = false;
        double landing = contact;

        // The loop is bounded by the climb's width because the class is not known yet, and it
        // leaves landing at the first sample with no touching obstacle. When contact already lies
        // beyond this bound, the body never runs.
        for (; landing <= radius + rules.Climb.MaxCrossing; landing += Step)
        {
            double px = x + fx * landing;
            double pz = z + fz * landing;

            bool touching = false;
            foreach (StructureObstacle obstacle in obstacles)
            {
                StructureShape shape = obstacle.Shape;
                if (shape.Distance(px, pz) >= probe)
                {
                    continue;
                }

                touching = true;
                {
                    Traversable found = catalog.Classify(obstacle);
                    // One unpassable obstacle anywhere in the row refuses the whole crossing.
                    if (found.Class == TraversalClass.Block)
                    {
                        return TraversalRefusal.TooHigh;
                    }

                    // A class with a greater enum value replaces the current one; within the same
                    // class the taller obstacle wins.
                    bool takeOver = !any
                        || found.Class > run
                        || (found.Class == run && found.Height > runHeight);

                    if (takeOver)
                    {
                        run = found.Class;
                        runHeight = found.Height;
                        runMaterial = found.Material;
                        any = true;
                    }
                }
            }

            if (!touching)
            {
                break;
            }
        }

        // Reached with any false when the contact lay beyond the walk's bound.
        if (!any || run == TraversalClass.Block)
        {
            return TraversalRefusal.TooHigh;
        }

        // Height is checked against the limit of the winning class; a vault-only request that
        // needs a climb is also TooHigh.
        double limit = run == TraversalClass.Vault ? rules.VaultMaxHeight : rules.ClimbMaxHeight;
        if (runHeight > limit + 1e-9 || (vaultOnly && run != TraversalClass.Vault))
        {
            return TraversalRefusal.TooHigh;
        }

        // The crossing is the vault's when one's what the run is, so a vault's widths
        // and clearance are its own and Climb only when it isn't.
        TraversalMoveDefinition crossingRules = run == TraversalClass.Vault ? rules.Vault : rules.Climb;

        // The row gives way where the walk above stopped; past it the first spot a body
        // fits is the landing.
        double extent = radius + crossingRules.MaxCrossing;

        // The row continues past the chosen move's width: radius 0.4 with a vault width of 0.6
        // gives an extent of 1.0, so a row ending at 1.05 is too wide.
        if (landing > extent)
        {
            return TraversalRefusal.TooWide;
        }

        for (; landing <= extent; landing += Step)
        {
            double landX = x + fx * landing;
            double landZ = z + fz * landing;

            // Back inside the row: nowhere to land on this heading.
            if (Touching(obstacles, landX, landZ, probe))
            {
                return TraversalRefusal.NoRoom;
            }

            // The body's whole footprint plus a margin must be clear of structures and
            // of trunks.
            bool landingClear = !Touching(obstacles, landX, landZ, radius + rules.LandingMargin)
                && !TouchingTrunk(trunks, landX, landZ, radius + rules.LandingMargin);

            // A footprint blocked by an obstacle or trunk inside the larger landing circle is
            // skipped, and the next step further on is tried.
            if (!landingClear)
            {
                continue;
            }

            // Level with where he's getting over from, not across an edge and not in
            // water deeper than wading.
            double fromHeight = terrain.HeightAt(x, z);
            double landHeight = terrain.HeightAt(landX, landZ);

            // The first clear footprint decides: a step height too great, an edge in between or
            // deep water refuses rather than searching further.
            if (Math.Abs(landHeight - fromHeight) > rules.MaxStep ||
                EdgeQueries.CrossesEdge(terrain, x, z, landX, landZ) ||
                terrain.WaterDepth(landX, landZ) > terrain.WadingDepth)
            {
                return TraversalRefusal.NoRoom;
            }

            // Contact is the first probe contact, and the peak adds the move's clearance to the
            // row height, giving 1.3 for a 1.0 row with 0.3 clearance.
            plan = new TraversalPlan(
                run == TraversalClass.Vault
                    ? TraversalKind.Vault
                    : TraversalKind.Climb,
                false,
                false,
                runHeight,
                runMaterial,
                x + fx * contact,
                z + fz * contact,
                landX,
                landZ,
                landHeight,
                (float)(runHeight + crossingRules.Clearance));

            return TraversalRefusal.None;
        }

        return TraversalRefusal.NoRoom;
    }

    /// <summary>
    /// Checks that the edge is faced and that its target level is in climb range and not a cliff.
    /// Then looks beyond it for a clear landing at that level on gentle ground.
    /// </summary>
    private static TraversalRefusal PlanLedge(
        IMovementTerrain       terrain,
        TraversalDefinition    rules,
        ReadOnlySpan<StructureObstacle> obstacles,
        ReadOnlySpan<TrunkCircle>       trunks,
        double                 x,
        double                 z,
        double                 fx,
        double                 fz,
        double                 radius,
        EdgeHit                edge,
        out TraversalPlan      plan)
    {
        plan = default;

        // The edge must face the heading closely enough, so an edge met side-on isn't
        // taken as one to cross.
        if (Math.Abs(fx * edge.Segment.UphillX + fz * edge.Segment.UphillZ) < rules.FacingCosine)
        {
            // The absolute value lets an edge be faced from either side, so going down qualifies
            // as well as going up; a side-on edge counts as nothing to cross.
            return TraversalRefusal.NothingInReach;
        }

        double height      = terrain.HeightAt(x, z);
        double limit       = rules.ClimbMaxHeight;
        // The target level is the top when climbing and the bottom when going down; with the
        // anchor at 2.0 and a bottom of 1.2, the gap is 0.8.
        double level       = edge.Climbing ? edge.Segment.Top : edge.Segment.Bottom;
        double gap         = Math.Abs(level - height);

        // A cliff edge is refused whatever its gap.
        if (edge.Class == EdgeClass.Cliff || gap > limit + 1e-9)
        {
            return TraversalRefusal.TooHigh;
        }

        double near  = radius;
        // Extent is measured from the anchor, while the search starts past the edge by radius and
        // margin. A far edge therefore leaves fewer samples, or none, ending in NoRoom.
        double extent = near + rules.Climb.MaxCrossing;

        double contactX = x + fx * edge.Distance;
        double contactZ = z + fz * edge.Distance;

        for (double t = edge.Distance + near + rules.LandingMargin; t <= extent; t += Step)
        {
            double px = x + fx * t;
            double pz = z + fz * t;

            if (Touching(obstacles, px, pz, radius + rules.LandingMargin) ||
                TouchingTrunk(trunks, px, pz, radius + rules.LandingMargin))
            {
                continue;
            }

            double found      = terrain.HeightAt(px, pz);
            double ahead      = terrain.HeightAt(px + fx * LandingSlopeRun, pz + fz * LandingSlopeRun);

            // The landing must be within 0.1 of the target level, and the ground 0.3 further on
            // must be within 0.24 of it; otherwise the next sample is tried.
            if (Math.Abs(found - level) > LedgeLandingTolerance || Math.Abs(ahead - found) > LandingSlope * LandingSlopeRun)
            {
                continue;
            }

            // Starting one Step past the edge keeps the edge being crossed out of the CrossesEdge
            // check.
            double fromX    = x + fx * (edge.Distance + Step);
            double fromZ    = z + fz * (edge.Distance + Step);

            // From just past this edge to the landing there must be no further edge,
            // and the landing must not be in water deeper than wading.
            if (EdgeQueries.CrossesEdge(terrain, fromX, fromZ, px, pz) ||
                terrain.WaterDepth(px, pz) > terrain.WadingDepth)
            {
                // As in PlanOver, the first otherwise acceptable spot decides; a failure here is
                // not retried further out.
                return TraversalRefusal.NoRoom;
            }

            // Height is the gap, Down is set when not climbing, and the peak is the climb
            // clearance alone, not added to the gap.
            plan = new TraversalPlan(
                TraversalKind.Climb,
                true,
                !edge.Climbing,
                gap,
                StructureMaterial.Stone,
                contactX,
                contactZ,
                px,
                pz,
                found,
                (float)rules.Climb.Clearance);

            return TraversalRefusal.None;
        }

        return TraversalRefusal.NoRoom;
    }

    /// <summary>
    /// Only a distance strictly less than radius counts, so a shape exactly at radius distance is
    /// not touching; an empty span never touches.
    /// </summary>
    private static bool Touching(
        ReadOnlySpan<StructureObstacle> obstacles,
        double                          x,
        double                          z,
        double                          radius)
    {
        foreach (StructureObstacle obstacle in obstacles)
        {
            StructureShape shape = obstacle.Shape;
            if (shape.Distance(x, z) < radius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a circle at (x,z) would stand in one of these trunks - measured as a
    /// landing is measured against structures, so a body doesn't land inside a tree.</summary>
    private static bool TouchingTrunk(
        ReadOnlySpan<TrunkCircle> trunks,
        double                    x,
        double                    z,
        double                    radius)
    {
        foreach (TrunkCircle trunk in trunks)
        {
            double dx = x - trunk.X;
            double dz = z - trunk.Z;
            double reach = radius + trunk.Radius;

            // Compares squared distances to avoid a square root; circles that meet exactly at
            // their rims do not count.
            if (dx * dx + dz * dz < reach * reach)
            {
                return true;
            }
        }

        return false;
    }
}
