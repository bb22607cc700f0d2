/*
 * The half of WorldGenerator that generates one region. The ground comes first, sample by sample
 * through the same column function the layouts read, then the faces EdgeFinder finds in it (the
 * samples past the border read through that function too), the reaches of running water, the
 * trees slot by slot, the low plants under them, and the forage. Every draw is keyed by the
 * world-wide slot or cell it decides and a channel of its own, never by a running generator, so a
 * region comes out the same whichever thread makes it and whatever was made before.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Biomes;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Items;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation;

public sealed partial class WorldGenerator
{
    private const int Side = RegionGrid.SampleCount;

    /// <summary>How far a tree's trunk and a pickup keep from a structure obstacle, metres.</summary>
    private const double ObstacleGap = 0.5;

    /// <summary>How far forage keeps from an outcrop's boulders, metres.</summary>
    private const double OutcropGap = 0.5;

    /// <summary>Water shallower than this over a sample counts as dry ground.</summary>
    private const double DryDepth = 0.01;

    /// <summary>A tree's working record while its region is generated: the tree and its biome.</summary>
    private readonly record struct PlacedTree(TreeRecord Tree, BiomeDefinition Biome);

    /// <summary>Generates the region at a coordinate; safe to call from many threads at once.</summary>
    public GeneratedRegion Generate(RegionCoord coord)
    {
        var locale = new Locale(this, coord);
        var heights = new float[Side * Side];
        var levels = new float[Side * Side];
        var rock = new byte[Side * Side];
        var surfaces = new SurfaceType[Side * Side];
        var biomes = Biomes.ForRegion(coord);
        var set = Biomes.Set;

        // Mud patches only where some biome of the region has muddy wet ground.
        var muddy = false;
        for (var k = 0; k < biomes.Count; k++)
        {
            muddy |= set.Built(biomes.Biome(k)).WetGround.Mud > 0.0;
        }

        Span<double> weights = stackalloc double[Math.Max(1, biomes.Count)];
        for (var sz = 0; sz < Side; sz++)
        {
            for (var sx = 0; sx < Side; sx++)
            {
                double x = coord.MinWorldX + sx, z = coord.MinWorldZ + sz;
                var ground = Column(locale, x, z);
                var surface = ground.Surface;
                if (muddy && IsNatural(surface) && ground.Level - ground.Height < DryDepth)
                {
                    biomes.Sample(sx, sz, weights);
                    var share = 0.0;
                    for (var k = 0; k < biomes.Count; k++)
                    {
                        share += weights[k] * set.Built(biomes.Biome(k)).WetGround.Mud;
                    }

                    if (Pools.IsMudPatch(x, z, share))
                    {
                        surface = SurfaceType.Mud;
                    }
                }

                var index = RegionData.SampleIndex(sx, sz);
                heights[index] = (float)ground.Height;
                levels[index] = (float)ground.Level;
                rock[index] = (byte)Math.Round(GenMath.Clamp01(ground.Rock) * 255.0);
                surfaces[index] = surface;
            }
        }

        // Samples past the border come from the neighbours' own ground, each neighbourhood built once.
        var neighbours = new Dictionary<RegionCoord, Locale> { [coord] = locale };
        var edges = EdgeFinder.Find(coord, heights, levels, Context.Definitions.Relief.Edges,
            (x, z) => Column(LocaleIn(neighbours, x, z), x, z).Height);

        var water = new RegionWater(levels, rock, edges, Reaches(locale));
        var obstacles = ObstaclesNear(coord);
        var trees = Trees(locale, biomes, heights, levels, surfaces, obstacles);
        var treeRecords = new TreeRecord[trees.Count];
        for (var i = 0; i < trees.Count; i++)
        {
            treeRecords[i] = trees[i].Tree;
        }

        var lowPlants = LowPlants(coord, biomes, heights, levels, surfaces, treeRecords, obstacles);
        var data = new RegionData(coord, heights, surfaces, treeRecords, biomes, lowPlants, water);
        var forage = Forage(coord, biomes, heights, levels, surfaces, trees, obstacles);
        return new GeneratedRegion(data, forage);
    }

    /// <summary>
    /// The stretches of running water over the region: the rivers and the home creek from the
    /// waterscape and the plan's stream, region-local.
    /// </summary>
    private WaterReach[] Reaches(Locale locale)
    {
        var coord = locale.Coord;
        double minX = coord.MinWorldX, minZ = coord.MinWorldZ;
        var reaches = new List<WaterReach>();
        void Add(double ax, double az, double bx, double bz, double halfWidth, double flow)
        {
            // Kept when the water of the stretch can reach the region at all.
            if (Math.Max(ax, bx) + halfWidth < minX || Math.Min(ax, bx) - halfWidth > minX + RegionCoord.SizeInMetres
                || Math.Max(az, bz) + halfWidth < minZ || Math.Min(az, bz) - halfWidth > minZ + RegionCoord.SizeInMetres)
            {
                return;
            }

            reaches.Add(new WaterReach((float)(ax - minX), (float)(az - minZ), (float)(bx - minX), (float)(bz - minZ),
                (float)halfWidth, (float)flow));
        }

        foreach (var piece in locale.Water.Pieces)
        {
            Add(piece.AX, piece.AZ, piece.BX, piece.BZ, piece.MaxHalfWidth, piece.Flow);
        }

        var points = Plan.Stream.Points;
        for (var i = 0; i + 1 < points.Count; i++)
        {
            Add(points[i].X, points[i].Z, points[i + 1].X, points[i + 1].Z, _slice.Stream.HalfWidth, 0.0);
        }

        return reaches.ToArray();
    }

    /// <summary>The structure obstacles whose bounds come within a few metres of the region.</summary>
    private List<StructureObstacle> ObstaclesNear(RegionCoord coord)
    {
        const double margin = 4.0;
        var near = new List<StructureObstacle>();
        foreach (var obstacle in Obstacles)
        {
            var (minX, minZ, maxX, maxZ) = obstacle.Shape.Bounds();
            if (maxX + margin >= coord.MinWorldX && minX - margin <= coord.MinWorldX + RegionCoord.SizeInMetres
                && maxZ + margin >= coord.MinWorldZ && minZ - margin <= coord.MinWorldZ + RegionCoord.SizeInMetres)
            {
                near.Add(obstacle);
            }
        }

        return near;
    }

    /// <summary>One tree per slot where the biome's forest is dense enough, clear of everything built.</summary>
    private List<PlacedTree> Trees(Locale locale, RegionBiomes biomes, float[] heights, float[] levels,
        SurfaceType[] surfaces, List<StructureObstacle> obstacles)
    {
        var coord = locale.Coord;
        var rules = Context.Definitions.TreeSlots;
        var set = Biomes.Set;
        var seed = Context.Seed;
        int size = rules.TreeSlotSize, perEdge = rules.SlotsPerRegionEdge;
        var room = size - 2.0 * rules.SlotMargin;
        var trees = new List<PlacedTree>();
        for (var j = 0; j < perEdge; j++)
        {
            for (var i = 0; i < perEdge; i++)
            {
                long gx = coord.X * perEdge + i, gz = coord.Z * perEdge + j;
                double Unit(long draw) => Draw(gx, gz, draw, HashChannels.TreeSlot);
                var lx = i * size + rules.SlotMargin + room * Unit(0);
                var lz = j * size + rules.SlotMargin + room * Unit(1);
                double x = coord.MinWorldX + lx, z = coord.MinWorldZ + lz;
                var biome = biomes.Biome(biomes.Pick(lx, lz, Unit(2)));
                var definition = set.Built(biome);
                var forest = definition.Trees;
                if (forest.MaxSlotFill <= 0.0 || forest.Species.Count == 0)
                {
                    continue;
                }

                var density = forest.DensityBias + 0.5 * forest.DensityContrast
                    * ValueNoise.Fractal(seed, HashChannels.ForestDensity, forest.Density, x, z);
                var fill = forest.MaxSlotFill * GenMath.Clamp01((density - forest.ForestThreshold) / (forest.FullDensity - forest.ForestThreshold))
                    * Clearing(x, z, rules);
                if (Unit(3) >= fill)
                {
                    continue;
                }

                var index = NearestSample(lx, lz);
                var ground = RegionData.Bilinear(heights, lx, lz);
                if (!IsNatural(surfaces[index]) || levels[index] - heights[index] >= DryDepth
                    || ground > biomes.TreeLineAt(lx, lz)
                    || locale.Road.Nearest(x, z).Distance < _slice.Road.HalfWidth + rules.RoadClearance
                    || locale.Stream.Nearest(x, z).Distance < _slice.Stream.HalfWidth + rules.StreamClearance)
                {
                    continue;
                }

                var species = PickSpecies(biome, forest, x, z, Unit(4));
                var height = GenMath.Lerp(species.HeightMin, species.HeightMax, Unit(5));
                var trunk = height * species.TrunkRadiusRatio;
                if (Blocked(obstacles, x, z, trunk + ObstacleGap))
                {
                    continue;
                }

                var tree = new TreeRecord(new TreeId(coord, j * perEdge + i), species.Id, (float)lx, (float)lz, (float)ground,
                    (float)height, (float)trunk,
                    (float)(height * GenMath.Lerp(species.CanopyRadiusRatioMin, species.CanopyRadiusRatioMax, Unit(6))),
                    (float)(height * GenMath.Lerp(species.CanopyBaseRatioMin, species.CanopyBaseRatioMax, Unit(7))),
                    (float)(Unit(8) * Math.Tau), (float)Unit(9));
                trees.Add(new PlacedTree(tree, definition));
            }
        }

        return trees;
    }

    /// <summary>
    /// How much of a slot's forest stands at a point: none inside the clearances of the pads, the
    /// den and the pond, fading back in over the clearing fade.
    /// </summary>
    private double Clearing(double x, double z, TreeSlotRules rules)
    {
        var point = new PlanPoint(x, z);
        var share = Fade(Den.Centre.DistanceTo(point) - Den.TreeFreeRadius);
        share = Math.Min(share, Fade(Pond.Centre.DistanceTo(point) - Pond.OuterRadius - _slice.Sites.Pond.TreeClearance));
        foreach (var site in _pads)
        {
            var clear = site.Kind == SiteKind.Village ? Math.Max(site.OuterRadius, _villageClearing) : site.OuterRadius;
            share = Math.Min(share, Fade(site.Centre.DistanceTo(point) - clear - rules.PadClearance));
        }

        return share;

        double Fade(double beyond) => beyond <= 0.0 ? 0.0 : rules.ClearingFade <= 0.0 ? 1.0 : GenMath.SmoothStep(beyond / rules.ClearingFade);
    }

    /// <summary>A species of the biome's forest, by its weight, leaned by the species mix noise.</summary>
    private TreeSpeciesDefinition PickSpecies(int biome, BiomeTrees forest, double x, double z, double draw)
    {
        var mix = ValueNoise.Fractal(Context.Seed, HashChannels.SpeciesMix, forest.SpeciesMix, x, z);
        Span<double> weights = stackalloc double[forest.Species.Count];
        var total = 0.0;
        for (var s = 0; s < weights.Length; s++)
        {
            weights[s] = forest.Species[s].Weight * Math.Max(0.0, 1.0 + forest.Species[s].MixAffinity * mix);
            total += weights[s];
        }

        var chosen = weights.Length - 1;
        var target = draw * total;
        for (var s = 0; s < weights.Length; s++)
        {
            target -= weights[s];
            if (target < 0.0)
            {
                chosen = s;
                break;
            }
        }

        // The biome set resolved each share's species in the file's order when the data loaded.
        return Biomes.Set.SpeciesOf(biome)[chosen];
    }

    /// <summary>The low plants: one draw per slot, thinner under the trees.</summary>
    private LowPlantRecord[] LowPlants(RegionCoord coord, RegionBiomes biomes, float[] heights, float[] levels,
        SurfaceType[] surfaces, TreeRecord[] trees, List<StructureObstacle> obstacles)
    {
        var table = Biomes.Set.Table;
        var set = Biomes.Set;
        int size = table.LowPlantSlotSize, perEdge = table.LowPlantSlotsPerRegionEdge;
        var plants = new List<LowPlantRecord>();
        for (var j = 0; j < perEdge; j++)
        {
            for (var i = 0; i < perEdge; i++)
            {
                long gx = coord.X * perEdge + i, gz = coord.Z * perEdge + j;
                double Unit(long draw) => Draw(gx, gz, draw, HashChannels.LowPlantSlot);
                var lx = (i + Unit(0)) * size;
                var lz = (j + Unit(1)) * size;
                double x = coord.MinWorldX + lx, z = coord.MinWorldZ + lz;
                var cover = set.Built(biomes.Biome(biomes.Pick(lx, lz, Unit(2)))).LowPlants;
                if (cover.MaxFill <= 0.0 || cover.Plants.Count == 0)
                {
                    continue;
                }

                var fill = cover.MaxFill * GenMath.Clamp01(cover.CoverBias + 0.5 * cover.CoverContrast
                    * ValueNoise.Fractal(Context.Seed, HashChannels.LowPlantCover, cover.Cover, x, z));
                var underTree = false;
                foreach (var tree in trees)
                {
                    var distance = GenMath.Length(tree.LocalX - lx, tree.LocalZ - lz);
                    if (distance < tree.TrunkRadius + ObstacleGap)
                    {
                        fill = 0.0;
                    }

                    underTree |= distance < tree.CanopyRadius;
                }

                if (underTree)
                {
                    fill *= cover.UnderTrees;
                }

                var index = NearestSample(lx, lz);
                if (Unit(3) >= fill || !IsNatural(surfaces[index]) || levels[index] - heights[index] >= DryDepth)
                {
                    continue;
                }

                var total = 0.0;
                foreach (var share in cover.Plants)
                {
                    total += share.Weight;
                }

                var target = Unit(4) * total;
                var chosen = cover.Plants[^1];
                foreach (var share in cover.Plants)
                {
                    target -= share.Weight;
                    if (target < 0.0)
                    {
                        chosen = share;
                        break;
                    }
                }

                var plant = set.FindLowPlant(chosen.PlantId);
                if (plant is null)
                {
                    continue;
                }

                var radius = GenMath.Lerp(plant.RadiusMin, plant.RadiusMax, Unit(5));
                if (Blocked(obstacles, x, z, radius))
                {
                    continue;
                }

                plants.Add(new LowPlantRecord(j * perEdge + i, plant.Id, (float)lx, (float)lz, (float)RegionData.Bilinear(heights, lx, lz),
                    (float)radius, (float)GenMath.Lerp(plant.HeightMin, plant.HeightMax, Unit(6)),
                    (float)(Unit(7) * Math.Tau), (float)Unit(8)));
            }
        }

        return plants.ToArray();
    }

    /// <summary>
    /// The region's pickups, in id order: branches under its trees, flint on its exposed banks, and
    /// loose flint on its ground.
    /// </summary>
    private ForagePickup[] Forage(RegionCoord coord, RegionBiomes biomes, float[] heights, float[] levels,
        SurfaceType[] surfaces, List<PlacedTree> trees, List<StructureObstacle> obstacles)
    {
        var rules = Context.Definitions.Forage;
        var pickups = new List<ForagePickup>();

        bool Clear(double lx, double lz)
        {
            if (lx < 0.0 || lz < 0.0 || lx >= RegionCoord.SizeInMetres || lz >= RegionCoord.SizeInMetres)
            {
                return false;
            }

            var index = NearestSample(lx, lz);
            double x = coord.MinWorldX + lx, z = coord.MinWorldZ + lz;
            if (!IsNatural(surfaces[index]) || levels[index] - heights[index] >= DryDepth || Blocked(obstacles, x, z, ObstacleGap))
            {
                return false;
            }

            foreach (var outcrop in Outcrops)
            {
                if (outcrop.Covers(x, z, OutcropGap))
                {
                    return false;
                }
            }

            return true;
        }

        void Add(ForageSource source, int slot, ItemDefinitionId item, double lx, double lz, double turn) =>
            pickups.Add(new ForagePickup(new GeneratedPickupId(coord, source, slot), item, 1, (float)lx, (float)lz,
                (float)RegionData.Bilinear(heights, lx, lz), (float)(turn * Math.Tau)));

        // Branches: each tree draws for the ones lying between its trunk and the canopy's reach.
        var branches = rules.Branches;
        var slots = Context.Definitions.TreeSlots.SlotsPerRegionEdge;
        foreach (var (tree, biome) in trees)
        {
            long gx = coord.X * slots + tree.Id.Slot % slots, gz = coord.Z * slots + tree.Id.Slot / slots;
            for (var draw = 0; draw < branches.DrawsPerTree; draw++)
            {
                double Unit(long k) => Draw(gx, gz, draw * 4L + k, HashChannels.ForageBranch);
                if (Unit(0) >= biome.Forage.BranchChance)
                {
                    continue;
                }

                var near = tree.TrunkRadius + branches.TrunkGap;
                var far = Math.Max(near, tree.CanopyRadius * branches.CanopyReach);
                var distance = GenMath.Lerp(near, far, Unit(1));
                var angle = Unit(2) * Math.Tau;
                var lx = tree.LocalX + Math.Cos(angle) * distance;
                var lz = tree.LocalZ + Math.Sin(angle) * distance;
                if (Clear(lx, lz))
                {
                    Add(ForageSource.FallenBranch, tree.Id.Slot * branches.DrawsPerTree + draw, branches.Item, lx, lz, Unit(3));
                }
            }
        }

        // Bank flint: a cell whose point stands between the bank heights above water in that cell.
        var flint = rules.Flint;
        var cells = flint.CellsPerRegionEdge;
        for (var cj = 0; cj < cells; cj++)
        {
            for (var ci = 0; ci < cells; ci++)
            {
                long gx = coord.X * cells + ci, gz = coord.Z * cells + cj;
                double Unit(long k) => Draw(gx, gz, k, HashChannels.ForageFlint);
                if (Unit(0) >= flint.Chance)
                {
                    continue;
                }

                var water = double.MinValue;
                for (var sz = cj * flint.CellSize; sz <= (cj + 1) * flint.CellSize; sz++)
                {
                    for (var sx = ci * flint.CellSize; sx <= (ci + 1) * flint.CellSize; sx++)
                    {
                        var index = RegionData.SampleIndex(sx, sz);
                        if (levels[index] - heights[index] >= DryDepth)
                        {
                            water = Math.Max(water, levels[index]);
                        }
                    }
                }

                var lx = (ci + Unit(1)) * flint.CellSize;
                var lz = (cj + Unit(2)) * flint.CellSize;
                var rise = RegionData.Bilinear(heights, lx, lz) - water;
                if (water > double.MinValue && rise >= flint.BankMin && rise <= flint.BankMax && Clear(lx, lz))
                {
                    Add(ForageSource.BankFlint, cj * cells + ci, flint.Item, lx, lz, Unit(3));
                }
            }
        }

        // Ground flint: one chance per cell, by the biome's own share.
        var ground = rules.GroundFlint;
        cells = ground.CellsPerRegionEdge;
        for (var cj = 0; cj < cells; cj++)
        {
            for (var ci = 0; ci < cells; ci++)
            {
                long gx = coord.X * cells + ci, gz = coord.Z * cells + cj;
                double Unit(long k) => Draw(gx, gz, k, HashChannels.ForageGroundFlint);
                var lx = (ci + Unit(1)) * ground.CellSize;
                var lz = (cj + Unit(2)) * ground.CellSize;
                var biome = Biomes.Set.Built(biomes.Biome(biomes.Pick(lx, lz, Unit(4))));
                if (Unit(0) < biome.Forage.GroundFlintChance && Clear(lx, lz))
                {
                    Add(ForageSource.GroundFlint, cj * cells + ci, ground.Item, lx, lz, Unit(3));
                }
            }
        }

        var sorted = pickups.ToArray();
        Array.Sort(sorted, static (a, b) => a.Id.CompareTo(b.Id));
        return sorted;
    }

    /// <summary>One draw in [0, 1), keyed by a world-wide slot or cell, a draw number and a channel.</summary>
    private double Draw(long x, long z, long draw, ulong channel) =>
        SeededHash.ToUnitDouble(SeededHash.Hash(Context.Seed, x, z, draw, channel));

    /// <summary>Whether a circle overlaps any of the obstacles.</summary>
    private static bool Blocked(List<StructureObstacle> obstacles, double x, double z, double radius)
    {
        foreach (var obstacle in obstacles)
        {
            if (obstacle.Shape.Distance(x, z) < radius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The index of the sample nearest a region-local point.</summary>
    private static int NearestSample(double lx, double lz) =>
        RegionData.SampleIndex((int)Math.Clamp(Math.Round(lx), 0, Side - 1), (int)Math.Clamp(Math.Round(lz), 0, Side - 1));
}
