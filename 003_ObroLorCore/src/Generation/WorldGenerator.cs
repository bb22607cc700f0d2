/*
 * Owns one world's layouts and generates its regions. The constructor runs the generators in the
 * order their inputs fix: the macro fields, hydrology and home placement (inside BiomeMap), the
 * home relief and the composed terrain, the coarse grid and the plan, the village and the ruin,
 * the home creek followed downstream, the waterscape, the den, the pond, the outcrops, and last
 * the wet-ground pools. After that nothing changes, so Generate can run on any number of threads
 * at once; every value it produces is a function of the seed and the coordinate.
 *
 * One ground function serves the whole world: the terrain, shaped by the road, the stream and
 * the site pads, cut by the water near it, and bowled by the pond and the pools. The den and
 * outcrop generators read it through GroundHeight and SurfaceAt, a region reads it sample by
 * sample, and the edge finder reads it past the region's border, so neighbouring regions agree
 * on their shared edge.
 */
using ObroLor.Core.Generation.Biomes;
using ObroLor.Core.Generation.Dens;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Outcrops;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Ponds;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Relief;
using ObroLor.Core.Generation.Ruins;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Generation.Water;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation;

/// <summary>
/// A world: its plan and layouts, built once from the context, and the source of every region
/// of it.
/// </summary>
public sealed partial class WorldGenerator : IRegionSource
{
    /// <summary>Sea level, in metres: the coarse height is negative below it.</summary>
    private const double SeaLevel = 0.0;

    /// <summary>Rock share from which natural ground counts as rough.</summary>
    private const double RoughRock = 0.5;

    /// <summary>How far a pond's bank may stand above its water at the shore.</summary>
    private const double PondFreeboard = 0.1;

    /// <summary>A beach rises this much for every metre of the coast band.</summary>
    private const double CoastRise = 0.05;

    private readonly SliceDefinition _slice;
    private readonly WaterDefinition _water;
    private readonly PlannedSite[] _pads;
    private readonly PlannedSite? _meadow;
    private readonly double _villageClearing;

    /// <summary>
    /// Region neighbourhoods the layout generators read while the constructor runs; dropped once
    /// it is done, so Generate never shares mutable state between threads.
    /// </summary>
    private Dictionary<RegionCoord, Locale>? _building = new();

    public WorldGenerator(GenerationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Context = context;
        var definitions = context.Definitions;
        _slice = definitions.Slice;
        _water = definitions.Water;
        TileSizeInRegions = _slice.SizeInRegions;

        // Fields, hydrology and home placement are built by the biome map.
        Biomes = new BiomeMap(context);
        Natural = new NaturalTerrain(context);
        Terrain = new WorldTerrain(context, Biomes.Fields, Natural);
        var grid = new CoarseGrid(Natural, _slice.SizeInMetres, _slice.PlanGridSpacing);
        Plan = WorldPlanGenerator.Generate(context, Natural, grid);
        var pads = new List<PlannedSite>();
        foreach (var site in Plan.Sites)
        {
            if (site.HasPad)
            {
                pads.Add(site);
            }

            if (site.Kind == SiteKind.Meadow)
            {
                _meadow = site;
            }
        }

        _pads = pads.ToArray();
        _villageClearing = _slice.Sites.Village.ClearingRadius;

        Village = SettlementGenerator.Generate(context, Plan);
        Ruin = RuinGenerator.Generate(context, Plan);
        var hydrology = Biomes.Fields.Hydrology;
        HomeStream = HomeStream.Follow(context, Plan.Stream, Biomes.Fields, hydrology, node => CarriesRiver(hydrology, node));
        Waterscape = new Waterscape(context, Biomes.Fields, hydrology, HomeStream);
        Den = DenGenerator.Generate(context, Plan, GroundHeight, SurfaceAt, StreamDistance, RoadDistance);
        Pond = PondGenerator.Generate(context, Plan, GroundHeight);
        Outcrops = OutcropGenerator.Generate(context, Plan, Natural, GroundHeight, SurfaceAt, StreamDistance, RoadDistance, Den, Pond);
        // The pools come last: they keep off all of the above.
        _building = null;
        Pools = new PoolField(context.Seed, Biomes, Terrain, NearWaterOrWorks);

        var obstacles = new List<StructureObstacle>();
        obstacles.AddRange(Village.Obstacles);
        obstacles.AddRange(Ruin.Obstacles);
        obstacles.AddRange(Den.Obstacles);
        obstacles.AddRange(Pond.Obstacles);
        foreach (var outcrop in Outcrops)
        {
            obstacles.AddRange(outcrop.Obstacles);
        }

        Obstacles = obstacles;
    }

    /// <summary>The seeded context the whole world is generated from.</summary>
    public GenerationContext Context { get; }

    /// <summary>The starter slice's edge, in regions.</summary>
    public int TileSizeInRegions { get; }

    /// <summary>The starter slice's edge, in metres.</summary>
    public double TileSizeInMetres => TileSizeInRegions * RegionCoord.SizeInMetres;

    /// <summary>The biome map, with the world's fields and hydrology under it.</summary>
    public BiomeMap Biomes { get; }

    /// <summary>The home relief before anything is planned on it.</summary>
    public NaturalTerrain Natural { get; }

    /// <summary>The home relief blended into the wild ground.</summary>
    public WorldTerrain Terrain { get; }

    public WorldPlan Plan { get; }

    public SettlementLayout Village { get; }

    public RuinLayout Ruin { get; }

    /// <summary>The home creek, followed downstream from the plan's stream.</summary>
    public HomeStream HomeStream { get; }

    /// <summary>All of the world's water, looked up by where it is.</summary>
    public Waterscape Waterscape { get; }

    public DenLayout Den { get; }

    public PondLayout Pond { get; }

    public IReadOnlyList<OutcropLayout> Outcrops { get; }

    /// <summary>The small ponds of wet ground.</summary>
    public PoolField Pools { get; }

    /// <summary>Every structure obstacle: village, ruin, den, pond and outcrops, in that order.</summary>
    public IReadOnlyList<StructureObstacle> Obstacles { get; }

    /// <summary>The ground height at a world point: terrain, works and water, as regions hold it.</summary>
    public double GroundHeight(double x, double z) => Column(LocaleOf(x, z), x, z).Height;

    /// <summary>What the ground at a world point is, as the den and the outcrops judge it.</summary>
    public SurfaceType SurfaceAt(double x, double z) => Column(LocaleOf(x, z), x, z).Surface;

    /// <summary>Distance from a world point to the plan's stream line, metres.</summary>
    public double StreamDistance(double x, double z) => Plan.Stream.Nearest(x, z).Distance;

    /// <summary>Distance from a world point to the plan's road line, metres.</summary>
    public double RoadDistance(double x, double z) => Plan.Road.Nearest(x, z).Distance;

    /// <summary>Whether a lattice node already carries running water.</summary>
    private static bool CarriesRiver(Hydrology hydrology, LatticeNode node)
    {
        var (i, j) = hydrology.TileOf(node);
        return hydrology.Tile(i, j).RiverSurfaceAt(node) is not null;
    }

    /// <summary>
    /// Whether a circle comes near water or the plan's works, where a pool must not lie: running
    /// water, the plan's stream and road, a site pad, the pond, the den or an outcrop.
    /// </summary>
    private bool NearWaterOrWorks(double x, double z, double reach)
    {
        var water = Waterscape.For(WorldPosition.FromWorldMetres(x, 0, z).Region);
        var near = water.PiecesNear(x, z);
        if (near is not null)
        {
            foreach (var index in near)
            {
                var piece = water.Pieces[index];
                var (distance, t) = piece.Nearest(x, z);
                if (distance < reach + GenMath.Lerp(piece.HalfWidthA, piece.HalfWidthB, t) + Waterscape.BankReach)
                {
                    return true;
                }
            }
        }

        if (water.LakeCover(x, z, out _) > 0.0
            || StreamDistance(x, z) < reach + _slice.Stream.HalfWidth + _slice.Sites.Pond.StreamClearance
            || RoadDistance(x, z) < reach + _slice.Road.HalfWidth + _slice.Sites.Pond.RoadClearance
            || Pond.Centre.DistanceTo(new PlanPoint(x, z)) < reach + Pond.OuterRadius
            || Den.KeepsTreesOut(x, z))
        {
            return true;
        }

        foreach (var site in _pads)
        {
            if (site.Centre.DistanceTo(new PlanPoint(x, z)) < reach + site.OuterRadius)
            {
                return true;
            }
        }

        foreach (var outcrop in Outcrops)
        {
            if (outcrop.Covers(x, z, reach))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The neighbourhood of the region holding a world point: read from the constructor's cache
    /// while layouts are being built, built fresh afterwards.
    /// </summary>
    private Locale LocaleOf(double x, double z) =>
        _building is null ? new Locale(this, WorldPosition.FromWorldMetres(x, 0, z).Region) : LocaleIn(_building, x, z);

    /// <summary>The neighbourhood of the region holding a world point, built once into a cache.</summary>
    private Locale LocaleIn(Dictionary<RegionCoord, Locale> cache, double x, double z)
    {
        var coord = WorldPosition.FromWorldMetres(x, 0, z).Region;
        if (!cache.TryGetValue(coord, out var locale))
        {
            locale = new Locale(this, coord);
            cache[coord] = locale;
        }

        return locale;
    }

    /// <summary>One point of ground.</summary>
    private readonly record struct Ground(double Height, double Rock, double Level, SurfaceType Surface);

    /// <summary>
    /// Everything near one region that shapes its ground: the water over it, the stretches of
    /// road and stream near it, and its pools.
    /// </summary>
    private sealed class Locale
    {
        /// <summary>How far past the region the road and stream still shape ground.</summary>
        private const double PathReach = 64.0;

        public Locale(WorldGenerator world, RegionCoord coord)
        {
            Coord = coord;
            double minX = coord.MinWorldX, minZ = coord.MinWorldZ;
            double maxX = minX + RegionCoord.SizeInMetres, maxZ = minZ + RegionCoord.SizeInMetres;
            Road = PathQuery.ForArea(world.Plan.Road, minX, minZ, maxX, maxZ, PathReach);
            Stream = PathQuery.ForArea(world.Plan.Stream, minX, minZ, maxX, maxZ, PathReach);
            Water = world.Waterscape.For(coord);
            // The pools are drawn only once the pool field exists, after every layout.
            Pools = world.Pools?.ForRegion(coord) ?? [];
        }

        public RegionCoord Coord { get; }
        public PathQuery Road { get; }
        public PathQuery Stream { get; }
        public RegionWaterContext Water { get; }
        public IReadOnlyList<Pool> Pools { get; }
    }

    /// <summary>
    /// The ground at a world point: the terrain, then the road, the stream and the site pads, the
    /// water near it, the pond, and the pools.
    /// </summary>
    private Ground Column(Locale locale, double x, double z)
    {
        double height, rock;
        if (Terrain.HomeWeight(x, z) <= 0.0)
        {
            (height, rock) = (Natural.Height(x, z), 0.0);
        }
        else
        {
            var sample = Terrain.Sample(x, z);
            (height, rock) = (sample.Height, sample.Rock);
        }

        var surface = rock >= RoughRock ? SurfaceType.Rough : SurfaceType.Ground;
        var point = new PlanPoint(x, z);
        if (_meadow is not null && _meadow.Contains(point))
        {
            surface = SurfaceType.Meadow;
        }

        // The road: level across its width, its banks held to its profile beyond.
        var road = locale.Road.Nearest(x, z);
        var roads = _slice.Road;
        if (road.Found)
        {
            var beyond = road.Distance - roads.HalfWidth;
            if (beyond <= 0.0)
            {
                (height, surface) = (road.Height, SurfaceType.Road);
            }
            else
            {
                var allowed = roads.Bank.AllowedDifference(beyond);
                var held = Math.Clamp(height, road.Height - allowed, road.Height + allowed);
                if (held != height && beyond < roads.HalfWidth && surface != SurfaceType.Meadow)
                {
                    surface = SurfaceType.GroundTransition;
                }

                height = held;
            }
        }

        // The stream: a channel whose bed is the plan's profile, its banks held to the bank top.
        var level = double.MinValue;
        var stream = locale.Stream.Nearest(x, z);
        var streams = _slice.Stream;
        if (stream.Found)
        {
            if (stream.Distance <= streams.HalfWidth)
            {
                var across = stream.Distance / streams.HalfWidth;
                height = stream.Height + streams.BankHeight * across * across;
                level = stream.Height + streams.WaterDepth;
                surface = SurfaceType.StreamBed;
            }
            else
            {
                var top = stream.Height + streams.BankHeight;
                var allowed = streams.Bank.AllowedDifference(stream.Distance - streams.HalfWidth);
                height = Math.Clamp(height, top - allowed, top + allowed);
            }
        }

        // The site pads: flat within their radius, blended back across their ring.
        foreach (var site in _pads)
        {
            var distance = site.Centre.DistanceTo(point);
            if (distance >= site.OuterRadius)
            {
                continue;
            }

            var pad = site.PadHeight!.Value;
            if (distance <= site.Radius)
            {
                height = pad;
                surface = surface == SurfaceType.Road ? SurfaceType.Road : SurfaceType.SitePad;
            }
            else
            {
                height = GenMath.Lerp(pad, height, GenMath.SmoothStep((distance - site.Radius) / site.BlendWidth));
                if (surface is SurfaceType.Ground or SurfaceType.Rough or SurfaceType.Meadow)
                {
                    surface = SurfaceType.GroundTransition;
                }
            }
        }

        Waters(locale.Water, x, z, ref height, ref level, ref surface);
        if (Pond is not null)
        {
            PondBasin(x, z, ref height, ref level, ref surface);
        }

        foreach (var pool in locale.Pools)
        {
            var distance = GenMath.Length(x - pool.X, z - pool.Z);
            if (distance < pool.Radius)
            {
                height = Math.Min(height, pool.BedAt(distance));
                if (pool.Level > height)
                {
                    level = Math.Max(level, pool.Level);
                    surface = SurfaceType.PoolBed;
                }
            }
            else if (distance < pool.Radius + Pools.Rules.MudRim && IsNatural(surface))
            {
                surface = SurfaceType.Mud;
            }
        }

        return new Ground(height, rock, Math.Max(level, height), surface);
    }

    /// <summary>
    /// The rivers, the home creek, the lakes and the sea at a point: each cuts its bed and banks
    /// into the ground and raises the water over it.
    /// </summary>
    private void Waters(RegionWaterContext water, double x, double z, ref double height, ref double level, ref SurfaceType surface)
    {
        var near = water.PiecesNear(x, z);
        if (near is not null)
        {
            var rivers = _water.Rivers;
            var streams = _slice.Stream;
            foreach (var index in near)
            {
                var piece = water.Pieces[index];
                if (piece.InLake)
                {
                    continue;
                }

                var (distance, t) = piece.Nearest(x, z);
                var halfWidth = GenMath.Lerp(piece.HalfWidthA, piece.HalfWidthB, t);
                var top = GenMath.Lerp(piece.SurfaceA, piece.SurfaceB, t);
                if (distance <= halfWidth)
                {
                    var across = halfWidth > 0.0 ? distance / halfWidth : 0.0;
                    var depth = GenMath.Lerp(piece.DepthA, piece.DepthB, t);
                    height = Math.Min(height, top - depth * (1.0 - across * across));
                    level = Math.Max(level, top);
                    surface = piece.IsStream ? SurfaceType.StreamBed : SurfaceType.RiverBed;
                }
                else
                {
                    // The banks climb from the bank top away from the water as steeply as their
                    // allowance lets them.
                    var bank = piece.IsStream ? streams.Bank : rivers.Bank;
                    var bankTop = piece.IsStream ? top - streams.WaterDepth + streams.BankHeight : top + rivers.BankHeight;
                    height = Math.Min(height, bankTop + bank.AllowedDifference(distance - halfWidth));
                }
            }
        }

        if (water.HasLake)
        {
            var cover = water.LakeCover(x, z, out var lake);
            // The shore is where the cover crosses one half.
            if (lake is not null && lake.HoldsWater && cover > 0.5)
            {
                var share = GenMath.SmoothStep((cover - 0.5) * 2.0);
                height = Math.Min(height, lake.Level - PondFreeboard - _water.Lakes.MinDepth * share);
                level = Math.Max(level, lake.Level);
                surface = SurfaceType.LakeBed;
            }
        }

        if (height < SeaLevel)
        {
            level = Math.Max(level, SeaLevel);
            if (surface is not (SurfaceType.RiverBed or SurfaceType.LakeBed))
            {
                surface = water.SeaFrozenAt(x, z, Biomes.Set.Table.Sea.FrozenBelow) ? SurfaceType.SeaIce : SurfaceType.SeaBed;
            }
        }
        else if (height < SeaLevel + _water.Sea.CoastBand * CoastRise && IsNatural(surface))
        {
            surface = SurfaceType.Sand;
        }
    }

    /// <summary>
    /// The pond: a shallow shelf out from the shore to the deep radius, a bowl inside it, and a
    /// bank that comes down to the water.
    /// </summary>
    private void PondBasin(double x, double z, ref double height, ref double level, ref SurfaceType surface)
    {
        var distance = Pond.Centre.DistanceTo(new PlanPoint(x, z));
        // The widest shore and its bank lie within the outer radius.
        if (distance >= Pond.OuterRadius)
        {
            return;
        }

        var shore = PondGenerator.ShoreRadius(Context.Seed, _slice.Sites.Pond, Pond, x, z);
        if (distance < shore)
        {
            double depth;
            if (distance >= Pond.DeepRadius)
            {
                depth = Pond.WadingDepth * (shore - distance) / Math.Max(shore - Pond.DeepRadius, 1e-6);
            }
            else
            {
                var inner = distance / Pond.DeepRadius;
                depth = Pond.WadingDepth + (Pond.MaxDepth - Pond.WadingDepth) * (1.0 - inner * inner);
            }

            height = Math.Min(height, Pond.WaterLevel - depth);
            level = Math.Max(level, Pond.WaterLevel);
            surface = SurfaceType.PondBed;
        }
        else if (distance < shore + Pond.BankWidth)
        {
            var bank = GenMath.SmoothStep((distance - shore) / Pond.BankWidth);
            height = GenMath.Lerp(Math.Min(height, Pond.WaterLevel + PondFreeboard), height, bank);
            if (IsNatural(surface))
            {
                surface = SurfaceType.GroundTransition;
            }
        }
    }

    /// <summary>Ground nothing was built on and no water covers.</summary>
    private static bool IsNatural(SurfaceType surface) =>
        surface is SurfaceType.Ground or SurfaceType.Rough or SurfaceType.Meadow or SurfaceType.GroundTransition;
}
