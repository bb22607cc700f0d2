/*
 * Holds one square slice of generated regions and answers lookups into it by region coordinate, by
 * slice-wide heightmap sample index, or by world position in metres. The constructor takes the
 * regions in row-major order (index Z * SizeInRegions + X) and keeps each region's Data in a
 * parallel array. Region-level lookups read that cached RegionData, while forage lookups go to the
 * GeneratedRegion itself. Plan and structure layouts are not stored here; they pass straight
 * through to the owning WorldGenerator. Every region spans 64 metres with one height sample per
 * metre, and sample lookups map a slice-wide index onto the owning region and a local index.
 */
namespace ObroLor.Core.Generation;

public sealed class GeneratedSlice
{
    private readonly GeneratedRegion[] _regions;
    private readonly Regions.RegionData[] _regionData;

    /// <summary>
    /// Every lookup below indexes Z * SizeInRegions + X, so regions must hold TileSizeInRegions
    /// squared entries laid out row by row with Z as the row.
    /// </summary>
    internal GeneratedSlice(WorldGenerator generator, GeneratedRegion[] regions)
    {
        Generator = generator;
        SizeInRegions = generator.TileSizeInRegions;
        _regions = regions;
        // The parallel array lets Regions return RegionData as a read-only list without building a
        // new list on each call.
        _regionData = new Regions.RegionData[regions.Length];
        for (var i = 0; i < regions.Length; i++)
        {
            _regionData[i] = regions[i].Data;
        }
    }

    /// The generator that owns this slice's shared context and plan.
    public WorldGenerator Generator { get; }

    /// The seeded context every value in this slice was generated from.
    public GenerationContext Context => Generator.Context;

    /// The authored planning layer of this world: lakes, the river, and sites.
    public Planning.WorldPlan Plan => Generator.Plan;

    /// The village's resolved placement and geometry; null when the world has none.
    public Settlements.SettlementLayout? Village => Generator.Village;

    /// The ruin's resolved layout and entrance; null when the world has none.
    public Ruins.RuinLayout? Ruin => Generator.Ruin;

    /// The den's resolved layout and entrance; null when the world has none.
    public Dens.DenLayout? Den => Generator.Den;

    /// The pond's resolved layout and depths; null when the world has none.
    public Ponds.PondLayout? Pond => Generator.Pond;

    /// The outcroppings' resolved layouts; empty when the world has none.
    public IReadOnlyList<Outcrops.OutcropLayout> Outcrops => Generator.Outcrops;

    /// Every structure obstacle, for the trees that must keep clear of buildings.
    public IReadOnlyList<Settlements.StructureObstacle> Obstacles => Generator.Obstacles;

    /// The slice's edge length in regions; the slice is square.
    public int SizeInRegions { get; }

    /// The slice's edge length in metres.
    public double SizeInMetres => SizeInRegions * World.RegionCoord.SizeInMetres;

    /// <summary>
    /// Same row-major order as the constructor's input, which is also the order
    /// GenerationDigest.ForageOf walks.
    /// </summary>
    public IReadOnlyList<Regions.RegionData> Regions => _regionData;

    /// Exact ownership for tests and callers that still need forage records.
    public IReadOnlyList<GeneratedRegion> GeneratedRegions => _regions;

    /// The shared height lattice: one more point than there are cells, so both
    /// neighbouring regions contain their common edge bit for bit.
    public int SamplesPerEdge => SizeInRegions * World.WorldGrid.CellsPerRegion + 1;

    /// Forage pickups across every morsel.
    public int PickupCount
    {
        // Summed on every call rather than cached, from each GeneratedRegion's own forage list.
        get
        {
            var total = 0;
            foreach (var region in _regions)
            {
                total += region.Forage.Count;
            }

            return total;
        }
    }

    /// Trees across every morsel.
    public int TreeCount
    {
        get
        {
            var total = 0;
            foreach (var data in _regionData)
            {
                total += data.Trees.Count;
            }

            return total;
        }
    }

    /// <summary>
    /// Half-open on both axes: with 4 regions per edge, (3, 0) is inside and (4, 0) and (-1, 0) are
    /// not.
    /// </summary>
    public bool Contains(World.RegionCoord coord) =>
        coord.X >= 0 && coord.Z >= 0 && coord.X < SizeInRegions && coord.Z < SizeInRegions;

    /// <summary>
    /// Row-major lookup: with 4 regions per edge, coord (1, 2) reads index 2 * 4 + 1 = 9.
    /// </summary>
    public Regions.RegionData GetRegion(World.RegionCoord coord)
    {
        if (!Contains(coord))
        {
            throw new ArgumentOutOfRangeException(nameof(coord), coord, "The region is outside the slice.");
        }

        return _regionData[coord.Z * SizeInRegions + coord.X];
    }

    public IReadOnlyList<Forage.ForagePickup> GetForage(World.RegionCoord coord)
    {
        if (!Contains(coord))
        {
            throw new ArgumentOutOfRangeException(nameof(coord), coord, "The region is outside the slice.");
        }

        return _regions[coord.Z * SizeInRegions + coord.X].Forage;
    }

    /// <summary>
    /// The pickup id names its own region, so the search goes straight there. The out value is set
    /// to default first, so a miss, including a region outside the slice, returns false and never
    /// throws.
    /// </summary>
    public bool TryGetPickup(Forage.GeneratedPickupId id, out Forage.ForagePickup pickup)
    {
        pickup = default;
        return Contains(id.Region) && _regions[id.Region.Z * SizeInRegions + id.Region.X].TryGetPickup(id, out pickup);
    }

    public bool TryGetTree(Regions.TreeId id, out Regions.TreeRecord tree)
    {
        tree = default;
        // Contains short-circuits first, so GetRegion cannot throw here.
        return Contains(id.Region) && GetRegion(id.Region).TryGetTree(id.Slot, out tree);
    }

    /// A heightmap sample; (sampleX, sampleZ) runs from 0 at the slice's south-west
    /// corner to SizeInRegions * 64 at its north-east one.
    public float GetSampleHeight(int sampleX, int sampleZ)
    {
        var (data, localX, localZ) = Locate(sampleX, sampleZ);
        return data.GetHeight(localX, localZ);
    }

    public Regions.SurfaceType GetSampleSurface(int sampleX, int sampleZ)
    {
        var (data, localX, localZ) = Locate(sampleX, sampleZ);
        return data.GetSurface(localX, localZ);
    }

    /// The heightmap sample nearest a world position; a miss returns the nearest
    /// edge sample rather than throwing.
    public (int SampleX, int SampleZ) NearestSample(double worldX, double worldZ)
    {
        // Samples are one metre apart, so a position rounds half up to the nearest index: 10.5
        // gives 11 and 10.4 gives 10, while -3 or anything past the far edge clamps to 0 or
        // SamplesPerEdge - 1.
        var edge = SamplesPerEdge - 1;
        var sampleX = (int)GenMath.Clamp(Math.Floor(worldX / World.WorldGrid.CellSize + 0.5),
            0, edge);
        var sampleZ = (int)GenMath.Clamp(Math.Floor(worldZ / World.WorldGrid.CellSize + 0.5),
            0, edge);
        return (sampleX, sampleZ);
    }

    /// The height at a world position, bilinearly interpolated; null on a miss.
    public double? SampleHeight(double worldX, double worldZ)
    {
        // The bounds are inclusive, so a position exactly on the far edge at SizeInMetres is still
        // a hit.
        if (worldX < 0 || worldZ < 0 || worldX > SizeInMetres || worldZ > SizeInMetres)
        {
            return null;
        }

        // Clamping keeps a far-edge position inside the last region: with 4 regions per edge,
        // worldX 256 floors to 4 and clamps to region 3 instead of indexing past the slice.
        var regionX = Math.Min((long)Math.Floor(worldX / World.RegionCoord.SizeInMetres), (long)(SizeInRegions - 1));
        var regionZ = Math.Min((long)Math.Floor(worldZ / World.RegionCoord.SizeInMetres), (long)(SizeInRegions - 1));
        var coord = new World.RegionCoord(regionX, regionZ);
        return GetRegion(coord).SampleHeight(worldX - coord.MinWorldX, worldZ - coord.MinWorldZ);
    }

    private (Regions.RegionData Data, int LocalX, int LocalZ) Locate(int sampleX, int sampleZ)
    {
        var edge = SamplesPerEdge - 1;
        // Both ends are inclusive because the lattice has one more sample than cells on each edge.
        if (sampleX < 0 || sampleZ < 0 || sampleX > edge || sampleZ > edge)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleX), $"Sample ({sampleX}, {sampleZ}) is outside the slice.");
        }

        // On a shared edge the morsel that owns the larger index holds the sample.
        var regionX = Math.Min(sampleX / World.WorldGrid.CellsPerRegion, SizeInRegions - 1);
        var regionZ = Math.Min(sampleZ / World.WorldGrid.CellsPerRegion, SizeInRegions - 1);
        var data = _regionData[regionZ * SizeInRegions + regionX];
        // Local indices run from 0 to 64. With 4 regions per edge, sample 64 maps to region 1 at
        // local 0, and sample 256 maps to region 3 at local 64.
        return (data, sampleX - regionX * World.WorldGrid.CellsPerRegion, sampleZ - regionZ * World.WorldGrid.CellsPerRegion);
    }
}
