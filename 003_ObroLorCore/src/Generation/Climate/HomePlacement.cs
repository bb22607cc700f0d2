/*
 * Picks the home origin by testing candidate positions along the X axis against a ladder of rule
 * levels. Place builds the levels, the full rules first and then the definition's relaxations, and
 * tries every candidate at each level in the order Offset gives, returning the first one
 * Checker.Fits accepts. Fits runs the point checks first: footprint land, continent, temperature,
 * sea clearance and water. It builds a CoarseWalk for the biome checks only when the level asks
 * for variety. Directions supplies the unit vectors for the sea-clearance rings.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Generation.Biomes;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Water;

namespace ObroLor.Core.Generation.Climate;

/// <summary>Where home is placed, and what the world is like around it.</summary>
public sealed partial record HomePlacement(
    double OriginX,
    double OriginZ,
    int Candidate,
    double SeaClearance,
    bool Relaxed)
{
    /// <summary>
    /// Chooses the origin: candidates in expanding rings, first fit wins, and when nothing fits the
    /// criteria are relaxed step by step rather than failing.
    /// </summary>
    internal static HomePlacement Place(WorldFields fields, GenerationContext context)
    {
        HomePlacementRules rules = fields.Definition.Home;
        Checker test = new(fields, context);

        // Level 0 uses the rules' own sea clearance with variety required, and the result's
        // Relaxed flag is true for any later level.
        List<HomeRelaxation> levels =
        [
            // The first level is the full rule set; the definition's relaxations follow.
            new(rules.SeaClearance, true),
            .. rules.Relaxation
        ];

        // Levels form the outer loop, so every candidate is tried under the stricter rules before
        // any is tried under looser ones.
        for (int level = 0; level < levels.Count; level++)
        {
            for (int candidate = 0; candidate < rules.Candidates; candidate++)
            {
                // Candidates lie only on the X axis, and the origin's Z is always 0. With a
                // candidate step of 4096, candidate 3 sits at 2 * 4096 = 8192.
                double originX = Offset(candidate) * rules.CandidateStep;
                if (test.Fits(originX, levels[level]))
                {
                    return new(originX, 0.0, candidate, levels[level].SeaClearance, level > 0);
                }
            }
        }

        // Nothing fitted at any level.
        return new(0.0, 0.0, 0, 0.0, true);
    }

    /// <summary>
    /// The nth candidate as a signed number of candidate steps: 0, then +1, -1, +2, -2, and so on.
    /// </summary>
    private static long Offset(int candidate)
    {
        if (candidate == 0)
        {
            return 0;
        }

        // Odd candidates go positive and even ones negative: 1 gives 1, 2 gives -1, 3 gives
        // (3+1)/2 = 2, 4 gives -2.
        return candidate % 2 == 1
            ? ((candidate + 1) / 2)
            : -(candidate / 2);
    }

    private sealed partial class Checker
    {
        private readonly WorldFields _fields;
        private readonly HomePlacementRules _rules;
        private readonly BiomeClassifier _classifier;
        private readonly BiomeSet _biomes;
        private readonly ulong _seed;
        private readonly double _tileSize;
        /// <summary>
        /// _directions holds the unit vectors for the sea rings, and _variety and _north hold biome
        /// indices resolved once from names, so the checks compare integers.
        /// </summary>
        private readonly (double X, double Z)[] _directions;
        private readonly int[] _variety;
        private readonly int[] _north;
        private readonly double _blend;
        private readonly WaterDefinition _water;
        private readonly double _lapse;

        /// <summary>
        /// Metres between walk squares; ReachesFoot also searches this far around a point, and
        /// WalkRadius adds it as a margin.
        /// </summary>
        private const double WalkStep = 1024.0;

        public Checker(WorldFields fields, GenerationContext context)
        {
            _fields = fields;
            _rules = fields.Definition.Home;
            _biomes = context.Definitions.Biomes;
            _classifier = new BiomeClassifier(_biomes, fields.Definition);
            _seed = context.Seed;
            _tileSize = context.Definitions.Slice.SizeInMetres;
            _blend = context.Definitions.Relief.HomeBlend;
            _water = context.Definitions.Water;
            _lapse = BiomeMap.LapsePerMetre(fields.Definition);

            _directions = HomePlacement.Directions(_rules.RingDirections);

            var variety = new List<int>();
            foreach (string name in _rules.VarietyBiomes)
            {
                int index = _biomes.IndexOf(name);
                // The home biome is dropped from the variety list, so it never has to be found
                // around itself.
                if (index != _biomes.HomeIndex)
                {
                    variety.Add(index);
                }
            }
            _variety = variety.ToArray();

            // Parallel to _rules.North: entry n holds the biome index for rule n, which HasNorth
            // pairs with that rule's Within distance.
            _north = new int[_rules.North.Count];
            for (int n = 0; n < _north.Length; n++)
            {
                _north[n] = _biomes.IndexOf(_rules.North[n].Biome);
            }
        }

        /// <summary>True when the candidate at this offset meets every criterion of the level.</summary>
        public bool Fits(double originX, HomeRelaxation level)
        {
            // Everything is judged from the centre of the home tile.
            const double CentreU = 0.5;
            const double CentreV = 0.5;

            // The corners sampled lie half a tile from the centre, at the tile's own corners.
            double footprint = _tileSize * 0.5;

            // The candidate's Z is zero, so the tile centre lies half a tile along X from originX
            // and half a tile along Z from zero.
            double fieldX = originX + (CentreU * _tileSize);
            double fieldZ = CentreV * _tileSize;

            // The four corners and the centre must all be land that is not mountain.
            for (int i = 0; i < 5; i++)
            {
                // Indices 0 to 3 are corners: even i goes to negative X and odd i to positive X,
                // while i below 2 goes to negative Z; index 4 is the centre itself.
                double x = i == 4
                    ? fieldX
                    : fieldX + ((i % 2 == 0 ? -1.0 : 1.0) * footprint);

                double z = i == 4
                    ? fieldZ
                    : fieldZ + ((i < 2 ? -1.0 : 1.0) * footprint);

                (double land, double height) = _fields.SampleLand(x, z);

                // A single sea or mountain point rejects the candidate; sea is judged on the land
                // value, mountain on the height.
                if (_fields.IsSea(land) || _fields.ClassOf(height) == ElevationClass.Mountain)
                {
                    return false;
                }
            }

            // Habitable means inside the continent the definition grew.
            var layer = _fields.ContinentLayerAt(fieldX, fieldZ);
            if (!layer.IsContinentCell || layer.Layer <= 0.0)
            {
                return false;
            }

            // Temperature must fall within the allowed range.
            double heat = _fields.SampleField(fieldX, fieldZ).Temperature;
            // Both bounds are inclusive, so a temperature exactly at either limit passes.
            if (heat < _rules.TemperatureMin || heat > _rules.TemperatureMax)
            {
                return false;
            }

            // No sea in any ring direction within the level's sea clearance.
            for (double step = _rules.RingStep; step <= level.SeaClearance + 1e-9; step += _rules.RingStep)
            {
                // Each ring tests every direction at the current distance. The small epsilon in
                // the loop keeps the ring at exactly the clearance, and a clearance below RingStep
                // tests no ring at all.
                foreach ((double dirX, double dirZ) in _directions)
                {
                    if (_fields.IsSea(_fields.SampleLand(fieldX + (dirX * step), fieldZ + (dirZ * step)).Item1))
                    {
                        return false;
                    }
                }
            }

            // No river or standing water near the home tile.
            if (!WaterClear(originX))
            {
                return false;
            }

            // The walk is built only after every other check has passed. It is shared by the three
            // walk-based checks, which short-circuit in order.
            if (level.Variety)
            {
                CoarseWalk walk = CoarseWalk.From(_fields, fieldX, fieldZ, WalkRadius(), WalkStep);
                if (!HasVariety(originX, fieldX, fieldZ, walk) || !HasNorth(originX, fieldX, fieldZ, walk) || !HasReach(originX, fieldX, fieldZ, walk))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// How far a walk can matter: the largest distance any walk-based criterion looks, plus one walk step.
        /// </summary>
        private double WalkRadius()
        {
            // The furthest radial distance and the widest sideways line offset are combined with
            // GenMath.Length, then widened by one walk step so points near the edge still fall on
            // the grid.
            double reach = _rules.VarietyRadius;
            foreach (NorthBiome entry in _rules.North)
            {
                reach = Math.Max(reach, entry.Within);
            }
            foreach (NorthBiome entry in _rules.Reach)
            {
                reach = Math.Max(reach, entry.Within);
            }
            double lateral = 0.0;
            foreach (double line in _rules.NorthLines)
            {
                lateral = Math.Max(lateral, Math.Abs(line));
            }
            return GenMath.Length(reach, lateral) + WalkStep;
        }

        /// <summary>
        /// True when no river runs through, and no lake reaches into, the lattice block around the home tile.
        /// </summary>
        private bool WaterClear(double originX)
        {
            Hydrology hydrology = _fields.Hydrology;
            double spacing = hydrology.Spacing;

            // The lattice block covering the home tile and its blend margin.
            LatticeNode low = new(
                (long)Math.Floor((originX - _blend) / spacing),
                (long)Math.Floor(-_blend / spacing));
            LatticeNode high = new(
                (long)Math.Ceiling((originX + _tileSize + _blend) / spacing),
                (long)Math.Ceiling((_tileSize + _blend) / spacing));

            // Any river through the block widened by one node.
            if (hydrology.AnyRiverThrough(
                new LatticeNode(low.I - 1, low.J - 1),
                new LatticeNode(high.I + 1, high.J + 1)))
            {
                return false;
            }

            // Lakes are named by their pits; any lake large enough to reach the block has its pit within this range.
            int reach = _water.Lakes.MaxRadius + 1;
            // Scans the block widened by reach nodes on each side; each pit found has its lake
            // tested against the block widened by one node.
            for (long nodeJ = low.J - reach; nodeJ <= high.J + reach; nodeJ++)
            {
                for (long nodeI = low.I - reach; nodeI <= high.I + reach; nodeI++)
                {
                    LatticeNode pit = new(nodeI, nodeJ);

                    if (!hydrology.IsPit(pit))
                    {
                        continue;
                    }

                    Lake lake = hydrology.LakeOf(pit);
                    if (!lake.Touches(low.I, low.J, high.I, high.J, 1))
                    {
                        continue;
                    }

                    // Whether any member (or route node, for a dry lake) lies in the widened block.
                    bool inBand = false;
                    // Lakes holding water are judged by their members and dry ones by their route;
                    // a dry lake rejects only when a river passes through its pit.
                    foreach (LatticeNode member in lake.HoldsWater ? lake.Members : lake.Route)
                    {
                        inBand |= member.I >= low.I - 1
                            && member.I <= high.I + 1
                            && member.J >= low.J - 1
                            && member.J <= high.J + 1;
                    }

                    if (inBand && (lake.HoldsWater || hydrology.AnyRiverThrough(pit, pit)))
                    {
                        return false;
                    }
                }
            }

            // Any river course passing near the widened block.
            double x0 = (low.I - 1) * spacing;
            double z0 = (low.J - 1) * spacing;
            double x1 = (high.I + 1) * spacing;
            double z1 = (high.J + 1) * spacing;

            (long tileI0, long tileJ0) = hydrology.TileAt(x0, z0);
            (long tileI1, long tileJ1) = hydrology.TileAt(x1, z1);

            // Every hydrology tile overlapping the widened block is scanned, inclusive at both
            // corners.
            for (long tileJ = tileJ0; tileJ <= tileJ1; tileJ++)
            {
                for (long tileI = tileI0; tileI <= tileI1; tileI++)
                {
                    foreach (RiverCourse course in hydrology.Tile(tileI, tileJ).Courses)
                    {
                        if (course.Near(x0, z0, x1, z1, course.WidestHalfWidth))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>True when every variety biome occurs within the radius of the walk, judged on the lattice.</summary>
        private bool HasVariety(double originX, double centreX, double centreZ, CoarseWalk walk)
        {
            // Biomes are crossed off as they are found, and both loops stop once none remain, so
            // the scan ends early on success.
            HashSet<int> remaining = [.. _variety];
            double reach = _rules.VarietyRadius;
            double step = _rules.VarietyStep;
            // One buffer serves every sample.
            Span<double> weights = stackalloc double[_biomes.Count];

            for (double v = -reach; v <= reach && remaining.Count > 0; v += step)
            {
                for (double u = -reach; u <= reach && remaining.Count > 0; u += step)
                {
                    // Only points inside the circle and on reached squares count. With radius 4000
                    // and step 1000, u and v each run through nine values from -4000 to 4000.
                    if ((u * u) + (v * v) <= reach * reach && walk.Reaches(centreX + u, centreZ + v))
                    {
                        remaining.Remove(DominantAt(originX, centreX + u, centreZ + v, weights));
                    }
                }
            }

            return remaining.Count == 0;
        }

        /// <summary>True when every north biome occurs along some guaranteed northward line of the walk.</summary>
        private bool HasNorth(double originX, double centreX, double centreZ, CoarseWalk walk)
        {
            // One stack buffer sized to the biome count is reused by every DominantAt call.
            Span<double> weights = stackalloc double[_biomes.Count];

            for (int n = 0; n < _north.Length; n++)
            {
                bool found = false;
                // Lines are offsets in X, and depth runs toward negative Z. One sample on any line
                // that lies on a reached square and has the biome dominant satisfies the entry,
                // after which the !found guard skips the remaining depths and lines.
                foreach (double offset in _rules.NorthLines)
                {
                    for (double depth = _rules.NorthStep; depth <= _rules.North[n].Within + 1e-9 && !found; depth += _rules.NorthStep)
                    {
                        found = walk.Reaches(centreX + offset, centreZ - depth) && DominantAt(originX, centreX + offset, centreZ - depth, weights) == _north[n];
                    }
                }

                // A single north biome without a hit fails the whole check.
                if (!found)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether the walk stands within one walk step of the point, in any direction.
        /// </summary>
        private static bool ReachesFoot(CoarseWalk walk, double fieldX, double fieldZ)
        {
            // Tests the point and its eight neighbours one walk step away, matching the walk
            // grid's spacing, so a point just beside a reached square still counts.
            for (int lateral = -1; lateral <= 1; lateral++)
            {
                for (int ahead = -1; ahead <= 1; ahead++)
                {
                    if (walk.Reaches(fieldX + (ahead * WalkStep), fieldZ + (lateral * WalkStep)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The dominant biome at a point, classified with the same wobble the biome map applies.
        /// </summary>
        private int DominantAt(double originX, double fieldX, double fieldZ, Span<double> weights)
        {
            ClimateSample sample = _fields.SampleField(fieldX, fieldZ);
            double slope = _fields.CellAt(fieldX, fieldZ).Evaluate(fieldX, fieldZ).Slope;
            // Ground is derived from the climate sample's moisture and moisture slope together
            // with the terrain slope from the cell evaluation.
            GroundSample ground = BiomeMap.GroundAt(_fields, _biomes.Table, _lapse, fieldX, fieldZ, in sample, (sample.Moisture, sample.MoistureSlope), slope);

            // The wobble is sampled with X taken relative to the origin and Z as given, the same
            // offset the biome map's wobble uses here.
            _classifier.Classify(in sample, in ground, BiomeMap.WobbleAt(_seed, _biomes.Table, fieldX - originX, fieldZ), weights);
            return BiomeClassifier.Dominant(weights);
        }
    }

    private static (double X, double Z)[] Directions(int count)
    {
        (double, double)[] directions = new (double, double)[count];

        for (int k = 0; k < count; k++)
        {
            // Points spread evenly around the perimeter of a square, one side per pair of eighths, then normalised.
            double cell = (8.0 * k) / count;
            int pair = (int)Math.Floor(cell / 2.0);
            double t = (cell - (pair * 2.0)) - 1.0;
            (double x, double z) = pair switch
            {
                0 => (1.0, t),
                1 => (-t, 1.0),
                2 => (-1.0, -t),
                _ => (t, -1.0)
            };
            // Dividing by the length puts every direction on the unit circle, so corner directions
            // are not stretched by the square's diagonal.
            double length = GenMath.Length(x, z);
            directions[k] = (x / length, z / length);
        }

        return directions;
    }
}
