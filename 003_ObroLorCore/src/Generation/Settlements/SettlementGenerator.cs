/*
 * Lays out a fenced village from the world plan's village site. Every random choice comes from
 * hashing the context seed with a draw slot and coordinates, never from a running generator.
 * Generate hands the work to a single-use VillageBuilder. Its constructor caches the site, the
 * road and the rules. Build then runs a fixed order: fence ring and lanes, stall, well, torches,
 * street houses, crofts, yards and infill houses. Each step checks against shared lists of
 * reserved shapes, lanes, late blockers and nearby road segments, so reordering the calls changes
 * what later steps must avoid. Assembly turns the plans into buildings, objects, obstacles and a
 * walk grid. Unreachable doors are then pruned, props are added, and lanes and trader routes are
 * produced.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Determinism;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Settlements;

public static class SettlementGenerator
{
    public const string TraderRole = "trader";

    /// <summary>
    /// The inner radius is the corner radius minus the wobble, times this share. With inset radius
    /// 36 and wobble 1 that is 35 × 0.975 = 34.125. The widest angle between neighbouring ring
    /// directions is about 23.2°, and the cosine of half that is about 0.98. The share sits below
    /// it, so the circle stays inside every straight fence edge.
    /// </summary>
    private const double RingInscribedShare = 0.975;
    /// <summary>
    /// Each stall retry moves the candidate 2 m closer to the centre but never inside SquareRadius.
    /// With DistanceFromCentre 14 and SquareRadius 6, the tries are at 14, 12, 10, 8, 6, 6 and 6.
    /// </summary>
    private const double StallRetryStep = 2;
    private const int StallRetries = 6;
    /// <summary>
    /// The smallest gap allowed between a door apron and other shapes or the spawn. It also serves
    /// as the neighbour gap for sheds and the gap for woodpile parts.
    /// </summary>
    private const double ApronGap = 0.5;
    private const double DoorPathShare = 0.5;
    /// <summary>
    /// Forty halvings of the segment parameter pin the road crossing to within 2^-40 of the
    /// segment's length.
    /// </summary>
    private const int BisectionSteps = 40;
    private const double WoodpileGap = 0.15;
    private const double StreamMargin = 2;
    /// <summary>
    /// Each draw slot is passed as the first hash key, so different decisions at the same
    /// coordinates get independent values. Changing a slot reshuffles that one decision for every
    /// seed.
    /// </summary>
    private const long SizeDraw = 1;
    private const long OutbuildingDraw = 3;
    private const long YardDraw = 5;
    private const long StaggerDraw = 6;
    private const long AlleyDraw = 7;
    private const long SkipDraw = 8;
    private const long TurnDraw = 9;
    private const long CroftDepthDraw = 10;
    private const long FenceDraw = 11;
    private const long ObjectDraw = 12;
    private const long LaneDraw = 13;
    private const long StartDraw = 14;
    private const long InfillDraw = 15;
    /// <summary>
    /// Infill attempts draw their sizes as row 1000 plus the attempt number. Street rows use plot
    /// numbers 0 to 7, so the two never share hash keys.
    /// </summary>
    private const int InfillRowBase = 1_000;
    /// <summary>
    /// Croft depths are rounded down to, and then shrunk in, half-metre steps. Yards are tried at
    /// radii that shrink by one metre.
    /// </summary>
    private const double CroftStep = 0.5;
    private const double YardStep = 1;

    /// <summary>
    /// At each radius the yard row is tried centred, then slid 2 m and 4 m to either side along the
    /// tangent, alternating sides.
    /// </summary>
    private static readonly double[] YardSlides = [0, 2, -2, 4, -4];

    /// <summary>
    /// Sixteen integer direction vectors that Direction normalises. Ring corner i lies along
    /// direction i, so the fence is a sixteen-sided polygon.
    /// </summary>
    private static readonly (int X, int Z)[] RingDirections =
    [
        (5, 0), (5, 2), (4, 4), (2, 5), (0, 5), (-2, 5), (-4, 4), (-5, 2),
        (-5, 0), (-5, -2), (-4, -4), (-2, -5), (0, -5), (2, -5), (4, -4), (5, -2),
    ];

    /// <summary>
    /// Throws ArgumentNullException for a null argument. Each call builds a new VillageBuilder, so
    /// no state is carried from one call to the next.
    /// </summary>
    public static SettlementLayout Generate(GenerationContext context, WorldPlan plan)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(plan);

        return new VillageBuilder(context, plan).Build();
    }

    /// <summary>
    /// A building on the construction grid: its cell origin and cell counts, the wall holding the
    /// door, and the door's cell index counted along that wall. It also holds the outline rectangle
    /// and the apron strip in front of the door. Sheds use the same record with the Shed role.
    /// </summary>
    private sealed record HousePlan(
        BuildingRole Role,
        long OriginX,
        long OriginZ,
        int CellsX,
        int CellsZ,
        CellSide DoorSide,
        int DoorCell,
        StructureShape Outline,
        StructureShape Apron);

    /// <summary>
    /// The back garden of one house. Area is null when no depth fits. Beds are only filled when
    /// there is no shed. Fence holds two corner points (back rail only), four (back and sides) or
    /// none.
    /// </summary>
    private sealed record Croft(
        StructureShape? Area,
        HousePlan? Shed,
        (PlanPoint Position, double FacingX, double FacingZ)? Woodpile,
        List<(PlanPoint Position, double FacingX, double FacingZ)> Beds,
        List<PlanPoint> Fence);

    /// <summary>
    /// Serves both for yard objects and for props placed later.
    /// </summary>
    private sealed record YardObject(string Object, PlanPoint Position, double FacingX, double FacingZ);

    /// <summary>
    /// Facing points from the counter's origin toward the road. Stand and Approach lie behind the
    /// counter on the side away from the road, and Front lies on the road side.
    /// </summary>
    private sealed record Stall(
        PlanPoint Origin,
        double FacingX,
        double FacingZ,
        PlanPoint Stand,
        PlanPoint Approach,
        PlanPoint Front,
        List<StructureShape> Shapes);

    /// <summary>
    /// Stall and Well are the ids given to those two objects. Grid is built from Obstacles, so the
    /// two always describe the same set of blockers.
    /// </summary>
    private sealed record Assembly(
        List<BuildingLayout> Buildings,
        List<PlacedObject> Objects,
        List<StructureObstacle> Obstacles,
        VillageGrid Grid,
        StructureId Stall,
        StructureId Well);

    /// <summary>
    /// Holds the state shared by all placement steps. Build appends to the lists and never clears
    /// them, so each builder serves one Build call.
    /// </summary>
    private sealed class VillageBuilder
    {
        private readonly GenerationContext _context;
        private readonly WorldPlan _plan;
        private readonly SettlementDefinition _rules;
        private readonly StructureDefinitions _parts;
        private readonly PlannedSite _site;
        private readonly PlanPoint _centre;
        /// <summary>
        /// The pad height of the site, or 0 when the site has none. Every building and object is
        /// placed at this height.
        /// </summary>
        private readonly double _base;
        private readonly double _roadHalf;
        private readonly double _axisX;
        private readonly double _axisZ;
        private readonly double _perpX;
        private readonly double _perpZ;

        /// <summary>
        /// Only road segments that pass within site radius + 10 of the centre. RoadGap and the
        /// stall search use these and ignore road far from the village.
        /// </summary>
        private readonly List<(double AX, double AZ, double BX, double BZ)> _road = [];
        private readonly List<PlanNote> _notes = [];
        /// <summary>
        /// Shapes that houses, crofts, yards and most props must keep a gap from: the stall and its
        /// two walking strips, the well, the square circle and both torches.
        /// </summary>
        private readonly List<StructureShape> _reserved = [];
        /// <summary>
        /// The three lane boxes. The road arm has no box because RoadGap keeps things off the road.
        /// </summary>
        private readonly List<StructureShape> _lanes = [];
        /// <summary>
        /// Stays empty until Infill adds the yard objects. Crofts built for street houses therefore
        /// ignore yards, while crofts built for infill houses avoid them.
        /// </summary>
        private readonly List<StructureShape> _lateBlockers = [];

        /// <summary>
        /// Both fields are set by BuildRing. Every method that reads _ringInner must run after it.
        /// </summary>
        private PlanPoint[] _ring = [];
        private double _ringInner;

        public VillageBuilder(GenerationContext context, WorldPlan plan)
        {
            _context = context;
            _plan = plan;
            _rules = context.Definitions.Village;
            _parts = context.Definitions.Structures;
            _site = plan.GetSite(SiteKind.Village);
            _centre = _site.Centre;
            _base = _site.PadHeight.GetValueOrDefault();
            _roadHalf = plan.Road.HalfWidth;

            (_axisX, _axisZ) = WorldPlanGenerator.StreetAxis(_site, plan.Road);
            // The perpendicular is the street axis turned a quarter turn, so the four arms form a
            // cross.
            _perpX = -_axisZ;
            _perpZ = _axisX;

            // With site radius 40, a road segment is kept when its nearest point lies within 50 of
            // the centre.
            double nearby = _site.Radius + 10;
            var roadPoints = plan.Road.Points;

            for (int i = 1; i < roadPoints.Count; i++)
            {
                double distance = StructureShape.PointSegmentDistance(
                    _centre.X, _centre.Z,
                    roadPoints[i - 1].X, roadPoints[i - 1].Z,
                    roadPoints[i].X, roadPoints[i].Z);

                if (distance <= nearby)
                {
                    _road.Add((roadPoints[i - 1].X, roadPoints[i - 1].Z, roadPoints[i].X, roadPoints[i].Z));
                }
            }
        }

        public SettlementLayout Build()
        {
            // The ring must come first because _ringInner bounds all later placement. The stall
            // and well must be reserved before houses are checked against _reserved.
            BuildRing();
            BuildLanes();

            var stall = PlaceStall();
            var well = PlaceWell();
            var torches = PlaceTorches(stall, well);
            // Houses are placed before crofts, and crofts before yards. Infill runs last so it can
            // see all of them.
            var houses = PlaceStreetHouses(stall);
            var crofts = PlaceCrofts(houses);
            var yards = PlaceYards(houses, crofts);
            Infill(houses, crofts, yards);

            // Each pass reassembles from the current plans and floods the walk grid from the
            // spawn. Every pass either returns or removes one house or shed, so the loop ends.
            while (true)
            {
                var assembly = Assemble(houses, crofts, yards, stall, well, torches);
                int unreachable = FindUnreachable(assembly);

                // Minus one means every door was reached, so props are added and the layout is
                // finished.
                if (unreachable < 0)
                {
                    return Finish(AddProps(assembly, houses, crofts, yards), stall, well);
                }

                // Assemble lists houses before sheds, so an index below the house count names a
                // house.
                if (unreachable < houses.Count)
                {
                    // A trader house is never dropped, and no house is dropped once the count is
                    // at the minimum. In those cases the layout is returned with a note instead.
                    if (houses.Count <= _rules.HouseCountMin || houses[unreachable].Role == BuildingRole.TraderHouse)
                    {
                        _notes.Add(new PlanNote("village", $"a {houses[unreachable].Role} door is not reachable from the spawn"));
                        return Finish(AddProps(assembly, houses, crofts, yards), stall, well);
                    }

                    _notes.Add(new PlanNote("village", "dropped a house whose door could not be reached"));
                    // The house and its croft are removed at the same index so the two lists stay
                    // aligned. The croft's shed goes with it.
                    houses.RemoveAt(unreachable);
                    crofts.RemoveAt(unreachable);
                    continue;
                }

                _notes.Add(new PlanNote("village", "dropped a shed whose door could not be reached"));
                // Sheds appear in Assemble in croft order, so the offset past the houses counts
                // which shed to drop. With 5 houses and index 6, skipped is 1, and the second
                // croft that has a shed loses it.
                int skipped = unreachable - houses.Count;

                for (int i = 0; i < crofts.Count; i++)
                {
                    if (crofts[i].Shed is not null)
                    {
                        if (skipped-- == 0)
                        {
                            crofts[i] = crofts[i] with { Shed = null };
                            break;
                        }
                    }
                }
            }
        }

        private void BuildRing()
        {
            var fence = _rules.Fence;
            double inset = _site.Radius - fence.Inset;
            _ring = new PlanPoint[RingDirections.Length];

            for (int i = 0; i < RingDirections.Length; i++)
            {
                var (directionX, directionZ) = Direction(i);
                // The unit draw is turned into a signed factor, so each corner sits up to Wobble
                // inside or outside the inset radius. With site radius 40, inset 4 and wobble 1,
                // corners land between 35 and 37 from the centre.
                double offset = inset + (fence.Wobble * ((2 * Draw(i, 0, 0, HashChannels.VillageFence)) - 1));
                _ring[i] = new PlanPoint(_centre.X + (directionX * offset), _centre.Z + (directionZ * offset));
            }

            // Subtracting the full wobble first bounds the lowest corner radius before the share
            // is applied.
            _ringInner = (inset - fence.Wobble) * RingInscribedShare;
        }

        private static (double X, double Z) Direction(int k)
        {
            var (x, z) = RingDirections[k];
            // For example, (5, 2) has length about 5.385 and becomes about (0.928, 0.371).
            double length = Math.Sqrt((x * x) + (z * z));
            return (x / length, z / length);
        }

        /// <summary>
        /// Arm 0 runs along the street axis with the road's half-width. The other three are lanes.
        /// Rows uses all four, while BuildLanes and Finish skip the road arm.
        /// </summary>
        private (double X, double Z, double Half)[] Arms() =>
        [
            (_axisX, _axisZ, _roadHalf),
            (-_axisX, -_axisZ, _rules.LaneHalfWidth),
            (_perpX, _perpZ, _rules.LaneHalfWidth),
            (-_perpX, -_perpZ, _rules.LaneHalfWidth),
        ];

        private void BuildLanes()
        {
            // Each lane box is centred halfway out and reaches from the centre to the full lane
            // length.
            double half = LaneLength() * 0.5;

            foreach (var (x, z, halfWidth) in Arms().Skip(1))
            {
                _lanes.Add(StructureShape.Box(_centre.X + (x * half), _centre.Z + (z * half), x, z, half, halfWidth));
            }
        }

        /// <summary>
        /// Reaches past every fence corner. With inner radius 34.125 and wobble 1, the length is
        /// 37.125, beyond the 37 m outermost corner, so lanes always cross the ring where the fence
        /// opens gates.
        /// </summary>
        private double LaneLength() => _ringInner + (_rules.Fence.Wobble * 2) + 1;

        private bool IsClearOfLanes(StructureShape shape, double gap)
        {
            foreach (var lane in _lanes)
            {
                // The coarse gap is tested first. Only when it is under the limit is the exact gap
                // computed, and a shape fails only when both are under.
                if (shape.CoarseGapTo(lane) < gap && shape.GapTo(lane) < gap)
                {
                    return false;
                }
            }

            return true;
        }

        private Stall PlaceStall()
        {
            var stall = _rules.Stall;
            var definition = _parts.GetObject(_rules.Parts.Stall);
            var footprint = definition.Footprint[0];
            // reach is the counter's extent on the road-facing side and toward is its extent
            // behind. With Z 0.5 and Depth 2, reach is 1.5 and toward is 0.5.
            double reach = footprint.Z + (footprint.Depth * 0.5);
            double toward = (footprint.Depth * 0.5) - footprint.Z;
            // A seeded coin picks which side of the road is tried first at every distance.
            bool first = (SeededHash.Hash(_context.Seed, 0, 0, HashChannels.VillageStallSide) & 1UL) == 0;
            Stall? fallback = null;

            for (int step = 0; step <= StallRetries; step++)
            {
                // With the same distance, each side of the road is tried in turn before stepping
                // closer.
                double distance = Math.Max(stall.DistanceFromCentre - (step * StallRetryStep), _rules.SquareRadius);
                var (road, roadX, roadZ) = RoadAtRadius(distance);

                foreach (double side in first ? new[] { 1.0, -1.0 } : new[] { -1.0, 1.0 })
                {
                    double towardRoadX = -roadZ * side;
                    double towardRoadZ = roadX * side;
                    // Places the counter's road-facing edge RoadGap beyond the road edge. With
                    // road half-width 3, RoadGap 1 and reach 1.5, the origin sits 5.5 from the
                    // road centreline.
                    double offset = _roadHalf + stall.RoadGap + reach;
                    var origin = new PlanPoint(road.X + (towardRoadX * offset), road.Z + (towardRoadZ * offset));
                    double backX = -towardRoadX;
                    double backZ = -towardRoadZ;
                    var stand = new PlanPoint(origin.X - (backX * (toward + stall.StandOffset)), origin.Z - (backZ * (toward + stall.StandOffset)));
                    var approach = new PlanPoint(stand.X - (backX * stall.ApproachOffset), stand.Z - (backZ * stall.ApproachOffset));
                    var front = new PlanPoint(origin.X + (backX * (reach + stall.FrontOffset)), origin.Z + (backZ * (reach + stall.FrontOffset)));
                    var candidate = new Stall(origin, backX, backZ, stand, approach, front, Place(definition, origin, backX, backZ, 0));
                    // Only the very first candidate is kept, so a failed search falls back to the
                    // intended distance on the first side.
                    fallback ??= candidate;

                    if (IsStallValid(candidate))
                    {
                        if (step > 0)
                        {
                            _notes.Add(new PlanNote("village", $"stall moved {step * StallRetryStep:0.#} m toward the centre to fit"));
                        }

                        ReserveStall(candidate, footprint);
                        return candidate;
                    }
                }
            }

            _notes.Add(new PlanNote("village", "no valid stall position; used the first candidate"));
            ReserveStall(fallback!, footprint);
            return fallback!;
        }

        private bool IsStallValid(Stall stall)
        {
            foreach (var shape in stall.Shapes)
            {
                // Each stall shape needs only half the placement road gap. This allows for
                // rounding and for footprint parts that differ from the first one.
                if (RoadGap(shape) < _roadHalf + (_rules.Stall.RoadGap * 0.5))
                {
                    return false;
                }
            }

            double clearance = _rules.Fence.HouseClearance;
            // Both the approach and the counter must lie inside the ring minus the house
            // clearance, and both must keep the spawn clearance.
            return Radial(stall.Approach) <= _ringInner - clearance
                && Radial(stall.Origin) <= _ringInner - clearance
                && Distance(stall.Approach, _plan.Spawn) >= _rules.SpawnClearance
                && Distance(stall.Origin, _plan.Spawn) >= _rules.SpawnClearance;
        }

        private void ReserveStall(Stall stall, FootprintDefinition counter)
        {
            _reserved.AddRange(stall.Shapes);

            double half = counter.Width * 0.5;
            // The counter's sideways direction is the facing turned a quarter turn. The strips
            // below are counter-wide across it.
            double dirX = stall.FacingZ;
            double dirZ = -stall.FacingX;

            var middle = Midpoint(stall.Stand, stall.Approach);
            double along = Distance(stall.Stand, stall.Approach) * 0.5;
            // One strip covers the stand to the approach, plus the path clearance and half a metre
            // at each end, so no house or yard blocks the trader's spot.
            _reserved.Add(StructureShape.Box(middle.X, middle.Z, dirX, dirZ, half, along + _rules.Paths.Clearance + 0.5));
            // A second strip keeps the space in front of the counter clear for customers.
            _reserved.Add(StructureShape.Box(stall.Front.X, stall.Front.Z, dirX, dirZ, half, _rules.Paths.Clearance + 0.5));
        }

        private PlanPoint PlaceWell()
        {
            var definition = _parts.GetObject(_rules.Parts.Well);
            // The well is reserved facing +X, and the circle of SquareRadius keeps every
            // reserved-checked placement out of the open square.
            _reserved.AddRange(Place(definition, _centre, 1, 0, 0));
            _reserved.Add(StructureShape.Circle(_centre.X, _centre.Z, _rules.SquareRadius));
            return _centre;
        }

        private (PlanPoint Stall, PlanPoint Well) PlaceTorches(Stall stall, PlanPoint well)
        {
            var stallDefinition = _parts.GetObject(_rules.Parts.Stall);
            var wellDefinition = _parts.GetObject(_rules.Parts.Well);
            var torchDefinition = _parts.GetObject(_rules.Parts.Torch);

            double half = stallDefinition.Footprint[0].Width * 0.5;
            double dirX = stall.FacingZ;
            double dirZ = -stall.FacingX;

            // Set beside the counter, half its width plus TorchOffset along the counter's sideways
            // direction.
            var stallTorch = new PlanPoint(
                stall.Origin.X + (dirX * (half + _rules.TorchOffset)),
                stall.Origin.Z + (dirZ * (half + _rules.TorchOffset)));

            // The sum of axis and perpendicular has length √2, so dividing by √2 puts the torch
            // Reach + TorchOffset from the well. With reach 1.2 and offset 0.8, each component is
            // about 1.414 and the distance is 2.0.
            double outward = (Reach(wellDefinition) + _rules.TorchOffset) / Math.Sqrt(2);
            var wellTorch = new PlanPoint(
                well.X + ((_axisX + _perpX) * outward),
                well.Z + ((_axisZ + _perpZ) * outward));

            _reserved.AddRange(Place(torchDefinition, stallTorch, 1, 0, 0));
            _reserved.AddRange(Place(torchDefinition, wellTorch, 1, 0, 0));
            return (stallTorch, wellTorch);
        }

        private List<HousePlan> PlaceStreetHouses(Stall stall)
        {
            var houses = new List<HousePlan>();

            // Attempt 0 is strict, and each later attempt uses the next relaxation step. The loop
            // stops at the first attempt that reaches the minimum; otherwise the last attempt's
            // houses are kept.
            for (int attempt = 0; attempt <= _rules.Relaxation.Count; attempt++)
            {
                var step = attempt == 0 ? SettlementRelaxationStep.Strict : _rules.Relaxation[attempt - 1];
                houses = Rows(step);

                if (houses.Count >= _rules.HouseCountMin)
                {
                    if (attempt > 0)
                    {
                        _notes.Add(new PlanNote("village", $"houses placed with relaxation step {attempt} of {_rules.Relaxation.Count}"));
                    }

                    break;
                }
            }

            if (houses.Count < _rules.HouseCountMin)
            {
                _notes.Add(new PlanNote("village", $"only {houses.Count} houses fit, fewer than the minimum {_rules.HouseCountMin}"));
            }

            // Surplus houses are removed from the outside in. On equal distances, the first house
            // in list order goes first.
            while (houses.Count > _rules.HouseCountMax)
            {
                int outermost = 0;

                for (int i = 1; i < houses.Count; i++)
                {
                    if (Radial(Middle(houses[i])) > Radial(Middle(houses[outermost])))
                    {
                        outermost = i;
                    }
                }

                houses.RemoveAt(outermost);
            }

            // The trader house is the one whose centre is nearest the stall approach, with the
            // earliest house winning ties.
            int chosen = 0;

            for (int i = 1; i < houses.Count; i++)
            {
                if (Distance(Middle(houses[i]), stall.Approach) < Distance(Middle(houses[chosen]), stall.Approach))
                {
                    chosen = i;
                }
            }

            if (houses.Count > 0)
            {
                houses[chosen] = houses[chosen] with { Role = BuildingRole.TraderHouse };
            }

            return houses;
        }

        private List<HousePlan> Rows(SettlementRelaxationStep step)
        {
            const double pitch = ConstructionGrid.CellSize;
            // The alley gap is rounded up to whole 1.5 m cells, with at least one cell. With alley
            // 2 and scale 1, 2 / 1.5 rounds up to 2 cells, or 3 m. The 1e-9 keeps exact multiples
            // from rounding up, so alley 3 gives 2 cells, not 3.
            double gap = Math.Max(1, Math.Ceiling((_rules.Alley * step.GapScale) / pitch - 1e-9)) * pitch;
            var houses = new List<HousePlan>();
            int plot = 0;

            foreach (var (forwardX, forwardZ, halfWidth) in Arms())
            {
                // Each arm is reduced to one world axis. outward is its component on that axis,
                // and only that coordinate of the cursor advances.
                bool xArm = forwardX != 0;
                double outward = xArm ? forwardX : forwardZ;
                double outwardCentre = xArm ? _centre.X : _centre.Z;
                double otherCentre = xArm ? _centre.Z : _centre.X;

                foreach (double side in new[] { 1.0, -1.0 })
                {
                    var variation = _rules.Variation;
                    // Rows stand the arm's half-width plus Setback from its centreline.
                    double setback = halfWidth + _rules.Setback;
                    // The draw is floored after doubling, so a row starts 0 or 1.5 m further out,
                    // which staggers the rows.
                    double raggedStart = Math.Floor(Draw(StartDraw, plot, 0, HashChannels.VillageHouses) * 2) * pitch;
                    // plot numbers the eight rows (four arms, two sides) and keys every draw made
                    // in a row.
                    double cursor = outwardCentre + (outward * (_rules.SquareRadius + gap + raggedStart));
                    int index = 0;

                    // Only the coordinate along the arm is compared with the inner radius.
                    // IsHouseValid enforces the true circle.
                    while (Math.Abs(cursor - outwardCentre) <= _ringInner)
                    {
                        // A row never skips its first slot. A skip jumps SkipCells cells without
                        // trying a house.
                        if (index > 0 && Draw(SkipDraw, plot, index, HashChannels.VillageHouses) < variation.SkipShare)
                        {
                            cursor += outward * variation.SkipCells * pitch;
                            index++;
                            continue;
                        }

                        var size = DrawSize(plot, index);

                        if (size.Width != size.Depth && Draw(TurnDraw, plot, index, HashChannels.VillageHouses) < variation.TurnShare)
                        {
                            size = size with { Width = size.Depth, Depth = size.Width };
                        }

                        // The stagger adds 0 to FrontStaggerCells whole cells of extra setback, so
                        // house fronts do not line up exactly.
                        int frontStep = DrawCells(StaggerDraw, plot, index, variation.FrontStaggerCells);
                        var plan = RowHouse(cursor, outward, otherCentre, side, setback + (frontStep * pitch), size, xArm);

                        if (IsHouseValid(plan, step, houses, gap))
                        {
                            houses.Add(plan);
                            int extra = DrawCells(AlleyDraw, plot, index, variation.AlleyExtraCells);
                            // After a house is accepted, the cursor jumps its width, any extra
                            // alley cells and the gap. After a rejection it only creeps one cell,
                            // so a blocked spot is retried a little further out.
                            cursor += outward * (((size.Width + extra) * pitch) + gap);
                        }
                        else
                        {
                            cursor += outward * pitch;
                        }

                        index++;
                    }

                    plot++;
                }
            }

            return houses;
        }

        private HousePlan RowHouse(double cursor, double outward, double centreAcross, double side, double front, HouseSize size, bool axisIsX)
        {
            const double pitch = ConstructionGrid.CellSize;
            double spanOutward = size.Width * pitch;
            double spanAcross = size.Depth * pitch;
            // The house always extends away from the centre from the cursor. Outward, cursor 10.2
            // and width 3 snap up to 10.5 and span to 15. Inward, cursor -10.2 snaps down to -10.5
            // and spans -15 to -10.5.
            double alongStart = outward > 0
                ? Math.Ceiling(cursor / pitch - 1e-9) * pitch
                : (Math.Floor(cursor / pitch + 1e-9) * pitch) - spanOutward;

            // The same snapping places the house on the chosen side of the arm, starting at the
            // front setback.
            double acrossPoint = centreAcross + (side * front);
            double acrossStart = side > 0
                ? Math.Ceiling(acrossPoint / pitch - 1e-9) * pitch
                : (Math.Floor(acrossPoint / pitch + 1e-9) * pitch) - spanAcross;

            long alongOrigin = (long)Math.Round(alongStart / pitch);
            long acrossOrigin = (long)Math.Round(acrossStart / pitch);
            long originX = axisIsX ? alongOrigin : acrossOrigin;
            long originZ = axisIsX ? acrossOrigin : alongOrigin;
            int cellsX = axisIsX ? size.Width : size.Depth;
            int cellsZ = axisIsX ? size.Depth : size.Width;
            // The door is on the wall facing the arm's centreline: the min side for houses on the
            // positive side, the max side otherwise.
            var door = axisIsX
                ? (side > 0 ? CellSide.MinZ : CellSide.MaxZ)
                : (side > 0 ? CellSide.MinX : CellSide.MaxX);

            // The door sits in the middle cell of the wall that faces the arm. Width always runs
            // along that wall, whichever world axis it maps to.
            return Plan(BuildingRole.House, originX, originZ, cellsX, cellsZ, door, size.Width / 2);
        }

        private HousePlan Plan(BuildingRole role, long originX, long originZ, int cellsX, int cellsZ, CellSide door, int doorCell)
        {
            const double pitch = ConstructionGrid.CellSize;
            double minX = ConstructionGrid.MinOf(originX);
            double minZ = ConstructionGrid.MinOf(originZ);
            double maxX = ConstructionGrid.MinOf(originX + cellsX);
            double maxZ = ConstructionGrid.MinOf(originZ + cellsZ);
            // The door cell's offset along its wall. The apron is one cell wide there and
            // DoorApron deep outside the wall.
            double along = doorCell * pitch;
            double apron = _rules.DoorApron;

            // For a MinZ door in cell 1 of a house starting at x 0, the apron spans x 1.5 to 3.0
            // and reaches DoorApron below minZ.
            var apronShape = door switch
            {
                CellSide.MinX => StructureShape.Rectangle(minX - apron, minZ + along, minX, minZ + along + pitch),
                CellSide.MaxX => StructureShape.Rectangle(maxX, minZ + along, maxX + apron, minZ + along + pitch),
                CellSide.MinZ => StructureShape.Rectangle(minX + along, minZ - apron, minX + along + pitch, minZ),
                _ => StructureShape.Rectangle(minX + along, maxZ, minX + along + pitch, maxZ + apron),
            };

            return new HousePlan(role, originX, originZ, cellsX, cellsZ, door, doorCell,
                StructureShape.Rectangle(minX, minZ, maxX, maxZ), apronShape);
        }

        private bool IsHouseValid(HousePlan house, SettlementRelaxationStep step, List<HousePlan> placed, double gap)
        {
            // Relaxation steps scale the fence and road clearances. Everything else keeps strict
            // values.
            double clearance = _rules.Fence.HouseClearance * step.ClearanceScale;
            double radius = _ringInner - clearance;

            if (!InsideRadius(house.Outline, radius) || !InsideRadius(house.Apron, radius))
            {
                return false;
            }

            // The outline keeps the full spawn clearance, but the apron needs only ApronGap, so
            // doors may face near the spawn.
            if (house.Outline.Distance(_plan.Spawn.X, _plan.Spawn.Z) < _rules.SpawnClearance
                || house.Apron.Distance(_plan.Spawn.X, _plan.Spawn.Z) < ApronGap
                || RoadGap(house.Outline) < _roadHalf + (_rules.RoadClearance * step.ClearanceScale)
                || StreamGap(house.Outline) < _plan.Stream.HalfWidth + StreamMargin)
            {
                return false;
            }

            if (!IsClearOfReserved(house.Outline, gap) || !IsClearOfReserved(house.Apron, ApronGap))
            {
                return false;
            }

            // Subtracting 1e-6 lets a house exactly at Setback from a lane pass. The apron only
            // has to keep a hair's gap from a lane.
            if (!IsClearOfLanes(house.Outline, _rules.Setback - 1e-6) || !IsClearOfLanes(house.Apron, 1e-6))
            {
                return false;
            }

            double clearThreshold = gap - 1e-6;

            foreach (var other in placed)
            {
                // A coarse gap wide enough to cover both aprons' bounding radii accepts the
                // neighbour at once. Otherwise the exact outline gap and both apron-to-outline
                // gaps are checked.
                bool clear = house.Outline.CoarseGapTo(other.Outline) >= clearThreshold + other.Apron.BoundingRadius + house.Apron.BoundingRadius
                    || (house.Outline.GapTo(other.Outline) >= clearThreshold
                        && house.Outline.GapTo(other.Apron) >= ApronGap
                        && house.Apron.GapTo(other.Outline) >= ApronGap);

                if (!clear)
                {
                    return false;
                }
            }

            return true;
        }

        private List<Croft> PlaceCrofts(List<HousePlan> houses)
        {
            var crofts = new List<Croft>(houses.Count);
            // A working copy of the houses. Accepted sheds are appended so later sheds and
            // woodpiles avoid them.
            var placed = new List<HousePlan>(houses);

            for (int index = 0; index < houses.Count; index++)
            {
                // Each croft is checked only against crofts already in the list, so earlier houses
                // get first claim on shared ground.
                crofts.Add(CroftFor(index, houses, crofts, placed));
            }

            return crofts;
        }

        private Croft CroftFor(int index, List<HousePlan> houses, List<Croft> crofts, List<HousePlan> placed)
        {
            const double pitch = ConstructionGrid.CellSize;

            var outbuildings = _rules.Outbuildings;
            var croft = _rules.Crofts;
            var woodpile = _parts.GetObject(_rules.Parts.Woodpile);
            var footprint = woodpile.Footprint[0];

            // The shed stands this many whole cells behind the house. shedDistance is the croft
            // depth the shed needs before the croft gap is added.
            long standoff = (long)Math.Ceiling(outbuildings.YardGap / pitch - 1e-9);
            double shedDistance = (standoff + outbuildings.ShedSize.Depth) * pitch;

            var house = houses[index];
            // One roll picks the outbuilding. With ShedShare 0.3 and WoodpileShare 0.25, 0.2 wants
            // a shed, 0.4 a woodpile and 0.7 neither. A wanted shed that does not fit leaves no
            // woodpile either.
            double roll = Draw(OutbuildingDraw, house.OriginX, house.OriginZ, HashChannels.VillageHouses);
            var (backX, backZ) = BuildingLayout.Outward(Opposite(house.DoorSide));
            bool axisX = house.DoorSide is CellSide.MinZ or CellSide.MaxZ;
            int across = axisX ? house.CellsX : house.CellsZ;

            // A house that wants a shed asks for the full croft depth, which the shed's size check
            // needs.
            double depth = FitCroft(house, index, houses, crofts, roll < outbuildings.ShedShare);
            StructureShape? area = depth > 0 ? CroftArea(house, backX, backZ, depth) : null;

            HousePlan? shed = null;

            if (area is not null && roll < outbuildings.ShedShare && depth >= shedDistance + croft.Gap)
            {
                var size = outbuildings.ShedSize;
                // Centres the shed across the house's back. With 4 cells across and a shed 2 wide,
                // the pad is 1 cell.
                int pad = (across - size.Width) / 2;
                long shedX;
                long shedZ;

                if (axisX)
                {
                    shedX = house.OriginX + pad;
                    shedZ = backZ > 0 ? house.OriginZ + house.CellsZ + standoff : house.OriginZ - standoff - size.Depth;
                }
                else
                {
                    shedZ = house.OriginZ + pad;
                    shedX = backX > 0 ? house.OriginX + house.CellsX + standoff : house.OriginX - standoff - size.Depth;
                }

                int shedCellsX = axisX ? size.Width : size.Depth;
                int shedCellsZ = axisX ? size.Depth : size.Width;
                // The shed's door is on the same side as the house's back, facing away from the
                // house.
                var candidate = Plan(BuildingRole.Shed, shedX, shedZ, shedCellsX, shedCellsZ,
                    Opposite(house.DoorSide), size.Width / 2);

                // A shed is held to strict rules, with only ApronGap between it and its
                // neighbours.
                if (IsHouseValid(candidate, SettlementRelaxationStep.Strict, placed, ApronGap))
                {
                    shed = candidate;
                    placed.Add(candidate);
                }
            }

            (PlanPoint Position, double FacingX, double FacingZ)? heap = null;

            if (shed is null && roll >= outbuildings.ShedShare && roll < outbuildings.ShedShare + outbuildings.WoodpileShare)
            {
                // A small signed yaw, turned into a facing by Turn.
                double slope = Signed(ObjectDraw, house.OriginX, house.OriginZ, 0) * _rules.Variation.ObjectYaw;
                var (fx, fz) = Turn(backX, backZ, slope);
                // Slides the pile sideways by at most a quarter of the spare width behind the
                // house.
                double beside = Signed(ObjectDraw, house.OriginX, house.OriginZ, 1) * Math.Max(0, across * pitch - footprint.Width) * 0.25;
                var middle = Middle(house);
                // Half the house depth reaches the back wall. Then comes the woodpile gap, half
                // the pile depth, and extra room so a yawed pile's corner does not touch the wall.
                double along = (axisX ? house.CellsZ : house.CellsX) * pitch * 0.5 + WoodpileGap + footprint.Depth * 0.5 + (Math.Abs(slope) * footprint.Width * 0.5);
                var position = new PlanPoint(middle.X + (backX * along) + (backZ * beside), middle.Z + (backZ * along) - (backX * beside));

                bool fits = true;

                foreach (var part in Place(woodpile, position, fx, fz, 0))
                {
                    // Every footprint part must pass. A single failing part drops the woodpile.
                    fits &= InsideRadius(part, _ringInner - _rules.Fence.HouseClearance)
                        && IsClearOfReserved(part, ApronGap)
                        && IsClearOfLanes(part, ApronGap)
                        && IsClearOf(_lateBlockers, part, ApronGap);
                }

                if (fits)
                {
                    heap = (position, fx, fz);
                }
            }

            // Beds and side fences appear only when there is no shed. The back rail can appear
            // either way unless the unfenced draw wins.
            var beds = shed is null && area is not null ? Beds(house, backX, backZ, across * pitch, depth) : [];
            var fence = area is not null && Draw(FenceDraw, house.OriginX, house.OriginZ, HashChannels.VillageHouses) >= _rules.Variation.UnfencedShare
                ? CroftFence(house, backX, backZ, depth, shed is null)
                : [];

            return new Croft(area, shed, heap, beds, fence);
        }

        private double FitCroft(HousePlan house, int index, List<HousePlan> houses, List<Croft> crofts, bool wantsShed)
        {
            var croft = _rules.Crofts;
            var (backX, backZ) = BuildingLayout.Outward(Opposite(house.DoorSide));

            // Without a shed, the depth is drawn between MinDepth and Depth. With MinDepth 3,
            // Depth 6 and draw 0.37, that is 4.11, rounded down to 4.0.
            double full = wantsShed
                ? croft.Depth
                : croft.MinDepth + (Draw(CroftDepthDraw, house.OriginX, house.OriginZ, HashChannels.VillageHouses) * (croft.Depth - croft.MinDepth));

            full = Math.Max(croft.MinDepth, Math.Floor(full / CroftStep + 1e-9) * CroftStep);

            // Shrinks in half-metre steps, trying 4.0, 3.5 and 3.0 in that example. It returns 0
            // when no depth at or above MinDepth is clear.
            for (double depth = full; depth >= croft.MinDepth - 1e-9; depth -= CroftStep)
            {
                var shape = CroftArea(house, backX, backZ, depth);

                if (IsCroftClear(shape, index, houses, crofts))
                {
                    return depth;
                }
            }

            return 0;
        }

        private bool IsCroftClear(StructureShape area, int index, List<HousePlan> houses, List<Croft> crofts)
        {
            double gap = _rules.Crofts.Gap;

            if (!InsideRadius(area, _ringInner - _rules.Fence.HouseClearance)
                || area.Distance(_plan.Spawn.X, _plan.Spawn.Z) < _rules.SpawnClearance
                || RoadGap(area) < _roadHalf + gap
                || StreamGap(area) < _plan.Stream.HalfWidth + StreamMargin
                || !IsClearOfReserved(area, gap)
                || !IsClearOfLanes(area, gap)
                || !IsClearOf(_lateBlockers, area, gap))
            {
                return false;
            }

            for (int other = 0; other < houses.Count; other++)
            {
                // The croft's own house is skipped because the croft is built flush against its
                // back wall.
                if (other == index)
                {
                    continue;
                }

                if (area.GapTo(houses[other].Outline) < gap || area.GapTo(houses[other].Apron) < gap)
                {
                    return false;
                }
            }

            // Only crofts already built are in the list, so each croft avoids earlier ones.
            foreach (var neighbour in crofts)
            {
                if (neighbour.Area is not null && area.GapTo(neighbour.Area.Value) < gap)
                {
                    return false;
                }
            }

            return true;
        }

        private void Infill(List<HousePlan> houses, List<Croft> crofts, List<YardObject> yards)
        {
            // Yards become late blockers here, so every croft made for an infill house avoids
            // them.
            foreach (var yard in yards)
            {
                _lateBlockers.AddRange(Place(_parts.GetObject(yard.Object), yard.Position, yard.FacingX, yard.FacingZ, 0));
            }

            // Infill houses must avoid houses and sheds via IsHouseValid, and croft areas,
            // woodpiles and yards via taken.
            var placed = new List<HousePlan>(houses);
            var taken = new List<StructureShape>(_lateBlockers);
            var woodpile = _parts.GetObject(_rules.Parts.Woodpile);

            foreach (var croft in crofts)
            {
                if (croft.Shed is not null)
                {
                    placed.Add(croft.Shed);
                }

                if (croft.Area is not null)
                {
                    taken.Add(croft.Area.Value);
                }

                if (croft.Woodpile is var (position, fx, fz))
                {
                    taken.AddRange(Place(woodpile, position, fx, fz, 0));
                }
            }

            const double pitch = ConstructionGrid.CellSize;
            // Uses the unscaled alley, rounded up to whole cells as in Rows.
            double gap = Math.Max(1, Math.Ceiling(_rules.Alley / pitch - 1e-9)) * pitch;
            double half = _ringInner;

            for (int attempt = 0; attempt < _rules.Variation.InfillAttempts && houses.Count < _rules.HouseCountMax; attempt++)
            {
                // Each attempt picks a point in the square around the centre. Points outside the
                // inner circle are discarded.
                double x = _centre.X + (Signed(InfillDraw, attempt, 0, 0) * half);
                double z = _centre.Z + (Signed(InfillDraw, attempt, 0, 1) * half);

                if (Radial(new PlanPoint(x, z)) > half)
                {
                    continue;
                }

                int row = InfillRowBase + attempt;
                var size = DrawSize(row, 0);

                if (size.Width != size.Depth && Draw(TurnDraw, row, 0, HashChannels.VillageHouses) < _rules.Variation.TurnShare)
                {
                    size = size with { Width = size.Depth, Depth = size.Width };
                }

                HousePlan? accepted = null;

                foreach (var side in DoorPreference(x, z))
                {
                    bool axisX = side is CellSide.MinZ or CellSide.MaxZ;
                    int cellsX = axisX ? size.Width : size.Depth;
                    int cellsZ = axisX ? size.Depth : size.Width;
                    // Centres the house's cells on the chosen point.
                    long originX = (long)Math.Floor(x / pitch) - (cellsX / 2);
                    long originZ = (long)Math.Floor(z / pitch) - (cellsZ / 2);
                    var candidate = Plan(BuildingRole.House, originX, originZ, cellsX, cellsZ, side, size.Width / 2);

                    if (!IsHouseValid(candidate, SettlementRelaxationStep.Strict, placed, gap))
                    {
                        continue;
                    }

                    if (!IsClearOf(taken, candidate.Outline, gap) || !IsClearOf(taken, candidate.Apron, ApronGap))
                    {
                        continue;
                    }

                    accepted = candidate;
                    break;
                }

                if (accepted is null)
                {
                    continue;
                }

                houses.Add(accepted);
                placed.Add(accepted);

                // The new house's croft takes the last index, and the croft list at that moment
                // holds all earlier crofts.
                var extra = CroftFor(houses.Count - 1, houses, crofts, placed);
                crofts.Add(extra);
                // Each accepted house, its apron and its croft are added to taken so later
                // attempts avoid them.
                taken.Add(accepted.Outline);
                taken.Add(accepted.Apron);

                if (extra.Area is not null)
                {
                    taken.Add(extra.Area.Value);
                }

                if (extra.Woodpile is var (position, fx, fz))
                {
                    taken.AddRange(Place(woodpile, position, fx, fz, 0));
                }
            }
        }

        private CellSide[] DoorPreference(double x, double z)
        {
            // Doors face the centre along the dominant axis first. A point 10 east and 3 north
            // gives MinX, MinZ, MaxZ, then MaxX.
            double eastWest = _centre.X - x;
            double northSouth = _centre.Z - z;
            var primary = eastWest > 0 ? CellSide.MaxX : CellSide.MinX;
            var secondary = northSouth > 0 ? CellSide.MaxZ : CellSide.MinZ;

            return Math.Abs(eastWest) >= Math.Abs(northSouth)
                ? [primary, secondary, Opposite(secondary), Opposite(primary)]
                : [secondary, primary, Opposite(primary), Opposite(secondary)];
        }

        private static bool IsClearOf(List<StructureShape> shapes, StructureShape shape, double gap)
        {
            foreach (var other in shapes)
            {
                if (shape.CoarseGapTo(other) < gap && shape.GapTo(other) < gap)
                {
                    return false;
                }
            }

            return true;
        }

        private static StructureShape CroftArea(HousePlan house, double backX, double backZ, double depth)
        {
            // The croft is a strip the house's full width, running depth out from the back wall.
            var (minX, minZ, maxX, maxZ) = house.Outline.Bounds();

            return backX > 0 ? StructureShape.Rectangle(maxX, minZ, maxX + depth, maxZ)
                : backX < 0 ? StructureShape.Rectangle(minX - depth, minZ, minX, maxZ)
                : backZ > 0 ? StructureShape.Rectangle(minX, maxZ, maxX, maxZ + depth)
                : StructureShape.Rectangle(minX, minZ - depth, maxX, minZ);
        }

        private List<(PlanPoint Position, double FacingX, double FacingZ)> Beds(HousePlan house, double backX, double backZ, double width, double depth)
        {
            const double pitch = ConstructionGrid.CellSize;

            var croft = _rules.Crofts;
            var bed = _parts.GetObject(_rules.Parts.GardenBed).Footprint[0];

            // The number of beds that fit across the width, less both edge insets. With width 6,
            // inset 0.5, gap 0.4 and bed width 1.2, that is (6 − 1 + 0.4) / 1.6 = 3.375, so 3
            // beds.
            int across = (int)Math.Floor((width - (2 * croft.EdgeInset) + croft.BedGap) / (bed.Width + croft.BedGap));
            var beds = new List<(PlanPoint, double, double)>();

            if (across < 1)
            {
                return beds;
            }

            bool axisX = house.DoorSide is CellSide.MinZ or CellSide.MaxZ;
            // Half the house depth, from its middle to the back wall.
            double setback = (axisX ? house.CellsZ : house.CellsX) * pitch * 0.5;
            var middle = Middle(house);

            // Beds run along the building (backX,backZ) and fan out from it (rightX,rightZ).
            double rightX = backZ;
            double rightZ = -backX;

            // The total width of a row of beds, used to centre the row behind the house.
            double spanAcross = across * bed.Width + ((across - 1) * croft.BedGap);

            // Rows start BedStart from the wall and step by BedSpacing while a bed's far edge
            // stays EdgeInset inside the croft.
            for (double from = croft.BedStart + (bed.Depth * 0.5); from + (bed.Depth * 0.5) <= depth - croft.EdgeInset + 1e-9; from += croft.BedSpacing)
            {
                for (int column = 0; column < across; column++)
                {
                    // Keyed by the running bed count, so every bed gets its own jitter. The jitter
                    // is at most a quarter bed gap sideways, 0.08 m along, and half the usual
                    // object yaw.
                    long key = (house.OriginX * 64L) + beds.Count;
                    double offsetAcross = -spanAcross * 0.5 + (bed.Width * 0.5) + column * (bed.Width + croft.BedGap)
                        + (Signed(ObjectDraw, key, house.OriginZ, 2) * croft.BedGap * 0.25);
                    double offsetAlong = setback + from + (Signed(ObjectDraw, key, house.OriginZ, 3) * 0.08);
                    var (x, z) = Turn(backX, backZ, Signed(ObjectDraw, key, house.OriginZ, 4) * _rules.Variation.ObjectYaw * 0.5);
                    var bedCentre = new PlanPoint(middle.X + (backX * offsetAlong) + (rightX * offsetAcross), middle.Z + (backZ * offsetAlong) + (rightZ * offsetAcross));
                    beds.Add((bedCentre, x, z));
                }
            }

            return beds;
        }

        private List<PlanPoint> CroftFence(HousePlan house, double backX, double backZ, double depth, bool sides)
        {
            const double pitch = ConstructionGrid.CellSize;

            var croft = _rules.Crofts;
            bool axisX = house.DoorSide is CellSide.MinZ or CellSide.MaxZ;
            double across = (axisX ? house.CellsX : house.CellsZ) * pitch * 0.5;
            double setback = (axisX ? house.CellsZ : house.CellsX) * pitch * 0.5;
            var middle = Middle(house);

            double rightX = backZ;
            double rightZ = -backX;
            // The side fences cover a drawn share of the croft depth at its far end. The share is
            // SideFenceShare scaled by 0.7 to 1.3 and capped at 1. With share 0.5, draw 0.5 and
            // depth 4, the sides start 2 m from the back wall.
            double sideShare = Math.Min(1, croft.SideFenceShare * (0.7 + (0.6 * Draw(FenceDraw, house.OriginX, house.OriginZ, 1, HashChannels.VillageHouses))));

            double innerBack = setback + (depth * (1 - sideShare));
            double outerBack = setback + depth;

            double jitter = _rules.Variation.FenceJitter;
            int corner = 0;

            // X uses corner and Z uses corner++, so both coordinates of one corner share a key
            // before it advances. The last key (2 or 3) keeps their jitters apart.
            PlanPoint At(double side, double back) => new(
                middle.X + (rightX * side) + (backX * back) + (Signed(FenceDraw, house.OriginX * 8 + corner, house.OriginZ, 2) * jitter),
                middle.Z + (rightZ * side) + (backZ * back) + (Signed(FenceDraw, house.OriginX * 8 + corner++, house.OriginZ, 3) * jitter));

            if (!sides)
            {
                return [At(-across, outerBack), At(across, outerBack)];
            }

            return [At(-across, innerBack), At(-across, outerBack), At(across, outerBack), At(across, innerBack)];
        }

        private List<YardObject> PlaceYards(List<HousePlan> houses, List<Croft> crofts)
        {
            var yards = _rules.Yards;
            var placed = new List<YardObject>();
            var taken = new List<StructureShape>();

            // Yards start by avoiding every house, apron, croft area, shed and woodpile.
            foreach (var house in houses)
            {
                taken.Add(house.Outline);
                taken.Add(house.Apron);
            }

            var woodpile = _parts.GetObject(_rules.Parts.Woodpile);

            foreach (var croft in crofts)
            {
                if (croft.Area is not null)
                {
                    taken.Add(croft.Area.Value);
                }

                if (croft.Shed is not null)
                {
                    taken.Add(croft.Shed.Outline);
                    taken.Add(croft.Shed.Apron);
                }

                if (croft.Woodpile is var (position, fx, fz))
                {
                    taken.AddRange(Place(woodpile, position, fx, fz, 0));
                }
            }

            double diag = Math.Sqrt(0.5);

            // The four diagonals between the street axis and its perpendicular.
            var quarters = new (double X, double Z)[]
            {
                ((_axisX + _perpX) * diag, (_axisZ + _perpZ) * diag),
                ((_axisX - _perpX) * diag, (_axisZ - _perpZ) * diag),
                ((-_axisX - _perpX) * diag, (-_axisZ - _perpZ) * diag),
                ((-_axisX + _perpX) * diag, (-_axisZ + _perpZ) * diag),
            };

            // A seeded starting quarter. The Math.Min guards against a draw landing on the top
            // end.
            int firstQuarter = Math.Min((int)(Draw(YardDraw, 0, 0, HashChannels.VillageHouses) * quarters.Length), quarters.Length - 1);
            var usedQuarter = new bool[quarters.Length];

            for (int index = 0; index < yards.Sets.Count && index < quarters.Length; index++)
            {
                List<YardObject>? laid = null;

                // Each set starts one quarter further round than the previous one and moves on
                // past used or failed quarters. At most four sets are laid.
                for (int attempt = 0; attempt < quarters.Length && laid is null; attempt++)
                {
                    int at = (firstQuarter + index + attempt) % quarters.Length;

                    if (usedQuarter[at])
                    {
                        continue;
                    }

                    // Turns the quarter's direction by a small seeded yaw.
                    var (qx, qz) = Turn(quarters[at].X, quarters[at].Z, Signed(YardDraw, index, at, 1) * _rules.Variation.YardYaw);
                    laid = FitYard(yards.Sets[index], index, qx, qz, taken);
                    usedQuarter[at] |= laid is not null;
                }

                if (laid is null)
                {
                    _notes.Add(new PlanNote("village", $"yard {index} did not fit in any free quarter"));
                    continue;
                }

                // A laid yard's shapes join taken so later yards avoid it.
                foreach (var item in laid)
                {
                    taken.AddRange(Place(_parts.GetObject(item.Object), item.Position, item.FacingX, item.FacingZ, 0));
                }

                placed.AddRange(laid);
            }

            return placed;
        }

        private List<YardObject>? FitYard(YardSet set, int index, double qx, double qz, List<StructureShape> blockers)
        {
            var definitions = new List<ObjectDefinition>(set.Objects.Count);
            var widths = new List<double>(set.Objects.Count);
            var gaps = new List<double>(set.Objects.Count);
            double total = 0;

            foreach (var objectId in set.Objects)
            {
                var definition = _parts.GetObject(objectId);
                double width = 0;

                // The width is the X extent with the object at the origin facing +Z, which is its
                // extent across the row.
                foreach (var shape in Place(definition, new PlanPoint(0, 0), 0, 1, 0))
                {
                    var (minX, _, maxX, _) = shape.Bounds();
                    width = Math.Max(width, maxX - minX);
                }

                // Every object after the first is preceded by a gap between 1 and 2 times the yard
                // gap.
                double gap = definitions.Count == 0 ? 0 : _rules.Yards.Gap * (1 + Draw(YardDraw, index, definitions.Count, 2, HashChannels.VillageHouses));
                definitions.Add(definition);
                widths.Add(width);
                gaps.Add(gap);
                total += width + gap;
            }

            // The row runs along the tangent, the quarter's direction turned a quarter turn.
            double nx = -qz;
            double nz = qx;
            double outer = _ringInner - _rules.Fence.HouseClearance;

            // The first fit wins, so yards sit as far out as possible. With limit 30, SquareRadius
            // 6 and gap 1, there are 24 radii and 5 slides each, or up to 120 tries.
            for (double radius = outer; radius >= _rules.SquareRadius + _rules.Yards.Gap; radius -= YardStep)
            {
                foreach (double slide in YardSlides)
                {
                    var laid = TryYard(set, definitions, widths, gaps, total, qx, qz, nx, nz, radius, slide, outer, blockers);

                    if (laid is not null)
                    {
                        return laid;
                    }
                }
            }

            return null;
        }

        private List<YardObject>? TryYard(YardSet set, List<ObjectDefinition> definitions, List<double> widths,
            List<double> gaps, double total, double qx, double qz, double tx, double tz, double radius, double slide,
            double limit, List<StructureShape> blockers)
        {
            var laid = new List<YardObject>(definitions.Count);
            // Centres the row on the quarter line and shifts it by the slide. With widths 2 and 1,
            // gaps 0 and 1.5, and no slide, the objects sit at −1.25 and 1.75 along the tangent.
            double cursor = -(total * 0.5) + slide;
            bool clear = true;

            for (int i = 0; i < definitions.Count && clear; i++)
            {
                cursor += gaps[i];
                double across = cursor + (widths[i] * 0.5);
                cursor += widths[i];

                var position = new PlanPoint(
                    _centre.X + (qx * radius) + (tx * across),
                    _centre.Z + (qz * radius) + (tz * across));

                // Every object faces back toward the centre. The loop stops after the first object
                // with a failing part, and the whole row is rejected.
                foreach (var part in Place(definitions[i], position, -qx, -qz, 0))
                {
                    clear &= IsYardShapeClear(part, limit, blockers);
                }

                laid.Add(new YardObject(set.Objects[i], position, -qx, -qz));
            }

            return clear ? laid : null;
        }

        private bool IsYardShapeClear(StructureShape shape, double limit, List<StructureShape> blockers)
        {
            double gap = _rules.Yards.Gap;

            if (!InsideRadius(shape, limit)
                || shape.Distance(_plan.Spawn.X, _plan.Spawn.Z) < _rules.SpawnClearance
                || RoadGap(shape) < _roadHalf + gap
                || StreamGap(shape) < _plan.Stream.HalfWidth + StreamMargin
                || !IsClearOfReserved(shape, gap)
                || !IsClearOfLanes(shape, gap))
            {
                return false;
            }

            foreach (var blocker in blockers)
            {
                if (shape.CoarseGapTo(blocker) < gap && shape.GapTo(blocker) < gap)
                {
                    return false;
                }
            }

            return true;
        }

        private static CellSide Opposite(CellSide side) => side switch
        {
            CellSide.MinX => CellSide.MaxX,
            CellSide.MaxX => CellSide.MinX,
            CellSide.MinZ => CellSide.MaxZ,
            _ => CellSide.MinZ,
        };

        private static PlanPoint Middle(HousePlan house)
        {
            var outline = house.Outline;
            return new PlanPoint(outline.X, outline.Z);
        }

        private HouseSize DrawSize(int row, int plot)
        {
            double total = 0;

            // A weighted pick. With weights 3 and 1, a roll below 3 out of 4 gives the first size.
            foreach (var size in _rules.HouseSizes)
            {
                total += size.Weight;
            }

            double roll = Draw(SizeDraw, row, plot, HashChannels.VillageHouses) * total;
            double cursor = 0;

            foreach (var size in _rules.HouseSizes)
            {
                cursor += size.Weight;

                if (roll < cursor)
                {
                    return size;
                }
            }

            // Covers a roll that reaches the total through rounding.
            return _rules.HouseSizes[^1];
        }

        private bool InsideRadius(StructureShape box, double radius)
        {
            // Only the four corners of the bounding box are tested. Because the circle is convex,
            // the whole box, and so the shape, then lies inside.
            var (minX, minZ, maxX, maxZ) = box.Bounds();
            return Radial(new PlanPoint(minX, minZ)) <= radius
                && Radial(new PlanPoint(maxX, minZ)) <= radius
                && Radial(new PlanPoint(minX, maxZ)) <= radius
                && Radial(new PlanPoint(maxX, maxZ)) <= radius;
        }

        private bool IsClearOfReserved(StructureShape shape, double gap)
        {
            foreach (var other in _reserved)
            {
                if (shape.CoarseGapTo(other) < gap && shape.GapTo(other) < gap)
                {
                    return false;
                }
            }

            return true;
        }

        private double StreamGap(StructureShape shape)
        {
            double gap = double.MaxValue;
            var points = _plan.Stream.Points;

            for (int i = 1; i < points.Count; i++)
            {
                // Only stream segments within site radius + 20 of the centre count. With none, the
                // gap stays at MaxValue and every stream check passes.
                if (StructureShape.PointSegmentDistance(_centre.X, _centre.Z, points[i - 1].X, points[i - 1].Z, points[i].X, points[i].Z) <= _site.Radius + 20)
                {
                    gap = Math.Min(gap, shape.DistanceToSegment(points[i - 1].X, points[i - 1].Z, points[i].X, points[i].Z));
                }
            }

            return gap;
        }

        private Assembly Assemble(List<HousePlan> houses, List<Croft> crofts, List<YardObject> yards, Stall stall,
            PlanPoint well, (PlanPoint Stall, PlanPoint Well) torches)
        {
            // Sheds are collected in croft order. Build relies on that order to map an unreachable
            // index back to its croft.
            var buildingPlans = new List<HousePlan>();

            foreach (var croft in crofts)
            {
                if (croft.Shed is not null)
                {
                    buildingPlans.Add(croft.Shed);
                }
            }

            var buildings = new List<BuildingLayout>(houses.Count + buildingPlans.Count);
            var objects = new List<PlacedObject>();
            var obstacles = new List<StructureObstacle>();
            int index = 0;

            // Houses take ids from 0, and sheds follow. Ids continue through the well, stall,
            // torches, woodpiles, bed groups, rail runs, yards and fence groups.
            foreach (var plan in houses.Concat(buildingPlans))
            {
                var id = new StructureId(SiteKind.Village, index++);
                var layout = BuildBuilding(id, plan);
                buildings.Add(layout);
                AddWallObstacles(layout, obstacles);
            }

            var wellId = new StructureId(SiteKind.Village, index++);
            // The well is placed facing the street axis, and the stall and its torch face the
            // road.
            AddObject(wellId, 0, _rules.Parts.Well, well, _axisX, _axisZ, 0, objects, obstacles);

            var stallId = new StructureId(SiteKind.Village, index++);
            AddObject(stallId, 0, _rules.Parts.Stall, stall.Origin, stall.FacingX, stall.FacingZ, 0, objects, obstacles);

            AddObject(new StructureId(SiteKind.Village, index++), 0, _rules.Parts.Torch, torches.Stall, stall.FacingX, stall.FacingZ, 0, objects, obstacles);
            AddObject(new StructureId(SiteKind.Village, index++), 0, _rules.Parts.Torch, torches.Well, _axisX, _axisZ, 0, objects, obstacles);

            foreach (var croft in crofts)
            {
                if (croft.Woodpile is var (position, fx, fz))
                {
                    AddObject(new StructureId(SiteKind.Village, index++), 0, _rules.Parts.Woodpile, position, fx, fz, 0, objects, obstacles);
                }
            }

            foreach (var croft in crofts)
            {
                if (croft.Beds.Count == 0)
                {
                    continue;
                }

                // All beds of one croft share one id, told apart by part number.
                var bedId = new StructureId(SiteKind.Village, index++);

                for (int b = 0; b < croft.Beds.Count; b++)
                {
                    var (position, fx, fz) = croft.Beds[b];
                    AddObject(bedId, b, _rules.Parts.GardenBed, position, fx, fz, 0, objects, obstacles);
                }
            }

            foreach (var croft in crofts)
            {
                if (croft.Fence.Count > 1)
                {
                    AddRailRun(new StructureId(SiteKind.Village, index++), croft.Fence, objects, obstacles);
                }
            }

            foreach (var yard in yards)
            {
                AddObject(new StructureId(SiteKind.Village, index++), 0, yard.Object, yard.Position, yard.FacingX, yard.FacingZ, 0, objects, obstacles);
            }

            AddFence(ref index, objects, obstacles);

            // The walk grid covers the site radius plus 2, so it reaches past the fence ring.
            var grid = new VillageGrid(_centre, _site.Radius + 2, _rules.Paths.GridSpacing, obstacles, _rules.Paths.Clearance);
            return new Assembly(buildings, objects, obstacles, grid, stallId, wellId);
        }

        private void AddRailRun(StructureId id, List<PlanPoint> corners, List<PlacedObject> objects, List<StructureObstacle> obstacles)
        {
            int part = 0;

            for (int corner = 1; corner < corners.Count; corner++)
            {
                var a = corners[corner - 1];
                var b = corners[corner];
                double length = Distance(a, b);

                if (length < 1e-6)
                {
                    continue;
                }

                // Each leg is split into equal rails no longer than PostSpacing. A 5 m leg with
                // spacing 2 becomes 3 rails of about 1.667 m.
                int posts = Math.Max(1, (int)Math.Ceiling(length / _rules.Fence.PostSpacing));
                double directionX = (b.X - a.X) / length;
                double directionZ = (b.Z - a.Z) / length;

                for (int post = 0; post < posts; post++)
                {
                    var from = Lerp(a, b, post / (double)posts);
                    var to = Lerp(a, b, (post + 1) / (double)posts);

                    // Each rail is centred on its span and faces the leg direction turned a
                    // quarter turn. Its length stretches the rail footprint.
                    AddObject(id, part++, _rules.Parts.FenceRail, Midpoint(from, to), -directionZ, directionX, length / posts, objects, obstacles);
                }
            }
        }

        private BuildingLayout BuildBuilding(StructureId id, HousePlan house)
        {
            var pieces = new List<BuildingPiece>();
            var parts = _rules.Parts;
            var style = _rules.Style;

            // The palette is picked from the house's grid origin, so it stays the same when other
            // houses are added or dropped.
            int palette = SeededHash.ToRange(
                SeededHash.Hash(_context.Seed, house.OriginX, house.OriginZ, 0, HashChannels.VillageStyle),
                0, style.Palettes.Count);

            // Only non-shed buildings with at least TwoStoreyMinCells cells can take a second
            // storey, and then only when the draw is below TwoStoreyShare.
            int levels = house.Role != BuildingRole.Shed && (house.CellsX * house.CellsZ) >= style.TwoStoreyMinCells
                && Draw(house.OriginX, house.OriginZ, 1, HashChannels.VillageStyle) < style.TwoStoreyShare ? 2 : 1;

            for (int z = 0; z < house.CellsZ; z++)
            {
                for (int x = 0; x < house.CellsX; x++)
                {
                    pieces.Add(new BuildingPiece(new ComponentId(id, x, z, ComponentSlot.Floor, CellSide.MinX, 0), parts.Floor));
                }
            }

            for (int level = 0; level < levels; level++)
            {
                // Walls go round each level in a fixed side order, one piece per cell along each
                // wall.
                foreach (var side in new[] { CellSide.MinZ, CellSide.MaxX, CellSide.MaxZ, CellSide.MinX })
                {
                    bool xFace = side is CellSide.MinZ or CellSide.MaxZ;
                    int length = xFace ? house.CellsX : house.CellsZ;

                    for (int along = 0; along < length; along++)
                    {
                        int x = xFace ? along : (side == CellSide.MinX ? 0 : house.CellsX - 1);
                        int z = xFace ? (side == CellSide.MinZ ? 0 : house.CellsZ - 1) : along;
                        var wallId = new ComponentId(id, x, z, ComponentSlot.Wall, side, level);
                        pieces.Add(new BuildingPiece(wallId, WallComponent(id, house, side, along, length, x, z, level)));
                    }
                }
            }

            for (int z = 0; z < house.CellsZ; z++)
            {
                for (int x = 0; x < house.CellsX; x++)
                {
                    // Roof pieces sit on the top level.
                    pieces.Add(new BuildingPiece(new ComponentId(id, x, z, ComponentSlot.Roof, CellSide.MinX, levels - 1), parts.Roof));
                }
            }

            double variation = Draw(house.OriginX, house.OriginZ, 0, HashChannels.VillageVariation);
            return new BuildingLayout(id, house.Role, house.OriginX, house.OriginZ, house.CellsX, house.CellsZ,
                house.DoorSide, house.DoorCell, _base, variation, palette, levels, pieces);
        }

        private string WallComponent(StructureId id, HousePlan house, CellSide side, int along, int length, int x, int z, int level)
        {
            var parts = _rules.Parts;
            // True only away from the corner cells, so corners are always plain wall.
            bool ends = along > 0 && along < length - 1;

            if (level > 0)
            {
                // Upper levels never get doors, and get windows only away from corners.
                return ends && Draw(id.Index, x * 8 + (int)side, z, 1, HashChannels.VillageWindows) < _rules.Style.UpperWindowShare
                    ? parts.Window : parts.Wall;
            }

            if (side == house.DoorSide && along == house.DoorCell)
            {
                return parts.Door;
            }

            // The cells next to the door never get windows.
            bool flanksDoor = side == house.DoorSide && Math.Abs(along - house.DoorCell) == 1;

            // The building index and the side are folded into the key, so two walls sharing a
            // corner cell draw apart.
            return ends && !flanksDoor && Draw(id.Index, x * 8 + (int)side, z, HashChannels.VillageWindows) < _rules.WindowShare
                ? parts.Window : parts.Wall;
        }

        private void AddWallObstacles(BuildingLayout building, List<StructureObstacle> obstacles)
        {
            const double pitch = ConstructionGrid.CellSize;

            foreach (var piece in building.Pieces)
            {
                var definition = _parts.GetComponent(piece.Component);

                // Only ground-level pieces that block movement become obstacles. A door that does
                // not block leaves a gap the flood fill can pass.
                if (piece.Id.Slot != ComponentSlot.Wall || piece.Level != 0 || !definition.BlocksMovement)
                {
                    continue;
                }

                // Each wall box is half a cell long and set half its thickness inside the outline,
                // so it stays within the building.
                double halfThickness = definition.Thickness * 0.5;
                double minX = building.MinX + (piece.Id.CellX * pitch);
                double minZ = building.MinZ + (piece.Id.CellZ * pitch);

                var shape = piece.Id.Side switch
                {
                    CellSide.MinX => StructureShape.Box(building.MinX + halfThickness, minZ + pitch * 0.5, 0, 1, pitch * 0.5, halfThickness),
                    CellSide.MaxX => StructureShape.Box(building.MaxX - halfThickness, minZ + pitch * 0.5, 0, 1, pitch * 0.5, halfThickness),
                    CellSide.MinZ => StructureShape.Box(minX + pitch * 0.5, building.MinZ + halfThickness, 1, 0, pitch * 0.5, halfThickness),
                    _ => StructureShape.Box(minX + pitch * 0.5, building.MaxZ - halfThickness, 1, 0, pitch * 0.5, halfThickness),
                };

                obstacles.Add(new StructureObstacle(shape, building.Id, piece.Id, 0));
            }
        }

        private void AddObject(StructureId id, int part, string objectId, PlanPoint position, double facingX, double facingZ,
            double length, List<PlacedObject> objects, List<StructureObstacle> obstacles)
        {
            var definition = _parts.GetObject(objectId);
            // Every object is recorded. Only blocking definitions add obstacles, which carry no
            // component id and keep the part number.
            objects.Add(new PlacedObject(id, part, objectId, position, facingX, facingZ, length, _base));

            if (!definition.BlocksMovement)
            {
                return;
            }

            foreach (var shape in Place(definition, position, facingX, facingZ, length))
            {
                obstacles.Add(new StructureObstacle(shape, id, null, part));
            }
        }

        private void AddFence(ref int next, List<PlacedObject> objects, List<StructureObstacle> obstacles)
        {
            var fence = _rules.Fence;
            var rail = _parts.GetObject(_rules.Parts.FenceRail).Footprint[0];

            var posts = new List<(PlanPoint From, PlanPoint To, int Corner)>();

            for (int corner = 0; corner < _ring.Length; corner++)
            {
                var from = _ring[corner];
                var to = _ring[(corner + 1) % _ring.Length];
                // Each ring edge is split into spans no longer than PostSpacing, with at least
                // one.
                int spans = Math.Max(1, (int)Math.Ceiling(Distance(from, to) / fence.PostSpacing));

                for (int span = 0; span < spans; span++)
                {
                    double fromT = span / (double)spans;
                    double toT = (span + 1) / (double)spans;
                    posts.Add((Lerp(from, to, fromT), Lerp(from, to, toT), corner));
                }
            }

            int edge = RoadEdge();
            var extraGates = new List<PlanPoint>();

            for (int gate = 1; gate <= fence.ExtraGates; gate++)
            {
                // Extra gates are spread evenly round the ring from the road edge. With 16 edges,
                // 2 extra gates and road edge 3, they fall on edges 8 and 13.
                int corner = (edge + (int)Math.Floor(gate * (double)_ring.Length / (fence.ExtraGates + 1))) % _ring.Length;
                extraGates.Add(Midpoint(_ring[corner], _ring[(corner + 1) % _ring.Length]));
            }

            var open = new bool[posts.Count];
            bool openAny = false;

            for (int i = 0; i < posts.Count; i++)
            {
                var (from, to, _) = posts[i];

                var span = StructureShape.Capsule(from.X, from.Z, to.X, to.Z, rail.Radius);

                // A span opens as a gate when it comes near the road or a lane, or when it passes
                // within half a gate width of an extra gate's midpoint.
                bool byRoad = RoadGap(span) < _roadHalf + fence.RoadGateMargin || !IsClearOfLanes(span, fence.RoadGateMargin);

                foreach (var extra in extraGates)
                {
                    byRoad |= StructureShape.PointSegmentDistance(extra.X, extra.Z, from.X, from.Z, to.X, to.Z) < fence.GateWidth * 0.5;
                }

                open[i] = byRoad;
                openAny |= byRoad;
            }

            if (!openAny)
            {
                _notes.Add(new PlanNote("village", "the road does not pass the fence ring; the fence has no road gap"));
            }

            // Starting just after the first open span keeps each closed run in one piece, even one
            // that wraps past span 0. With no open span, the whole ring becomes one group.
            int start = 0;

            for (int i = 0; i < posts.Count; i++)
            {
                if (open[i])
                {
                    start = (i + 1) % posts.Count;
                    break;
                }
            }

            StructureId? currentGroup = null;
            int currentPart = 0;

            for (int i = 0; i < posts.Count; i++)
            {
                int index = (start + i) % posts.Count;

                if (open[index])
                {
                    currentGroup = null;
                    continue;
                }

                // Each unbroken run of closed spans takes its own id from next, with parts
                // numbered from 0.
                if (currentGroup is null)
                {
                    currentGroup = new StructureId(SiteKind.Village, next++);
                    currentPart = 0;
                }

                var (from, to, _) = posts[index];
                double length = Distance(from, to);
                double directionX = (to.X - from.X) / length;
                double directionZ = (to.Z - from.Z) / length;

                AddObject(currentGroup.Value, currentPart++, _rules.Parts.FenceRail, Midpoint(from, to), -directionZ, directionX, length, objects, obstacles);
            }
        }

        private int RoadEdge()
        {
            // The road's crossing of the fence radius. The ring edge nearest it counts as the road
            // edge.
            var road = RoadAtRadius(_site.Radius - _rules.Fence.Inset).Point;
            int best = 0;
            double distance = double.MaxValue;

            for (int corner = 0; corner < _ring.Length; corner++)
            {
                var a = _ring[corner];
                var b = _ring[(corner + 1) % _ring.Length];
                double candidate = StructureShape.PointSegmentDistance(road.X, road.Z, a.X, a.Z, b.X, b.Z);

                if (candidate < distance)
                {
                    best = corner;
                    distance = candidate;
                }
            }

            return best;
        }

        private int FindUnreachable(Assembly assembly)
        {
            // Floods the walk grid from the spawn, then checks the point half an apron outside
            // each door.
            bool[] reached = assembly.Grid.FloodFrom(_plan.Spawn);

            // Checks from the last building back, so sheds and infill houses are reported, and
            // dropped, before earlier houses.
            for (int i = assembly.Buildings.Count - 1; i >= 0; i--)
            {
                var outside = assembly.Buildings[i].OutsideDoor(_rules.DoorApron * 0.5);

                if (!assembly.Grid.IsReached(reached, outside))
                {
                    return i;
                }
            }

            return -1;
        }

        private SettlementLayout Finish(Assembly assembly, Stall stall, PlanPoint well)
        {
            var paths = new List<VillagePath>();

            var arms = Arms();
            // Lanes run from the square's edge out to the inner radius plus the wobble.
            double end = _ringInner + _rules.Fence.Wobble;

            for (int arm = 1; arm < arms.Length; arm++)
            {
                var (directionX, directionZ, _) = arms[arm];
                // Lane paths are tagged with the well's id.
                paths.Add(new VillagePath(VillagePathKind.Lane, assembly.Well, WanderingLane(arm, directionX, directionZ, end)));
            }

            var layoutStall = new StallLayout(
                assembly.Stall,
                stall.Stand,
                stall.Approach,
                stall.Front,
                stall.FacingX,
                stall.FacingZ);

            var traders = new List<PlannedNpc>();
            var indices = new SortedDictionary<string, int>(StringComparer.Ordinal);

            foreach (var role in _rules.NpcRoles)
            {
                // Numbers each role's NPCs from 0 in the order the roles appear.
                int roleIndex = indices.GetValueOrDefault(role);
                indices[role] = roleIndex + 1;
                // FindHome always returns the first trader house, so every role shares one home.
                var home = FindHome(assembly.Buildings);

                if (home is null)
                {
                    _notes.Add(new PlanNote("village", $"no home for the {role}; it was not placed"));
                    continue;
                }

                var doorStep = home.OutsideDoor(_rules.DoorApron * 0.5);
                // Routes from just outside the door to the stall approach on the walk grid. The
                // stand is appended last so each route ends at the counter.
                var route = assembly.Grid.FindPath(doorStep, stall.Approach);

                if (route is null)
                {
                    _notes.Add(new PlanNote("village", $"no route from the {role}'s door to the stall; it walks straight"));
                    route = [doorStep, stall.Approach];
                }

                route.Add(stall.Stand);
                paths.Add(new VillagePath(VillagePathKind.TraderRoute, home.Id, route));
                traders.Add(new PlannedNpc(new NpcId(SiteKind.Village, role, roleIndex), home.Id, home.Interior,
                    assembly.Stall, stall.Stand, stall.FacingX, stall.FacingZ, route));
            }

            return new SettlementLayout(SiteKind.Village, _centre, _base, _site.Radius - _rules.Fence.Inset,
                assembly.Buildings, assembly.Objects, assembly.Obstacles, paths, layoutStall, well, traders, _notes);
        }

        private List<PlanPoint> WanderingLane(int arm, double dx, double dz, double end)
        {
            var variation = _rules.Variation;
            double span = end - _rules.SquareRadius;
            // Segments are no longer than LaneWobbleSpacing. A span of 28 with spacing 5 gives 6
            // segments and 7 points.
            int segments = Math.Max(1, (int)Math.Ceiling(span / variation.LaneWobbleSpacing));
            var points = new List<PlanPoint>(segments + 1);

            for (int i = 0; i <= segments; i++)
            {
                double distance = _rules.SquareRadius + (span * i / segments);
                // Both end points stay on the arm's line, and interior points sway sideways by up
                // to LaneWobble.
                double sway = i is 0 || i == segments ? 0 : Signed(LaneDraw, arm, i, 0) * variation.LaneWobble;
                points.Add(new PlanPoint(_centre.X + (dx * distance) - (dz * sway), _centre.Z + (dz * distance) + (dx * sway)));
            }

            return points;
        }

        private static BuildingLayout? FindHome(List<BuildingLayout> buildings)
        {
            foreach (var building in buildings)
            {
                if (building.Role == BuildingRole.TraderHouse)
                {
                    return building;
                }
            }

            return null;
        }

        private Assembly AddProps(Assembly assembly, List<HousePlan> houses, List<Croft> crofts, List<YardObject> yards)
        {
            var props = _rules.Props;
            // Props must avoid every building, apron, croft area and already placed object.
            var taken = new List<StructureShape>();

            foreach (var building in assembly.Buildings)
            {
                taken.Add(building.Outline);
            }

            foreach (var house in houses)
            {
                taken.Add(house.Apron);
            }

            foreach (var croft in crofts)
            {
                if (croft.Shed is not null)
                {
                    taken.Add(croft.Shed.Apron);
                }

                if (croft.Area is not null)
                {
                    taken.Add(croft.Area.Value);
                }
            }

            foreach (var item in assembly.Objects)
            {
                taken.AddRange(Place(_parts.GetObject(item.Object), item.Position, item.FacingX, item.FacingZ, item.Length));
            }

            var placed = new List<YardObject>();

            // A prop is placed only if all its parts fit. Accepted shapes join taken, so later
            // props avoid earlier ones, and a prop that does not fit is skipped without a note.
            void TryPlace(string objectId, PlanPoint position, double facingX, double facingZ, bool inSquare)
            {
                var shapes = Place(_parts.GetObject(objectId), position, facingX, facingZ, 0);

                foreach (var shape in shapes)
                {
                    if (!PropFits(shape, inSquare, taken))
                    {
                        return;
                    }
                }

                taken.AddRange(shapes);
                placed.Add(new YardObject(objectId, position, facingX, facingZ));
            }

            foreach (var house in houses)
            {
                // Each house gets a door set with chance DoorShare. The set and the side of the
                // door are chosen by further draws.
                if (props.DoorSets.Count == 0 || PropDraw(0, house.OriginX, house.OriginZ) >= props.DoorShare)
                {
                    continue;
                }

                var set = props.DoorSets[Math.Min((int)(PropDraw(1, house.OriginX, house.OriginZ) * props.DoorSets.Count), props.DoorSets.Count - 1)];
                double sign = PropDraw(2, house.OriginX, house.OriginZ) < 0.5 ? 1 : -1;
                PlaceDoorSet(house, set, sign, TryPlace);
            }

            foreach (var yard in yards)
            {
                foreach (var rule in props.YardProps)
                {
                    if (!string.Equals(rule.Near, yard.Object, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    PlaceYardRow(yard, rule, TryPlace);
                }
            }

            double diag = Math.Sqrt(0.5);

            // The three diagonals other than the one holding the well torch.
            var spareQuarters = new (double X, double Z)[]
            {
                ((-_axisX - _perpX) * diag, (-_axisZ - _perpZ) * diag),
                ((_axisX - _perpX) * diag, (_axisZ - _perpZ) * diag),
                ((-_axisX + _perpX) * diag, (-_axisZ + _perpZ) * diag),
            };

            if (props.SquareBench.Length > 0)
            {
                double depth = Size(props.SquareBench).Depth;

                for (int i = 0; i < props.SquareBenches && i < spareQuarters.Length; i++)
                {
                    var (qx, qz) = spareQuarters[i];
                    // Puts a bench's inner edge just beyond the square circle plus the prop gap.
                    // The bench faces the centre.
                    double radius = _rules.SquareRadius + props.Gap + depth * 0.5 + 0.05;
                    TryPlace(props.SquareBench, new PlanPoint(_centre.X + qx * radius, _centre.Z + qz * radius), -qx, -qz, false);
                }
            }

            if (props.WellBucket.Length > 0)
            {
                var wellDef = _parts.GetObject(_rules.Parts.Well);
                // The bucket sits just beyond the well's reach, in the second spare quarter. It
                // skips the reserved check because it lies inside the reserved square.
                double radius = Reach(wellDef) + props.Gap + Size(props.WellBucket).Width * 0.5 + 0.05;

                var (qx, qz) = spareQuarters[1];

                TryPlace(props.WellBucket,
                    new PlanPoint(_centre.X + qx * radius, _centre.Z + qz * radius),
                    qx, qz, true);
            }

            // Pruning only runs when all doors were reachable before the props. Otherwise the
            // props are kept as they are.
            bool hadHome = FindUnreachable(assembly) < 0;

            while (true)
            {
                var candidate = WithProps(assembly, placed);

                if (!hadHome || FindUnreachable(candidate) < 0)
                {
                    return candidate;
                }

                // Removes the most recently placed prop first, since the grid counts every prop's
                // shapes, then rebuilds the grid and tests again.
                int last = placed.Count - 1;

                if (last < 0)
                {
                    return candidate;
                }

                _notes.Add(new PlanNote("village", $"left out a {placed[last].Object} that would cut off a door"));
                placed.RemoveAt(last);
            }
        }

        private void PlaceDoorSet(HousePlan house, PropSet set, double sign, Action<string, PlanPoint, double, double, bool> place)
        {
            const double pitch = ConstructionGrid.CellSize;

            var rules = _rules.Props;
            var (sideX, sideZ) = BuildingLayout.Outward(house.DoorSide);
            // forward runs along the wall, and sign picks which way from the door.
            double forwardX = -sideZ * sign;
            double forwardZ = sideX * sign;

            var (minX, minZ, maxX, maxZ) = house.Outline.Bounds();
            double width = house.DoorSide is CellSide.MinZ or CellSide.MaxZ ? maxX - minX : maxZ - minZ;
            double doorCentre = (house.DoorCell + 0.5) * pitch;
            // The wall length left on the chosen side of the door's centre. For a wall 6 m long
            // with the door in cell 1, the centre is at 2.25, leaving 3.75 m going the positive
            // way.
            double roomSide = forwardX + forwardZ > 0 ? width - doorCentre : doorCentre;

            var door = DoorCentre(house);
            double along = pitch * 0.5 + rules.Gap;

            // Objects are lined up from half a cell plus a gap past the door. The set stops at the
            // first object that would overrun the wall end.
            foreach (var objectId in set.Objects)
            {
                var (sizeAlong, sizeFront) = Size(objectId);

                if (along + sizeAlong > roomSide)
                {
                    return;
                }

                double frontDistance = along + sizeAlong * 0.5;
                // Each object stands WallGap off the wall plus half its depth, facing out.
                double backDistance = rules.WallGap + sizeFront * 0.5;

                place(objectId, new PlanPoint(
                    door.X + forwardX * frontDistance + sideX * backDistance,
                    door.Z + forwardZ * frontDistance + sideZ * backDistance), sideX, sideZ, false);

                along += sizeAlong + rules.Spacing;
            }
        }

        private void PlaceYardRow(YardObject yard, YardPropRule rule, Action<string, PlanPoint, double, double, bool> place)
        {
            const double gap = 0.05;

            var props = _rules.Props;
            double width = Size(yard.Object).Width;

            double directionX = yard.FacingZ;
            double directionZ = -yard.FacingX;
            // Chooses the side from the yard's position quantised to a quarter metre.
            double side = PropDraw(3, (long)Math.Floor(yard.Position.X * 4), (long)Math.Floor(yard.Position.Z * 4)) < 0.5 ? 1 : -1;
            double distance = width * 0.5 + props.Gap + gap;

            foreach (var objectId in rule.Objects)
            {
                double objectWidth = Size(objectId).Width;
                // Objects are strung outward beside the yard object along its sideways direction,
                // each separated by the prop gap plus 5 cm.
                double offset = (distance + objectWidth * 0.5) * side;

                place(objectId, new PlanPoint(yard.Position.X + directionX * offset, yard.Position.Z + directionZ * offset),
                    yard.FacingX, yard.FacingZ, false);

                distance += objectWidth + props.Gap + gap;
            }
        }

        private bool PropFits(StructureShape shape, bool inSquare, List<StructureShape> taken)
        {
            double gap = _rules.Props.Gap;

            if (!InsideRadius(shape, _ringInner - _rules.Fence.HouseClearance)
                || shape.Distance(_plan.Spawn.X, _plan.Spawn.Z) < _rules.SpawnClearance
                || RoadGap(shape) < _roadHalf + gap
                || StreamGap(shape) < _plan.Stream.HalfWidth + StreamMargin
                || !IsClearOfLanes(shape, _rules.Variation.LaneWobble + gap)
                || !IsClearOf(taken, shape, gap))
            {
                return false;
            }

            return inSquare || IsClearOfReserved(shape, gap);
        }

        private Assembly WithProps(Assembly assembly, List<YardObject> props)
        {
            var objects = new List<PlacedObject>(assembly.Objects);
            var obstacles = new List<StructureObstacle>(assembly.Obstacles);
            // New prop ids start above the highest id already used by a building or object.
            int index = 0;

            foreach (var building in assembly.Buildings)
            {
                index = Math.Max(index, building.Id.Index + 1);
            }

            foreach (var item in assembly.Objects)
            {
                index = Math.Max(index, item.Id.Index + 1);
            }

            // The grid is built from every prop's shapes, blocking or not, while Obstacles only
            // gains the blocking ones through AddObject.
            var movable = new List<StructureObstacle>(obstacles);

            foreach (var prop in props)
            {
                var id = new StructureId(SiteKind.Village, index++);
                AddObject(id, 0, prop.Object, prop.Position, prop.FacingX, prop.FacingZ, 0, objects, obstacles);

                foreach (var shape in Place(_parts.GetObject(prop.Object), prop.Position, prop.FacingX, prop.FacingZ, 0))
                {
                    movable.Add(new StructureObstacle(shape, id, null, 0));
                }
            }

            var grid = new VillageGrid(_centre, _site.Radius + 2, _rules.Paths.GridSpacing, movable, _rules.Paths.Clearance);
            return assembly with { Objects = objects, Obstacles = obstacles, Grid = grid };
        }

        private (double Width, double Depth) Size(string objectId)
        {
            double minX = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxZ = double.MinValue;

            // The extents with the object at the origin facing +Z: Width across X and Depth along
            // Z.
            foreach (var shape in Place(_parts.GetObject(objectId), new PlanPoint(0, 0), 0, 1, 0))
            {
                var (x0, z0, x1, z1) = shape.Bounds();
                minX = Math.Min(minX, x0);
                minZ = Math.Min(minZ, z0);
                maxX = Math.Max(maxX, x1);
                maxZ = Math.Max(maxZ, z1);
            }

            return (maxX - minX, maxZ - minZ);
        }

        private static PlanPoint DoorCentre(HousePlan house)
        {
            var (minX, minZ, maxX, maxZ) = house.Outline.Bounds();
            // The middle of the door cell, on the wall line.
            double along = (house.DoorCell + 0.5) * ConstructionGrid.CellSize;

            return house.DoorSide switch
            {
                CellSide.MinX => new PlanPoint(minX, minZ + along),
                CellSide.MaxX => new PlanPoint(maxX, minZ + along),
                CellSide.MinZ => new PlanPoint(minX + along, minZ),
                _ => new PlanPoint(minX + along, maxZ),
            };
        }

        private double PropDraw(long slot, long a, long b) => Draw(slot, a, b, HashChannels.VillageProps);

        private List<StructureShape> Place(ObjectDefinition definition, PlanPoint position, double facingX, double facingZ, double length)
        {
            var shapes = new List<StructureShape>(definition.Footprint.Count);

            foreach (var footprint in definition.Footprint)
            {
                shapes.Add(footprint.Place(position.X, position.Z, facingX, facingZ, length));
            }

            return shapes;
        }

        private static double Reach(ObjectDefinition definition)
        {
            double reach = 0;

            foreach (var footprint in definition.Footprint)
            {
                var shape = footprint.Place(0, 0, 1, 0, 0);
                // The furthest any part reaches from the object's origin: the part's offset plus
                // its bounding radius.
                reach = Math.Max(reach, GenMath.Length(shape.X, shape.Z) + shape.BoundingRadius);
            }

            return reach;
        }

        private double RoadGap(StructureShape shape)
        {
            double gap = double.MaxValue;

            // Returns MaxValue when no road segment runs near the village.
            foreach (var (ax, az, bx, bz) in _road)
            {
                gap = Math.Min(gap, shape.DistanceToSegment(ax, az, bx, bz));
            }

            return gap;
        }

        private (PlanPoint Point, double Distance) NearestRoadPoint(PlanPoint point)
        {
            var best = _centre;
            double distance = double.MaxValue;

            foreach (var (ax, az, bx, bz) in _road)
            {
                double dx = bx - ax;
                double dz = bz - az;
                double length = (dx * dx) + (dz * dz);
                double t = length > 0 ? GenMath.Clamp01((((point.X - ax) * dx) + ((point.Z - az) * dz)) / length) : 0;
                var candidate = new PlanPoint(ax + (dx * t), az + (dz * t));
                double from = Distance(point, candidate);

                if (from < distance)
                {
                    best = candidate;
                    distance = from;
                }
            }

            return (best, distance);
        }

        private (double X, double Z) AwayFromRoad(PlanPoint point)
        {
            var (nearest, distance) = NearestRoadPoint(point);

            return distance < 1e-6 ? (1, 0) : ((point.X - nearest.X) / distance, (point.Z - nearest.Z) / distance);
        }

        private (PlanPoint Point, double X, double Z) RoadAtRadius(double radius)
        {
            var points = _plan.Road.Points;

            for (int i = 1; i < points.Count; i++)
            {
                var a = points[i - 1].Position;
                var b = points[i].Position;

                // Takes the first segment that starts inside the radius and ends on or outside it.
                if (Radial(a) > radius || Radial(b) < radius)
                {
                    continue;
                }

                double t = 0;
                double high = 1;

                for (int step = 0; step < BisectionSteps; step++)
                {
                    double mid = (t + high) * 0.5;

                    // Bisects on the segment parameter and keeps the high end, so the point
                    // returned sits on or just past the radius. For a segment running from 5 to 25
                    // from the centre and radius 14, it lands at about 14.
                    if (Radial(Lerp(a, b, mid)) < radius)
                    {
                        t = mid;
                    }
                    else
                    {
                        high = mid;
                    }
                }

                double length = Distance(a, b);
                return (Lerp(a, b, high), (b.X - a.X) / length, (b.Z - a.Z) / length);
            }

            // When no segment crosses the radius, returns the last road point with the direction
            // of the last segment.
            var end = points[^1].Position;
            var before = points[^2].Position;
            double lastLength = Distance(before, end);
            return (end, (end.X - before.X) / lastLength, (end.Z - before.Z) / lastLength);
        }

        private double Radial(PlanPoint point) => Distance(point, _centre);

        private static double Distance(PlanPoint a, PlanPoint b) => GenMath.Length(b.X - a.X, b.Z - a.Z);

        private static PlanPoint Midpoint(PlanPoint a, PlanPoint b) => new((a.X + b.X) * 0.5, (a.Z + b.Z) * 0.5);

        private static PlanPoint Lerp(PlanPoint a, PlanPoint b, double t) => new(GenMath.Lerp(a.X, b.X, t), GenMath.Lerp(a.Z, b.Z, t));

        private double Draw(long a, long b, long c, ulong channel) => SeededHash.ToUnitDouble(SeededHash.Hash(_context.Seed, a, b, c, channel));

        /// <summary>
        /// Hashes c and d together with the channel into a single third key.
        /// </summary>
        private double Draw(long a, long b, long c, long d, ulong channel) => SeededHash.ToUnitDouble(SeededHash.Hash(_context.Seed, a, b, (long)SeededHash.Hash(_context.Seed, c, d, channel), channel));

        /// <summary>
        /// Doubles the draw and subtracts one, giving a signed factor around zero.
        /// </summary>
        private double Signed(long slot, long a, long b, long c) => (2 * Draw(slot, a, b, c, HashChannels.VillageHouses)) - 1;

        /// <summary>
        /// Gives a whole count from 0 to most. With most 2 and draw 0.7, floor(2.1) is 2. The
        /// Math.Min guards the top end.
        /// </summary>
        private int DrawCells(long slot, long a, long b, int most) => Math.Min(most, (int)Math.Floor(Draw(slot, a, b, HashChannels.VillageHouses) * (most + 1)));

        private static (double X, double Z) Turn(double x, double z, double slope)
        {
            // Adds slope times the turned vector, then renormalises, turning by atan(slope). For
            // (1, 0) and slope 0.1, the result is about (0.995, −0.0995), roughly 5.7°.
            double tx = x + (z * slope);
            double tz = z - (x * slope);
            double length = Math.Sqrt((tx * tx) + (tz * tz));
            return (tx / length, tz / length);
        }
    }
}
