/*
 * Places wet-ground ponds on a fixed grid of cells over the whole world, with a pond's presence,
 * offset, radius and depth drawn from hashes of the seed and the cell. ForRegion widens a region
 * by the largest pond radius plus the mud rim and collects every cell that could reach it. It gets
 * each cell through InCell, which caches every answer, including cells with no pond, in one shared
 * concurrent map. Pool keeps a pond's geometry and gives the height of its bed at any distance
 * from its centre. IsMudPatch decides separately from noise whether a spot is mud.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Biomes;
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.Generation.Relief;
using ObroLor.Core.World;
using System.Diagnostics.CodeAnalysis;

namespace ObroLor.Core.Generation.Water;

/// <summary>
/// The small ponds of wet-ground biomes, placed cell by cell over the whole world rather than
/// region by region, so every region that asks about a cell sees the same pool.
/// </summary>
public sealed partial class PoolField
{
    /// <summary>
    /// The per-cell draws, each on its own stream so one quantity's value never depends on how many
    /// of the others a given cell rolled.
    /// </summary>
    private const long DrawPresence = 0, DrawOffsetX = 1, DrawOffsetZ = 2, DrawRadius = 3, DrawDepth = 4, DrawDeep = 5;

    private const double Freeboard = 0.05;

    private const int RimPoints = 8;

    /// <summary>The most cells kept in the cache before it is cleared.</summary>
    private const int MaxCached = 16_384;

    private readonly ulong _seed;

    private readonly PoolRules _rules;

    private readonly BiomeMap _biomes;

    private readonly WorldTerrain _terrain;

    private readonly Func<double, double, double, bool> _nearWater;

    /// <summary>A cell's pool, once worked out.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(long, long), Pool?> _cells = new();

    /// <param name="seed">
    /// The seed every draw folds in, so one seed reproduces the whole landscape.
    /// </param>
    /// <param name="biomes">The biome map.</param>
    public PoolField(ulong seed, BiomeMap biomes, WorldTerrain terrain, Func<double, double, double, bool> nearWater)
    {
        ArgumentNullException.ThrowIfNull(biomes);
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(nearWater);

        _seed = seed;
        _biomes = biomes;
        _rules = biomes.Set.Table.Pools;
        _terrain = terrain;
        _nearWater = nearWater;
    }

    /// <summary>The pool rules the biome map carries.</summary>
    public PoolRules Rules => _rules;

    /// <summary>
    /// Every present pool whose circle may reach the region at <paramref name="coord"/>.
    /// </summary>
    ///
    /// <returns>
    /// Ordered by the cell they were drawn in, row by row.
    /// </returns>
    public IReadOnlyList<Pool> ForRegion(RegionCoord coord)
    {
        // A pond centred in a cell outside the region can still reach into it by its radius plus
        // its mud rim, so the cell range is widened by that amount on every side.
        var reach = _rules.RadiusMax + _rules.MudRim;

        var minI = (long)Math.Floor((coord.MinWorldX - reach) / _rules.CellSize);

        // The region is taken to run 64 blocks from its minimum corner. For example, with CellSize
        // 32, reach 10 and MinWorldX 0: minI = floor(-10/32) = -1 and maxI = floor(74/32) = 2, so
        // cells -1 to 2 are visited.
        var maxI = (long)Math.Floor((coord.MinWorldX + 64d + reach) / _rules.CellSize);

        var minJ = (long)Math.Floor((coord.MinWorldZ - reach) / _rules.CellSize);

        var maxJ = (long)Math.Floor((coord.MinWorldZ + 64d + reach) / _rules.CellSize);

        List<Pool> found = [];
        // J is the outer loop, so the result comes back row by row, as the returns note states.
        for (var j = minJ; j <= maxJ; j++)
        {
            for (var i = minI; i <= maxI; i++)
            {
                var pool = InCell(i, j);
                if (pool is not null)
                {
                    found.Add(pool);
                }
            }
        }
        return found;

    }

    /// <summary>
    /// The pond in the <paramref name="cellX"/>, <paramref name="cellZ"/> cell, or
    /// <see langword="null"/> when it holds none.
    /// </summary>
    public Pool? InCell(long cellX, long cellZ)
    {
        // Cells with no pond are cached as null too, so an empty cell is not built again.
        if (_cells.TryGetValue((cellX, cellZ), out var inCell))
        {
            return inCell;
        }

        // When the cache is full, every entry is dropped rather than just the oldest, and later
        // lookups rebuild cells as they are needed.
        if (_cells.Count >= MaxCached)
        {
            _cells.Clear();
        }

        inCell = Make(cellX, cellZ);
        // Between the lookup and this add, two threads can build the same cell; TryAdd keeps the
        // entry stored first, and each caller returns the pool it built itself.
        _cells.TryAdd((cellX, cellZ), inCell);
        return inCell;
    }

    /// <summary>The largest pool share the wet ground of any built biome has.</summary>
    private double MaxShare()
    {
        // Starts from zero, so a set with no built biomes, or only non-positive shares, yields 0.
        var share = 0d;
        foreach (var index in _biomes.Set.BuiltIndices)
        {
            share = Math.Max(share, _biomes.Set.Built(index).WetGround.Pools);
        }
        return share;
    }

    /// <summary>Whether the ground at <paramref name="x"/>, <paramref name="z"/> is mud, given the
    /// share of ground that is.</summary>
    public bool IsMudPatch(double x, double z, double mudShare)
    {
        // A zero or negative share never gives mud and skips the noise sample.
        if (mudShare <= 0d)
        {
            return false;
        }

        // Rescales the noise value n to 0.5 × (1 + n); for example, n = -0.2 gives 0.4, which is
        // mud for a share of 0.5 but not for 0.3.
        return 0.5 * (1d + ValueNoise.Fractal(_seed, HashChannels.MudPatches, _rules.MudNoise, x, z)) < mudShare;
    }

    /// <summary>One of a cell's draws, in [0, 1).</summary>
    private double Draw(long cellX, long cellZ, long draw) =>
        SeededHash.ToUnitDouble(SeededHash.Hash(_seed, cellX, cellZ, draw, HashChannels.Pools));

    /// <summary>
    /// The square root of one half makes each diagonal rim direction unit length, the same as the
    /// axial ones.
    /// </summary>
    private static readonly double Diagonal = Math.Sqrt(0.5);

    /// <summary>The eight compass directions a pool's rim is sampled along.</summary>
    private static readonly (double X, double Z)[] Rim =
    [
        (1, 0), (Diagonal, Diagonal), (0, 1), (-Diagonal, Diagonal),
        (-1, 0), (-Diagonal, -Diagonal), (0, -1), (Diagonal, -Diagonal)
    ];
}

public sealed record Pool(
    long CellX, long CellZ, double X, double Z, double Radius,
    double Level, double Depth, double DeepRadius, double DeepDepth)
{
    /// <summary>The bed's height at <paramref name="distance"/> from the centre: a bowl of
    /// <see cref="Depth"/> over <see cref="Radius"/>, deepened by the inner bowl within
    /// <see cref="DeepRadius"/>.</summary>
    public double BedAt(double distance)
    {
        // Distance is scaled by the radius, and the Max clamp holds the bed at Level from the rim
        // outward. For example, with Radius 8, Depth 2 and distance 4: t = 0.5, so the bed is
        // Level - 2 × 0.75 = Level - 1.5.
        var t = distance / Radius;
        var bed = Level - Depth * Math.Max(0d, 1d - t * t);

        // Min keeps whichever bowl is lower. For example, with DeepRadius 2, DeepDepth 3 and
        // distance 1, the inner bowl gives Level - 2.25, below the outer bowl's Level - 1.97, so
        // Level - 2.25 is used.
        if (DeepRadius > 0d && distance < DeepRadius)
        {
            var u = distance / DeepRadius;
            bed = Math.Min(bed, Level - DeepDepth * (1d - u * u));
        }

        return bed;
    }
}
