/*
 * Stores one region's terrain samples, trees, low plants, biomes and water, and checks at
 * construction that every grid array has exactly SampleCount squared entries. Trees get a
 * slot-to-index table, built once, so lookups by slot need no search. Ground height and water
 * surface are both read through the same bilinear routine. Water depth is the gap between those
 * two fields at the same point, clamped at zero.
 */
namespace ObroLor.Core.Generation.Regions;

using ObroLor.Core.Generation.Biomes;
using ObroLor.Core.World;

/// <summary>A named low plant placed in a region.</summary>
public readonly record struct LowPlantRecord(
    int Slot,
    string Plant,
    float LocalX,
    float LocalZ,
    float BaseHeight,
    float Radius,
    float Height,
    float Rotation,
    float Tint);

/// <summary>
/// One region's terrain, sampled on the 65x65 grid. Heights are metres.
/// </summary>
public sealed class RegionData
{
    /// <summary>
    /// Overload for regions without water: it passes RegionWater.Dry(heights) as the water and runs
    /// the full constructor's checks.
    /// </summary>
    internal RegionData(ObroLor.Core.World.RegionCoord coord, float[] heights, SurfaceType[] surfaces,
        TreeRecord[] trees, ObroLor.Core.Generation.Biomes.RegionBiomes biomes, LowPlantRecord[] lowPlants)
        : this(coord, heights, surfaces, trees, biomes, lowPlants, RegionWater.Dry(heights))
    {
    }

    internal RegionData(ObroLor.Core.World.RegionCoord coord, float[] heights, SurfaceType[] surfaces,
        TreeRecord[] trees, ObroLor.Core.Generation.Biomes.RegionBiomes biomes, LowPlantRecord[] lowPlants,
        RegionWater water)
    {
        ArgumentNullException.ThrowIfNull(biomes);
        ArgumentNullException.ThrowIfNull(lowPlants);
        ArgumentNullException.ThrowIfNull(water);
        // With the 65-sample side given in the class summary, every grid array must hold 4225
        // entries, and water levels and rock must match the heights one for one.
        int samples = RegionGrid.SampleCount * RegionGrid.SampleCount;
        if (heights.Length != samples || surfaces.Length != samples
            || water.Levels.Length != samples || water.Rock.Length != samples)
        {
            throw new ArgumentException($"Region data needs {samples} samples.");
        }

        Coord = coord;
        _heights = heights;
        _surfaces = surfaces;
        _trees = trees;
        _lowPlants = lowPlants;
        Biomes = biomes;
        Water = water;

        // The lookup table is one entry longer than the highest slot, so slots may be sparse; with
        // trees in slots 2 and 5 the table has 6 entries and the other four stay -1.
        int slotCount = 0;
        float maxRadius = 0f;
        foreach (var tree in trees)
        {
            slotCount = Math.Max(slotCount, tree.Id.Slot + 1);
            maxRadius = Math.Max(maxRadius, tree.TrunkRadius);
        }

        _treeBySlot = new short[slotCount];
        Array.Fill(_treeBySlot, (short)-1);
        for (int i = 0; i < trees.Length; i++)
        {
            // Each entry holds the tree's position in the trees array as a short. If two trees
            // share a slot, the later one overwrites the earlier.
            _treeBySlot[trees[i].Id.Slot] = (short)i;
        }

        MaxTrunkRadius = maxRadius;
    }

    private readonly float[] _heights;
    private readonly SurfaceType[] _surfaces;
    private readonly TreeRecord[] _trees;
    private readonly LowPlantRecord[] _lowPlants;
    private readonly short[] _treeBySlot;

    public RegionCoord Coord { get; }

    public ReadOnlySpan<float> Heights => _heights;

    public ReadOnlySpan<SurfaceType> Surfaces => _surfaces;

    public IReadOnlyList<TreeRecord> Trees => _trees;

    public RegionBiomes Biomes { get; }

    public IReadOnlyList<LowPlantRecord> LowPlants => _lowPlants;

    public float MaxTrunkRadius { get; }

    /// <summary>One region's water, or all dry.</summary>
    public RegionWater Water { get; }

    /// <summary>Every sample's surface, metres. Compare to Heights: greater means water there.</summary>
    public ReadOnlySpan<float> WaterLevels => Water.Levels;

    /// <summary>Water surface height at a point inside this region, metres, on the bilinear field.</summary>
    public double SampleWaterLevel(double localX, double localZ) => Bilinear(Water.Levels, localX, localZ);

    /// <summary>
    /// How deep the water is at this point, metres, zero where it is dry. Depth and surface both come off
    /// the bilinear field.
    /// </summary>
    public double SampleWaterDepth(double localX, double localZ)
        => Math.Max(0.0, SampleWaterLevel(localX, localZ) - SampleHeight(localX, localZ));

    /// <summary>A tree by stable id, or false if this region never had it. O(1).</summary>
    public bool TryGetTree(int slot, out TreeRecord tree)
    {
        // Negative slots, slots past the table and gaps marked -1 all report false with a default
        // record.
        if (slot >= 0 && slot < _treeBySlot.Length && _treeBySlot[slot] >= 0)
        {
            tree = _trees[_treeBySlot[slot]];
            return true;
        }

        tree = default;
        return false;
    }

    /// <summary>
    /// Samples are stored row by row along z; with a side of 65, x=3, z=2 gives 2*65+3 = 133.
    /// </summary>
    public static int SampleIndex(int x, int z) => (z * RegionGrid.SampleCount) + x;

    public float GetHeight(int x, int z) => _heights[SampleIndex(x, z)];

    public SurfaceType GetSurface(int x, int z) => _surfaces[SampleIndex(x, z)];

    /// <summary>Height at a point inside this region, bilinear on the 65x65 grid.</summary>
    public double SampleHeight(double localX, double localZ) => Bilinear(_heights, localX, localZ);

    internal static double Bilinear(ReadOnlySpan<float> values, double localX, double localZ)
    {
        // The cell index is capped at SampleCount-2, so x+1 and z+1 always stay on the grid. Local
        // coordinates are in sample units because CellSize is 1.
        const double MaxCell = RegionGrid.SampleCount - 2;
        const double CellSize = 1.0;
        double fx = GenMath.Clamp(Math.Floor(localX / CellSize), 0, MaxCell);
        double fz = GenMath.Clamp(Math.Floor(localZ / CellSize), 0, MaxCell);
        // Points outside the region clamp to the edge. With a side of 65, localX=70 floors to 70,
        // caps at cell 63, and tx = 7 clamps to 1, giving sample 64. localX=-2 gives cell 0 with
        // tx clamped to 0.
        double tx = GenMath.Clamp01((localX / CellSize) - fx);
        double tz = GenMath.Clamp01((localZ / CellSize) - fz);

        int x = (int)fx;
        int z = (int)fz;
        double h00 = values[SampleIndex(x, z)];
        double h10 = values[SampleIndex(x + 1, z)];
        double h01 = values[SampleIndex(x, z + 1)];
        double h11 = values[SampleIndex(x + 1, z + 1)];

        // This first blends along x on both rows, then along z; with tx=0.25, h00=10 and h10=14,
        // the lower row gives 11.
        return GenMath.Lerp(GenMath.Lerp(h00, h10, tx), GenMath.Lerp(h01, h11, tx), tz);
    }
}
