/*
 * Decides the whole slice before any terrain is built, on the coarse grid of the home relief. The
 * stream comes first: a source drawn among nodes near the edge, the highest of the candidates,
 * walked downhill by GridPathfinder to the far edge, where its last point is the anchor the home
 * stream follows on. The village then takes the flattest node near the stream whose pad sits in
 * the allowed band above the water, and the road runs from one edge through it to another, costed
 * by grade and by nearness to the stream, with its height profile smoothed. A ford marks each
 * crossing of road and stream. The spawn lies on the street, and the ruin, the wolf territory, the
 * meadow and the pond follow, each by its rules through SiteSelector's relaxation ladder.
 * Everything is drawn from the seed, so one seed gives one plan.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Noise;

namespace ObroLor.Core.Generation.Planning;

/// <summary>Builds a <see cref="WorldPlan"/> over the coarse grid of the home relief.</summary>
internal static class WorldPlanGenerator
{
    /// <summary>Corner-cutting passes that round the grid routes.</summary>
    private const int SmoothingPasses = 2;

    /// <summary>
    /// Weight of a shortfall that would put a site past the slice's edge, when no rung finds a
    /// site and the least bad node is taken.
    /// </summary>
    private const double BoundsWeight = 100.0;

    /// <summary>Weight of a forest density shortfall against metres of other shortfalls.</summary>
    private const double DensityWeight = 100.0;

    /// <summary>How much a second road leg pays to run over the first.</summary>
    private const double RetraceCost = 4.0;

    /// <summary>Plans the slice from its relief and the coarse grid sampled from it.</summary>
    public static WorldPlan Generate(GenerationContext context, NaturalTerrain terrain, CoarseGrid grid)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(grid);
        return new Planner(context, terrain, grid).Plan();
    }

    /// <summary>
    /// The unit direction of the road through the village: from where the road enters the village
    /// disc to where it leaves it, or along its nearest segment when it only grazes the disc.
    /// </summary>
    public static (double X, double Z) StreetAxis(PlannedSite village, PlannedPath road)
    {
        ArgumentNullException.ThrowIfNull(village);
        ArgumentNullException.ThrowIfNull(road);
        var points = road.Points;
        int first = -1, last = -1;
        for (var i = 0; i < points.Count; i++)
        {
            if (village.Contains(points[i].Position))
            {
                first = first < 0 ? i : first;
                last = i;
            }
        }

        if (first < 0 || first == last)
        {
            // The segment nearest the centre carries the direction.
            var best = double.MaxValue;
            for (var i = 1; i < points.Count; i++)
            {
                var distance = Settlements.StructureShape.PointSegmentDistance(
                    village.Centre.X, village.Centre.Z, points[i - 1].X, points[i - 1].Z, points[i].X, points[i].Z);
                if (distance < best)
                {
                    best = distance;
                    (first, last) = (i - 1, i);
                }
            }
        }

        var dx = points[last].X - points[first].X;
        var dz = points[last].Z - points[first].Z;
        var length = GenMath.Length(dx, dz);
        return length > 0.0 ? (dx / length, dz / length) : (1.0, 0.0);
    }

    /// <summary>One plan in the making; every step reads what the steps before it decided.</summary>
    private sealed class Planner
    {
        private readonly ulong _seed;
        private readonly NaturalTerrain _terrain;
        private readonly CoarseGrid _grid;
        private readonly SliceDefinition _slice;
        private readonly SiteRulesDefinition _rules;
        private readonly double _size;
        private readonly List<PlanNote> _notes = [];

        /// <summary>Per node: distance to the stream's line and the stream's bed height there.</summary>
        private double[] _streamDistance = [];
        private double[] _streamBed = [];

        /// <summary>Per node: distance to the road's line.</summary>
        private double[] _roadDistance = [];

        /// <summary>Relief, mean height and mean forest density of every node, by radius, each worked out once.</summary>
        private readonly Dictionary<(int Kind, double Radius), double[]> _fields = [];

        public Planner(GenerationContext context, NaturalTerrain terrain, CoarseGrid grid)
        {
            _seed = context.Seed;
            _terrain = terrain;
            _grid = grid;
            _slice = context.Definitions.Slice;
            _rules = _slice.Sites;
            _size = grid.SizeInMetres;
        }

        public WorldPlan Plan()
        {
            var stream = Stream();
            (_streamDistance, _streamBed) = Distances(stream);

            var village = Village();
            var road = Road(village);
            _roadDistance = Distances(road).Distance;
            var fords = Fords(road, stream);
            var spawn = Spawn(village, road);

            var ruin = Ruin(village);
            var territory = Territory(village, ruin, spawn);
            var meadow = Meadow(village, ruin, territory);
            var pond = Pond(village, ruin, territory, meadow);

            return new WorldPlan(_size, stream, road, fords, [village, ruin, territory, meadow, pond], spawn, _notes);
        }

        // ---- stream ----------------------------------------------------------------------------

        private PlannedPath Stream()
        {
            var rules = _slice.Stream;

            // Nodes in the source band, ranked by their own draw; the highest of the first
            // SourceCandidates becomes the source.
            var band = new List<(int Node, ulong Draw)>();
            for (var n = 0; n < _grid.Count; n++)
            {
                var distance = _grid.DistanceToBounds(n);
                if (distance >= rules.SourceEdgeDistanceMin && distance <= rules.SourceEdgeDistanceMax && !_grid.IsBoundary(n))
                {
                    band.Add((n, SeededHash.Hash(_seed, _grid.I(n), _grid.J(n), HashChannels.StreamSource)));
                }
            }

            if (band.Count == 0)
            {
                // No node lies in the band: take the interior node nearest to it.
                _notes.Add(new PlanNote("stream", "no node lies within the source distance band; used the nearest to it"));
                var best = double.MaxValue;
                for (var n = 0; n < _grid.Count; n++)
                {
                    var miss = Math.Abs(_grid.DistanceToBounds(n) - rules.SourceEdgeDistanceMin);
                    if (!_grid.IsBoundary(n) && miss < best)
                    {
                        best = miss;
                        band.Clear();
                        band.Add((n, 0));
                    }
                }
            }

            band.Sort((a, b) => a.Draw != b.Draw ? a.Draw.CompareTo(b.Draw) : a.Node.CompareTo(b.Node));
            var source = band[0].Node;
            for (var c = 1; c < Math.Min(rules.SourceCandidates, band.Count); c++)
            {
                if (_grid.Height[band[c].Node] > _grid.Height[source])
                {
                    source = band[c].Node;
                }
            }

            // The stream crosses the slice and leaves by the edge opposite the one its source is near.
            var from = _grid.Point(source);
            var last = _grid.NodesPerSide - 1;
            var near = Math.Min(Math.Min(from.X, _size - from.X), Math.Min(from.Z, _size - from.Z));
            Func<int, bool> opposite =
                near == from.X ? n => _grid.I(n) == last
                : near == _size - from.X ? n => _grid.I(n) == 0
                : near == from.Z ? n => _grid.J(n) == last
                : n => _grid.J(n) == 0;
            var valleyRadius = 2.0 * _grid.Spacing;
            var route = GridPathfinder.FindPath(
                _grid,
                source,
                opposite,
                (a, b, length) =>
                {
                    var rise = Math.Max(0.0, _grid.Height[b] - _grid.Height[a]);
                    // Ground standing above its surroundings costs more, so the line keeps to valleys.
                    var above = (_grid.Height[b] - MeanHeight(b, valleyRadius)) / _grid.Spacing;
                    var valley = Math.Max(0.1, 1.0 + rules.ValleyPreference * above);
                    var edge = _grid.DistanceToBounds(b);
                    var bound = edge < rules.BoundBand ? 1.0 + rules.BoundCost * (1.0 - edge / rules.BoundBand) : 1.0;
                    return length * valley * bound + rise * rules.UphillCost;
                });

            var anchor = route[^1];
            var line = PathGeometry.Smooth(Points(route), SmoothingPasses);
            Meander(line, rules);

            // The last step points straight out of the slice, the way the home stream goes on.
            var (nx, nz) = _grid.OutwardNormal(anchor);
            var end = _grid.Point(anchor);
            if (line.Count > 2)
            {
                line[^2] = new PlanPoint(end.X - nx * _grid.Spacing * 0.5, end.Z - nz * _grid.Spacing * 0.5);
            }

            // The bed sits a bank below the ground and never climbs: each point drops at least
            // MinBedDrop per metre below the one before.
            var points = new List<PathPoint>(line.Count);
            var bed = double.MaxValue;
            for (var k = 0; k < line.Count; k++)
            {
                var ground = _terrain.Height(line[k].X, line[k].Z) - rules.BankHeight;
                bed = k == 0 ? ground : Math.Min(ground, bed - rules.MinBedDrop * line[k - 1].DistanceTo(line[k]));
                points.Add(new PathPoint(line[k].X, line[k].Z, bed));
            }

            return new PlannedPath(points, rules.HalfWidth);
        }

        /// <summary>Moves the inner points sideways by the meander noise, tapered to nothing at both ends.</summary>
        private void Meander(List<PlanPoint> line, StreamDefinition rules)
        {
            var along = PathGeometry.CumulativeLength(line);
            var total = along[^1];
            var moved = new List<PlanPoint>(line);
            for (var k = 1; k < line.Count - 1; k++)
            {
                var dx = line[k + 1].X - line[k - 1].X;
                var dz = line[k + 1].Z - line[k - 1].Z;
                var length = GenMath.Length(dx, dz);
                if (length <= 0.0)
                {
                    continue;
                }

                var taper = GenMath.SmoothStep(Math.Min(along[k], total - along[k]) / (2.0 * _grid.Spacing));
                var offset = rules.MeanderAmplitude * taper * ValueNoise.Fractal(_seed, HashChannels.StreamMeander, rules.Meander, along[k], 0.0);
                moved[k] = new PlanPoint(
                    GenMath.Clamp(line[k].X - dz / length * offset, 0.0, _size),
                    GenMath.Clamp(line[k].Z + dx / length * offset, 0.0, _size));
            }

            line.Clear();
            line.AddRange(moved);
        }

        // ---- village, road, fords, spawn -------------------------------------------------------

        private PlannedSite Village()
        {
            var r = _rules.Village;
            var half = _slice.Stream.HalfWidth;
            var depth = _slice.Stream.WaterDepth;

            double Shortfall(int n, RelaxationStep step)
            {
                var gap = _streamDistance[n] - half - r.Radius;
                var above = MeanHeight(n, r.Radius) - (_streamBed[n] + depth);
                return BoundsWeight * Math.Max(0.0, r.Radius + r.BlendWidth + r.EdgeMargin * step.DistanceScale - _grid.DistanceToBounds(n))
                    + Math.Max(0.0, Relief(n, r.Radius) - r.MaxRelief * step.ReliefScale)
                    + Math.Max(0.0, r.StreamClearance * step.DistanceScale - gap)
                    + Math.Max(0.0, gap - r.StreamReach / Math.Max(step.DistanceScale, 1e-6))
                    + Math.Max(0.0, r.PadAboveWaterMin / step.ReliefScale - above)
                    + Math.Max(0.0, above - r.PadAboveWaterMax * step.ReliefScale);
            }

            // Nodes whose relief differs by less than the flatness tolerance count as equally flat,
            // and the seeded jitter chooses between them.
            double Score(int n)
            {
                var relief = Relief(n, r.Radius);
                var flatness = r.FlatnessTolerance > 0.0 ? Math.Floor(relief / r.FlatnessTolerance) : relief;
                return flatness + Jitter(n, SiteKind.Village);
            }

            var node = Select("village", Shortfall, Score);
            var water = _streamBed[node] + depth;
            var pad = GenMath.Clamp(MeanHeight(node, r.Radius), water + r.PadAboveWaterMin, water + r.PadAboveWaterMax);
            return new PlannedSite(SiteKind.Village, _grid.Point(node), r.Radius, pad, r.BlendWidth);
        }

        /// <summary>
        /// Two legs from the village to the slice's edges, the second ending at least half the
        /// slice from the first, joined through the village and smoothed; the height profile is
        /// the ground's, level on the pad, averaged along the road.
        /// </summary>
        private PlannedPath Road(PlannedSite village)
        {
            var rules = _slice.Road;
            var start = Nearest(village.Centre);
            var pad = village.PadHeight!.Value;

            double HeightAt(int n) => village.Contains(_grid.Point(n)) ? pad : _grid.Height[n];

            double Cost(int a, int b, double length)
            {
                var rise = Math.Abs(HeightAt(b) - HeightAt(a));
                var grade = rise / length / rules.MaxGrade;
                // Up to the maximum grade a metre of climb costs GradeCost times the grade's share
                // of it; past it the cost climbs on a square to SteepCost at twice the grade.
                var perMetre = grade <= 1.0 ? rules.GradeCost * grade : rules.GradeCost + (rules.SteepCost - rules.GradeCost) * (grade - 1.0) * (grade - 1.0);
                var edge = _streamDistance[b] - _slice.Stream.HalfWidth;
                var near = rules.StreamProximity > 0.0 && edge < rules.StreamProximity
                    ? rules.StreamProximityCost - (rules.StreamProximityCost - 1.0) * Math.Max(0.0, edge) / rules.StreamProximity
                    : 1.0;
                return (length + rise * Math.Max(0.0, perMetre)) * near;
            }

            var first = GridPathfinder.FindPath(_grid, start, _grid.IsBoundary, Cost);
            var exit = _grid.Point(first[^1]);
            var used = new HashSet<int>(first);
            var second = GridPathfinder.FindPath(
                _grid,
                start,
                n => _grid.IsBoundary(n) && _grid.Point(n).DistanceTo(exit) >= _size * 0.5,
                (a, b, length) => Cost(a, b, length) * (used.Contains(b) ? RetraceCost : 1.0));

            first.Reverse();
            first.AddRange(second.Skip(1));
            var line = PathGeometry.Smooth(Points(first), SmoothingPasses);

            var heights = new double[line.Count];
            for (var k = 0; k < line.Count; k++)
            {
                heights[k] = village.Contains(line[k]) ? pad : _terrain.Height(line[k].X, line[k].Z);
            }

            // Two passes of a moving average, then the pad's points set back to its height.
            for (var pass = 0; pass < 2; pass++)
            {
                heights = Average(heights, rules.ProfileSmoothing);
            }

            var points = new List<PathPoint>(line.Count);
            for (var k = 0; k < line.Count; k++)
            {
                points.Add(new PathPoint(line[k].X, line[k].Z, village.Contains(line[k]) ? pad : heights[k]));
            }

            return new PlannedPath(points, rules.HalfWidth);
        }

        private static double[] Average(double[] values, int reach)
        {
            var result = new double[values.Length];
            for (var k = 0; k < values.Length; k++)
            {
                var from = Math.Max(0, k - reach);
                var to = Math.Min(values.Length - 1, k + reach);
                var sum = 0.0;
                for (var m = from; m <= to; m++)
                {
                    sum += values[m];
                }

                result[k] = sum / (to - from + 1);
            }

            return result;
        }

        /// <summary>A ford wherever a road segment crosses a stream segment, at the stream's bed there.</summary>
        private static List<Ford> Fords(PlannedPath road, PlannedPath stream)
        {
            var fords = new List<Ford>();
            var r = road.Points;
            var s = stream.Points;
            for (var i = 1; i < r.Count; i++)
            {
                for (var j = 1; j < s.Count; j++)
                {
                    if (PathGeometry.TryIntersect(r[i - 1].Position, r[i].Position, s[j - 1].Position, s[j].Position, out var along, out var across))
                    {
                        var at = new PlanPoint(GenMath.Lerp(r[i - 1].X, r[i].X, along), GenMath.Lerp(r[i - 1].Z, r[i].Z, along));
                        fords.Add(new Ford(at, GenMath.Lerp(s[j - 1].Height, s[j].Height, across)));
                    }
                }
            }

            return fords;
        }

        /// <summary>The spawn lies on the street, the spawn offset from the village centre, on a seeded side.</summary>
        private PlanPoint Spawn(PlannedSite village, PlannedPath road)
        {
            var (ax, az) = StreetAxis(village, road);
            var side = SeededHash.ToRange(SeededHash.Hash(_seed, 0, 0, HashChannels.SpawnSide), 0, 2) == 0 ? -1.0 : 1.0;
            var offset = _rules.Village.SpawnOffset * side;
            return new PlanPoint(village.Centre.X + ax * offset, village.Centre.Z + az * offset);
        }

        // ---- the other sites -------------------------------------------------------------------

        private PlannedSite Ruin(PlannedSite village)
        {
            var r = _rules.Ruin;

            double Shortfall(int n, RelaxationStep step)
            {
                var at = _grid.Point(n);
                return BoundsWeight * Math.Max(0.0, r.Radius + r.BlendWidth + r.EdgeMargin * step.DistanceScale - _grid.DistanceToBounds(n))
                    + Math.Max(0.0, Relief(n, r.Radius) - r.MaxRelief * step.ReliefScale)
                    + Math.Max(0.0, r.MinVillageDistance * step.DistanceScale - (at.DistanceTo(village.Centre) - village.Radius - r.Radius))
                    + Math.Max(0.0, r.RoadClearance * step.DistanceScale - (_roadDistance[n] - r.Radius))
                    + Math.Max(0.0, r.StreamClearance * step.DistanceScale - (_streamDistance[n] - r.Radius))
                    + DensityWeight * Math.Max(0.0, r.MinForestDensity - step.ForestOffset - _grid.Density[n]);
            }

            // Deeper forest is preferred, the jitter deciding between near equals.
            var node = Select("ruin", Shortfall, n => 1.0 - _grid.Density[n] + 0.25 * Jitter(n, SiteKind.Ruin));
            return new PlannedSite(SiteKind.Ruin, _grid.Point(node), r.Radius, MeanHeight(node, r.Radius), r.BlendWidth);
        }

        private PlannedSite Territory(PlannedSite village, PlannedSite ruin, PlanPoint spawn)
        {
            var r = _rules.WolfTerritory;

            double Shortfall(int n, RelaxationStep step)
            {
                var at = _grid.Point(n);
                return BoundsWeight * Math.Max(0.0, r.Radius + r.EdgeMargin * step.DistanceScale - _grid.DistanceToBounds(n))
                    + Math.Max(0.0, r.MinVillageDistance * step.DistanceScale - at.DistanceTo(village.Centre))
                    + Math.Max(0.0, r.MinSpawnDistance * step.DistanceScale - at.DistanceTo(spawn))
                    + Math.Max(0.0, r.MinRuinDistance * step.DistanceScale - at.DistanceTo(ruin.Centre))
                    + Math.Max(0.0, r.MinRoadDistance * step.DistanceScale - _roadDistance[n])
                    + DensityWeight * Math.Max(0.0, r.MinForestDensity - step.ForestOffset - MeanDensity(n, r.Radius));
            }

            var node = Select("wolf territory", Shortfall, n => 1.0 - MeanDensity(n, r.Radius) + 0.25 * Jitter(n, SiteKind.WolfTerritory));
            return new PlannedSite(SiteKind.WolfTerritory, _grid.Point(node), r.Radius, null, 0.0);
        }

        private PlannedSite Meadow(PlannedSite village, PlannedSite ruin, PlannedSite territory)
        {
            var r = _rules.Meadow;

            double Shortfall(int n, RelaxationStep step)
            {
                var at = _grid.Point(n);
                var gap = double.MaxValue;
                foreach (var site in new[] { village, ruin, territory })
                {
                    gap = Math.Min(gap, at.DistanceTo(site.Centre) - site.OuterRadius - r.Radius);
                }

                return BoundsWeight * Math.Max(0.0, r.Radius + r.EdgeMargin * step.DistanceScale - _grid.DistanceToBounds(n))
                    + Math.Max(0.0, r.MinVillageDistance * step.DistanceScale - (at.DistanceTo(village.Centre) - village.Radius - r.Radius))
                    + Math.Max(0.0, r.MinSiteGap * step.DistanceScale - gap);
            }

            // A meadow is open ground: the thinnest forest is preferred.
            var node = Select("meadow", Shortfall, n => _grid.Density[n] + 0.25 * Jitter(n, SiteKind.Meadow));
            return new PlannedSite(SiteKind.Meadow, _grid.Point(node), r.Radius, null, 0.0);
        }

        private PlannedSite Pond(PlannedSite village, PlannedSite ruin, PlannedSite territory, PlannedSite meadow)
        {
            var r = _rules.Pond;
            var outer = r.OuterRadius;

            double Shortfall(int n, RelaxationStep step)
            {
                var at = _grid.Point(n);
                var pads = double.MaxValue;
                foreach (var site in new[] { village, ruin })
                {
                    pads = Math.Min(pads, at.DistanceTo(site.Centre) - site.OuterRadius - outer);
                }

                return BoundsWeight * Math.Max(0.0, outer + r.EdgeMargin * step.DistanceScale - _grid.DistanceToBounds(n))
                    + Math.Max(0.0, Relief(n, outer) - r.MaxRelief * step.ReliefScale)
                    + Math.Max(0.0, r.StreamClearance * step.DistanceScale - (_streamDistance[n] - _slice.Stream.HalfWidth - outer))
                    + Math.Max(0.0, r.RoadClearance * step.DistanceScale - (_roadDistance[n] - _slice.Road.HalfWidth - outer))
                    + Math.Max(0.0, r.PadClearance * step.DistanceScale - pads)
                    + Math.Max(0.0, r.TerritoryClearance * step.DistanceScale - (at.DistanceTo(territory.Centre) - territory.Radius - outer))
                    + Math.Max(0.0, _rules.Meadow.MinSiteGap * step.DistanceScale - (at.DistanceTo(meadow.Centre) - meadow.Radius - outer));
            }

            // Low ground is preferred: the node's height against the mean around it.
            var node = Select("pond", Shortfall, n => (_grid.Height[n] - MeanHeight(n, r.LowSpotRadius)) / Math.Max(1.0, r.MaxRelief) + 0.25 * Jitter(n, SiteKind.Pond));
            return new PlannedSite(SiteKind.Pond, _grid.Point(node), r.MaxShoreRadius, null, r.BankWidth);
        }

        // ---- shared ----------------------------------------------------------------------------

        /// <summary>
        /// Runs the relaxation ladder: a node fits a rung when it falls short of nothing, the
        /// lowest score wins, and the least short node is the last resort.
        /// </summary>
        private int Select(string feature, Func<int, RelaxationStep, double> shortfall, Func<int, double> score) =>
            SiteSelector.Select(
                _grid,
                feature,
                _rules.Relaxation,
                (n, step) => shortfall(n, step) > 0.0 ? null : score(n),
                n => -shortfall(n, RelaxationStep.Strict),
                _notes);

        private double Jitter(int node, SiteKind kind) => SiteSelector.Jitter(_seed, _grid, node, (long)HashChannels.SiteTieBreak + (long)kind);

        private double Relief(int node, double radius) => Field(0, radius, n => _grid.Relief(n, radius))[node];

        private double MeanHeight(int node, double radius) => Field(1, radius, n => _grid.MeanHeight(n, radius))[node];

        private double MeanDensity(int node, double radius) => Field(2, radius, n => _grid.MeanDensity(n, radius))[node];

        private double[] Field(int kind, double radius, Func<int, double> measure)
        {
            if (!_fields.TryGetValue((kind, radius), out var values))
            {
                values = new double[_grid.Count];
                for (var n = 0; n < values.Length; n++)
                {
                    values[n] = measure(n);
                }

                _fields.Add((kind, radius), values);
            }

            return values;
        }

        private int Nearest(PlanPoint point)
        {
            var last = _grid.NodesPerSide - 1;
            var i = (int)GenMath.Clamp(Math.Round(point.X / _grid.Spacing), 0, last);
            var j = (int)GenMath.Clamp(Math.Round(point.Z / _grid.Spacing), 0, last);
            return _grid.Index(i, j);
        }

        private List<PlanPoint> Points(List<int> route) => route.ConvertAll(_grid.Point);

        /// <summary>Each node's distance to a path's line and the path's height at its nearest spot.</summary>
        private (double[] Distance, double[] Height) Distances(PlannedPath path)
        {
            var query = PathQuery.ForAll(path);
            var distance = new double[_grid.Count];
            var height = new double[_grid.Count];
            for (var n = 0; n < _grid.Count; n++)
            {
                var point = _grid.Point(n);
                var hit = query.Nearest(point.X, point.Z);
                distance[n] = hit.Distance;
                height[n] = hit.Height;
            }

            return (distance, height);
        }
    }
}
