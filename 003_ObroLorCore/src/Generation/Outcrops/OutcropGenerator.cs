/*
 * Chooses outcrop sites on the planning grid and turns each into a boulder cluster. Generate
 * scores every candidate cell with Score and sorts them by score. It then walks the sorted list
 * twice, keeping candidates that pass IsSpaced against earlier picks and IsClear against the pond,
 * den, pads, streams, roads and surface. The picks are re-sorted by cell and handed to Cluster,
 * which draws the boulders and their obstacle circles. All randomness goes through Draw on one
 * hash channel, keyed by cell and quantity, so candidates share no state.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Generation.Ponds;
using ObroLor.Core.Generation.Dens;

namespace ObroLor.Core.Generation.Outcrops;

/// <summary>
/// One boulder of an outcrop cluster, in world metres.
/// </summary>
/// <remarks>
/// A boulder stands on the ground where it was rolled in: its footprint sits at <c>BaseHeight</c>, the lowest
/// ground sampled under that footprint, and rises to <c>BaseHeight</c> + <c>Height</c>. Anchoring the bottom
/// rather than the centre is what keeps a boulder that reaches down a steep face from floating or sinking into it.
/// <c>Shape</c> is a seed-derived factor for the boulder's proportions, so a cluster is one rock family rather
/// than uniform copies. <c>Part</c> is the boulder's position within the cluster, 0 being the lead; that is the
/// id its obstacle carries.
/// </remarks>
public readonly record struct Boulder(int Part, double X, double Z, double Radius, double Height, double BaseHeight, double Rotation, double Shape);

/// <summary>One natural outcrop of the grid pass: a cluster of boulders in rough, undeveloped ground.</summary>
public sealed record OutcropLayout(
    StructureId Id,
    PlanPoint Centre,
    OutcropGround Ground,
    IReadOnlyList<Boulder> Boulders,
    IReadOnlyList<StructureObstacle> Obstacles)
{
    /// <summary>True when the outcrop's ground is marked relaxed.</summary>
    public bool Relaxed => Ground == OutcropGround.Relaxed;

    /// <summary>Distance from the centre to the edge of the farthest boulder, in metres.</summary>
    public double Reach
    {
        // Recomputed on every read by walking all boulders; with no boulders the reach is 0. For
        // example, a boulder of radius 1.5 set 4 m from the centre gives 5.5.
        get
        {
            var reach = 0.0;
            foreach (var boulder in Boulders)
                reach = Math.Max(reach, Centre.DistanceTo(new PlanPoint(boulder.X, boulder.Z)) + boulder.Radius);
            return reach;
        }
    }

    /// <summary>True when the point lies within a boulder's radius plus the margin.</summary>
    public bool Covers(double x, double z, double margin)
    {
        // The Reach check rejects far points after one walk over the boulders, then each circle is
        // tested; with no boulders the result is always false. Both tests are strict, so a point
        // at exactly radius plus margin is not covered.
        var point = new PlanPoint(x, z);
        if (Centre.DistanceTo(point) > Reach + margin)
            return false;
        foreach (var boulder in Boulders)
            if (new PlanPoint(boulder.X, boulder.Z).DistanceTo(point) < boulder.Radius + margin)
                return true;
        return false;
    }

    /// <summary>Summary line for regeneration and review output.</summary>
    public override string ToString()
        => $"outcrop {Id.Index} at ({Centre.X:0.0}, {Centre.Z:0.0}): {Boulders.Count} boulders, {Ground}";
}

/// <summary>
/// Fills the grid with outcrops of natural boulders on natural ground, scored by slope and hilltop prominence and
/// kept clear of ponds, dens, site pads, streams and roads.
/// </summary>
/// <remarks>
/// <para>
/// <b>Strict then relaxed.</b> The scored candidates are walked twice. The first pass takes sites up to the seeded
/// quota and skips candidates whose ground is marked relaxed; the second may take any candidate, but only while
/// fewer than <c>CountMin</c> sites are in hand. If neither pass can supply the count, the generator emits the
/// sites it has and keeps going. The ground each outcrop stands on is recorded on its layout.
/// </para>
/// <para>
/// A cluster is one candidate and between <c>BouldersMin</c> and <c>BouldersMax</c> boulders. The lead boulder
/// sits at the centre and is drawn from the upper share of the size range; each later boulder is offered up to
/// <c>BoulderAttempts</c> placements around the centre, each rejected if it lands off natural ground or overlaps a
/// boulder already placed. A boulder that finds no place is left out.
/// </para>
/// <para>
/// <b>Every draw is keyed to the candidate.</b> Each value comes from the candidate's cell and the quantity it
/// decides, so nothing in a cluster depends on what an earlier outcrop decided, and a cluster is reproducible from
/// the seed alone.
/// </para>
/// </remarks>
public static class OutcropGenerator
{
    // Every draw comes from the candidate's own seeded hash, keyed by the quantity it decides. Eight draws per
    // boulder attempt leaves room for one more without two quantities ever sharing a value.
    private const long DrawCount = 0;
    /// <summary>
    /// These are hash kinds, the first key after the seed. Kind 0 is taken only by the single quota
    /// draw, and DrawCount serves as the fixed last key of the jitter draw.
    /// </summary>
    private const long DrawJitter = 1;
    private const long DrawBoulderCount = 2;
    private const long DrawBoulder = 3;

    /// <summary>
    /// Offsets inside one boulder attempt's block of DrawsPerAttempt keys; slot 7 is spare.
    /// </summary>
    private const long DrawRadius = 0;
    private const long DrawDirectionX = 1;
    private const long DrawDirectionZ = 2;
    private const long DrawDistance = 3;
    private const long DrawHeight = 4;
    private const long DrawRotation = 5;
    private const long DrawShape = 6;
    private const long DrawsPerAttempt = 8;

    /// <summary>The hash channel every outcrop draw is taken on.</summary>
    private const ulong Channel = HashChannels.Outcrops;

    /// <summary>How much seeded jitter is added to a candidate's score, enough only to break near ties.</summary>
    private const double JitterWeight = 0.05;

    /// <summary>The share of the boulder size range a cluster's lead boulder is drawn from, as its floor.</summary>
    private const double LeadBoulderShare = 0.6;

    /// <summary>Below this a direction is too short to normalise, and east is used instead.</summary>
    private const double MinimumDirection = 1e-6;

    /// <summary>
    /// Component of a unit diagonal, so every entry in Directions has length 1 and a probe at
    /// distance d lands exactly d metres out.
    /// </summary>
    private static readonly double Diagonal = Math.Sqrt(0.5);

    /// <summary>
    /// The eight compass directions a probe or a boulder's footprint samples.
    /// </summary>
    private static readonly (double X, double Z)[] Directions =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1),
        (Diagonal, Diagonal), (-Diagonal, Diagonal), (Diagonal, -Diagonal), (-Diagonal, -Diagonal)
    };

    /// <summary>Generates the map's outcrops from the planning grid.</summary>
    internal static IReadOnlyList<OutcropLayout> Generate(
        GenerationContext context,
        WorldPlan plan,
        NaturalTerrain terrain,
        Func<double, double, double> height,
        Func<double, double, SurfaceType> surface,
        Func<double, double, double> stream,
        Func<double, double, double> road,
        DenLayout den,
        PondLayout pond)
    {
        var rules = context.Definitions.Outcrops;
        var seed = context.Seed;
        var size = plan.SizeInMetres;
        // Candidates sit at cell centres. A 1000 m world with CandidateSpacing 40 gives a 25 by 25
        // grid with centres at 20, 60 … 980 m, and a strip shorter than a full cell is never
        // sampled.
        var grid = (int)Math.Floor(size / rules.CandidateSpacing);

        // Score every cell whose whole cluster can fit, so a boulder near the margin still lands inside the world.
        var candidates = new List<(int Cell, double X, double Z, double Score, OutcropGround Ground)>();
        for (var gz = 0; gz < grid; gz++)
            for (var gx = 0; gx < grid; gx++)
            {
                var x = (gx + 0.5) * rules.CandidateSpacing;
                var z = (gz + 0.5) * rules.CandidateSpacing;
                // Centres closer to the world edge than EdgeMargin plus Reach are dropped before
                // any terrain is sampled.
                if (GenMath.DistanceToBounds(x, z, size) < rules.EdgeMargin + rules.Reach)
                    continue;

                // Row-major id: gx 3 and gz 2 on a 25-wide grid give 53. It keys every later draw
                // and becomes the StructureId index.
                var cell = gz * grid + gx;
                var (slope, hilltop) = Score(terrain, rules, x, z);
                // Steep or Hilltop needs one score to reach its floor of 1.0, and the larger score
                // names the ground, with ties going to Steep; otherwise the ground is Relaxed.
                var ground = slope >= 1.0 || hilltop >= 1.0
                    ? slope >= hilltop ? OutcropGround.Steep : OutcropGround.Hilltop
                    : OutcropGround.Relaxed;

                // A seeded bump keeps two scores that are nearly equal from being decided by proximity to the
                // origin, which would otherwise leave one corner of the world without outcrops.
                var score = Math.Max(slope, hilltop) + JitterWeight * Draw(seed, DrawJitter, cell, DrawCount);
                candidates.Add((cell, x, z, score, ground));
            }

        // Highest score first, with equal scores ordered by ascending cell, so the order is fixed
        // whether or not the sort is stable.
        candidates.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : a.Cell.CompareTo(b.Cell));

        // One quota draw, shared by both passes.
        var quota = rules.CountMin + SeededHash.ToRange(SeededHash.Hash(seed, 0, 0, 0, Channel), 0, rules.CountMax - rules.CountMin + 1);

        // Shared by both passes, so the second pass counts what the first took, and a candidate
        // already taken fails IsSpaced against itself whenever MinSpacing is positive.
        var chosen = new List<(int Cell, double X, double Z, OutcropGround Ground)>();
        foreach (var relaxedPass in new[] { false, true })
        {
            // The strict pass stops at the quota, while the relaxed pass only tops up to CountMin.
            // With CountMin 4 and quota 6, a strict pass that finds 3 leaves room for at most 1
            // more.
            var wanted = relaxedPass ? rules.CountMin : quota;
            foreach (var candidate in candidates)
            {
                if (chosen.Count >= wanted)
                    break;
                // Only the relaxed pass may take a candidate whose ground is marked relaxed.
                if (!relaxedPass && candidate.Ground == OutcropGround.Relaxed)
                    continue;
                // The cheap spacing scan runs before IsClear, which samples the surface nine times
                // plus the stream and road; the outcome is the same in either order.
                if (!IsSpaced(chosen, candidate.X, candidate.Z, rules.MinSpacing))
                    continue;
                if (!IsClear(plan, rules, candidate.X, candidate.Z, surface, stream, road, den, pond))
                    continue;
                chosen.Add((candidate.Cell, candidate.X, candidate.Z, candidate.Ground));
            }
        }

        // Cell order, not score order, so an outcrop's identifier does not depend on which gate produced it.
        chosen.Sort((a, b) => a.Cell.CompareTo(b.Cell));

        // Each cluster depends only on the seed and its own cell, so building them in cell order
        // leaves their contents unchanged.
        var layouts = new List<OutcropLayout>(chosen.Count);
        foreach (var (cell, x, z, ground) in chosen)
            layouts.Add(Cluster(seed, rules, cell, x, z, ground, height, surface));
        return layouts;
    }

    /// <summary>
    /// Scores a candidate on its ground: slope against its floor, and height above its surroundings against its
    /// floor.
    /// </summary>
    private static (double Slope, double Hilltop) Score(NaturalTerrain terrain, OutcropDefinition rules, double x, double z)
    {
        var centre = terrain.Height(x, z);
        var slope = 0.0;
        var above = 0.0;
        // Slope is the largest rise or fall from the centre to eight probes at SlopeProbe, in
        // metres per metre. Hilltop is the centre height minus the mean of eight samples on a ring
        // at HilltopRadius.
        foreach (var (dx, dz) in Directions)
        {
            slope = Math.Max(slope, Math.Abs(terrain.Height(x + dx * rules.SlopeProbe, z + dz * rules.SlopeProbe) - centre) / rules.SlopeProbe);
            above += terrain.Height(x + dx * rules.HilltopRadius, z + dz * rules.HilltopRadius);
        }
        above = centre - above / Directions.Length;
        // Both scores are multiples of their floors. A 1.5 m drop over a 5 m probe with SteepSlope
        // 0.5 gives 0.6, and a centre 2 m above the ring mean with HilltopProminence 4 gives 0.5.
        // A hollow gives a negative hilltop score.
        return (slope / rules.SteepSlope, above / rules.HilltopProminence);
    }

    /// <summary>True when a candidate is not within the spacing of one already taken.</summary>
    private static bool IsSpaced(List<(int Cell, double X, double Z, OutcropGround Ground)> chosen, double x, double z, double spacing)
    {
        foreach (var other in chosen)
            if (GenMath.Length(other.X - x, other.Z - z) < spacing)
                return false;
        return true;
    }

    /// <summary>
    /// True when a candidate clears every exclusion. The envelope inflates by the reach so a boulder that spills
    /// past the cluster's centre still stays off the ponds, dens and pads, off the road, and out of the stream.
    /// </summary>
    private static bool IsClear(
        WorldPlan plan,
        OutcropDefinition rules,
        double x,
        double z,
        Func<double, double, SurfaceType> surface,
        Func<double, double, double> stream,
        Func<double, double, double> road,
        DenLayout den,
        PondLayout pond)
    {
        // Exclusions are inflated by the configured Reach, not by the actual boulders, because
        // boulders are drawn only after selection.
        var reach = rules.Reach;
        var point = new PlanPoint(x, z);

        if (pond.Centre.DistanceTo(point) < pond.OuterRadius + reach + rules.PondClearance)
            return false;
        if (den.Centre.DistanceTo(point) < den.TreeFreeRadius + reach + rules.DenClearance)
            return false;

        foreach (var site in plan.Sites)
            if (site.HasPad && site.Centre.DistanceTo(point) < site.OuterRadius + reach + rules.PadClearance)
                return false;

        // Sampler values are held against metre clearances: Reach 6 with StreamClearance 4 needs a
        // stream value of at least 10.
        if (stream(x, z) < reach + rules.StreamClearance || road(x, z) < reach + rules.RoadClearance)
            return false;

        // The centre and the eight rim points at Reach must all be Ground or Rough; Cluster
        // repeats the test at each boulder's own centre.
        if (surface(x, z) is not SurfaceType.Ground and not SurfaceType.Rough)
            return false;
        foreach (var (dx, dz) in Directions)
        {
            var sample = surface(x + dx * reach, z + dz * reach);
            if (sample is not SurfaceType.Ground and not SurfaceType.Rough)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Places one cluster. The lead boulder sits at the centre and is drawn from the upper share of the size range;
    /// each later boulder is drawn a seeded bearing off the cluster centre and kept only if it lands clear of what
    /// is already placed.
    /// </summary>
    private static OutcropLayout Cluster(
        ulong seed,
        OutcropDefinition rules,
        int cell,
        double x,
        double z,
        OutcropGround ground,
        Func<double, double, double> height,
        Func<double, double, SurfaceType> surface)
    {
        var id = new StructureId(SiteKind.Outcrop, cell);

        // The boulder count is keyed by cell alone and drawn over a span of BouldersMax -
        // BouldersMin + 1. It is a target, and the list can come up shorter.
        var wanted = rules.BouldersMin + SeededHash.ToRange(SeededHash.Hash(seed, DrawBoulderCount, cell, 0, Channel), 0, rules.BouldersMax - rules.BouldersMin + 1);
        var boulders = new List<Boulder>(wanted);
        var obstacles = new List<StructureObstacle>(wanted);

        for (var part = 0; part < wanted; part++)
        {
            // Each attempt redraws every quantity, and the first attempt that lands clear ends the
            // loop.
            for (var attempt = 0; attempt < rules.BoulderAttempts; attempt++)
            {
                // Each slot gets its own block of keys. Part 1, attempt 2 gives (256 + 2) * 8 =
                // 2064, so its radius is draw 2064 and its shape 2070. Blocks stay distinct while
                // BoulderAttempts is below 256.
                var draw = (part * 256L + attempt) * DrawsPerAttempt;
                // For the lead, u is first mapped into 0.6..1. With radii 1 to 3 and u 0.5, the
                // share is 0.8 and the radius 2.6, while a later boulder uses u directly and gets
                // 2.0.
                var u = BoulderDraw(seed, cell, draw + DrawRadius);

                // The lead boulder's range floor is shifted up, so every cluster has one boulder that stands out.
                var radius = GenMath.Lerp(rules.BoulderRadiusMin, rules.BoulderRadiusMax, part == 0 ? GenMath.Lerp(LeadBoulderShare, 1.0, u) : u);

                double bx = x, bz = z;
                if (part > 0)
                {
                    // Each draw is stretched from the unit range to -1..1, and the pair is then
                    // scaled to unit length.
                    var dxDir = BoulderDraw(seed, cell, draw + DrawDirectionX) * 2.0 - 1.0;
                    var dzDir = BoulderDraw(seed, cell, draw + DrawDirectionZ) * 2.0 - 1.0;
                    var length = GenMath.Length(dxDir, dzDir);
                    if (length >= MinimumDirection)
                    {
                        (dxDir, dzDir) = (dxDir / length, dzDir / length);
                    }
                    else
                    {
                        // A direction shorter than MinimumDirection would otherwise be normalised against a value
                        // near zero. Fall back to eastward instead: the direction only has to be deterministic, not
                        // balanced, and this keeps the branch off the RNG rather than spending a redrawn value.
                        (dxDir, dzDir) = (1.0, 0.0);
                    }
                    // Later boulders sit at 30% to 100% of ClusterRadius from the centre;
                    // ClusterRadius 5 and a draw of 0.5 give 3.25 m.
                    var offset = rules.ClusterRadius * GenMath.Lerp(0.3, 1.0, BoulderDraw(seed, cell, draw + DrawDistance));
                    (bx, bz) = (x + dxDir * offset, z + dzDir * offset);
                }

                // A placement that would carry a boulder onto hand-flattened ground is rejected here.
                var onNatural = surface(bx, bz) is SurfaceType.Ground or SurfaceType.Rough;

                // The rims must keep BoulderGap apart. Radii 2 and 1.5 with a gap of 0.5 need
                // centres at least 4 m apart.
                var clear = onNatural;
                foreach (var other in boulders)
                    clear &= GenMath.Length(other.X - bx, other.Z - bz) >= other.Radius + radius + rules.BoulderGap;
                if (!clear)
                    continue;

                // The boulder rests on the lowest ground its footprint covers, so it reads as standing on the
                // slope rather than hovering at its centre while one edge sinks into it.
                var baseHeight = height(bx, bz);
                // Nine samples, the centre and eight rim points at the boulder's radius. A centre
                // at 12 m with a downhill rim at 10.5 m gives a base of 10.5.
                foreach (var (dx, dz) in Directions)
                    baseHeight = Math.Min(baseHeight, height(bx + dx * radius, bz + dz * radius));

                // Height scales with radius, so BoulderHeightMin and BoulderHeightMax are
                // proportions; radius 2 with a lerp of 0.6 stands 1.2 m tall.
                var boulderHeight = radius * GenMath.Lerp(rules.BoulderHeightMin, rules.BoulderHeightMax, BoulderDraw(seed, cell, draw + DrawHeight));
                // Part is the list index, while draws stay keyed by the loop slot. When a slot
                // finds no place, later boulders keep contiguous Part numbers, and if the lead
                // slot fails, Part 0 is an off-centre boulder.
                var index = boulders.Count;
                boulders.Add(new Boulder(index, bx, bz, radius, boulderHeight, baseHeight, BoulderDraw(seed, cell, draw + DrawRotation), BoulderDraw(seed, cell, draw + DrawShape)));
                // The obstacle circle is the radius scaled by FootprintShare and carries the
                // boulder's Part, so obstacles and boulders pair one to one.
                obstacles.Add(new StructureObstacle(StructureShape.Circle(bx, bz, radius * rules.FootprintShare), id, null, index));
                break;
            }
        }

        return new OutcropLayout(id, new PlanPoint(x, z), ground, boulders, obstacles);
    }

    private static double Draw(ulong seed, long kind, long a, long b) => SeededHash.ToUnitDouble(SeededHash.Hash(seed, kind, a, b, Channel));

    /// <summary>
    /// Boulder draws use kind DrawBoulder keyed by cell and slot index, so they do not depend on
    /// how many draws other candidates made.
    /// </summary>
    private static double BoulderDraw(ulong seed, int cell, long draw) => Draw(seed, DrawBoulder, cell, draw);
}
