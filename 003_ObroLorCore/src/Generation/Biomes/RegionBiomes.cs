/*
 * Holds one region's biome mix as weights per biome on a 9 by 9 grid of points 8 metres apart,
 * spanning 64 metres, and reads them back bilinearly. Sample blends the weights at a point, and
 * Pick draws one biome index from them, never a zero-weight one. Tree and snow lines are kept as
 * four corner values blended across the same 64 metres. A single-biome region short-cuts both
 * reads.
 */
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// The biomes of one region, as weights over a grid spaced across it,
/// bilinearly sampled.
///
/// A region in the middle of a biome is that one alone. At the edge of one
/// the weights cross, so the ground blends where climate blends.
///
/// The region also carries where the tree and snow belts begin at its four
/// corners, blended bilinearly between them.
/// </summary>
public sealed class RegionBiomes
{
    public const int PointsPerEdge = 9;
    /// <summary>
    /// Given to every corner of a line that the constructor receives as null.
    /// </summary>
    private const float NoLine = 1e6f;

    private readonly byte[] _biomes;

    /// <summary>Weights, in x, z, biome order.</summary>
    private readonly float[] _weights;

    /// <summary>
    /// Where each belt begins, at the region's four corners only.
    /// </summary>
    private readonly float[] _treeLine;
    private readonly float[] _snowLine;

    internal RegionBiomes(byte[] biomes, float[] weights,
        float[]? treeLine = null, float[]? snowLine = null)
    {
        _biomes = biomes;
        _weights = weights;
        _treeLine = treeLine ?? [NoLine, NoLine, NoLine, NoLine];
        _snowLine = snowLine ?? [NoLine, NoLine, NoLine, NoLine];
        // Checked after the defaults are filled in: a region with two biomes needs 2 × 81 = 162
        // weights.
        if (biomes.Length == 0 || weights.Length != PointsPerEdge * PointsPerEdge * biomes.Length)
        {
            throw new ArgumentException(
                "A region needs at least one biome and a weight per biome per grid point.");
        }
        if (_treeLine.Length != 4 || _snowLine.Length != 4)
        {
            throw new ArgumentException("The tree and snow lines are given at the region's four corners.");
        }
    }

    public static RegionBiomes Single(int biome)
    {
        var weights = new float[PointsPerEdge * PointsPerEdge];
        Array.Fill(weights, 1f);
        return new RegionBiomes([(byte)biome], weights);
    }

    /// <summary>Where the tree belt begins at the region's corner: 0,0 | 64,0 | 0,64 | 64,64.</summary>
    public float TreeLineAtCorner(int corner)
    {
        return _treeLine[corner];
    }

    /// <summary>The snow belt's lower edge at a corner, as <see cref="TreeLineAtCorner"/>.</summary>
    public float SnowLineAtCorner(int corner)
    {
        return _snowLine[corner];
    }

    /// <summary>The tree belt's lower edge here, bilinear between the corners.</summary>
    public double TreeLineAt(double localX, double localZ)
    {
        return Corners(_treeLine, localX, localZ);
    }

    /// <summary>The snow belt's lower edge here.</summary>
    public double SnowLineAt(double localX, double localZ)
    {
        return Corners(_snowLine, localX, localZ);
    }

    public int Count => _biomes.Length;

    /// <summary>Whether one biome is the whole of the region, and so needs no blending.</summary>
    public bool IsSingle => _biomes.Length == 1;

    public int Biome(int k)
    {
        return _biomes[k];
    }

    public float WeightAt(int gridX, int gridZ, int k)
    {
        // Each grid point stores all its biome weights together: with two biomes, point (1,0)
        // biome 1 is at (0 × 9 + 1) × 2 + 1 = 3.
        return _weights[(gridZ * PointsPerEdge + gridX) * _biomes.Length + k];
    }

    /// <summary>
    /// The weights at a point in the region, bilinearly between the grid.
    /// </summary>
    public void Sample(double localX, double localZ, Span<double> weights)
    {
        if (IsSingle)
        {
            // Only the first slot is written here, but the span must still hold Count entries for
            // the blended case.
            weights[0] = 1;
            return;
        }

        // Grid points lie 8 metres apart; positions outside 0 to 64 are held to the edge points.
        var gx = GenMath.Clamp(localX / BiomeMap.GridSpacing, 0, PointsPerEdge - 1);
        var gz = GenMath.Clamp(localZ / BiomeMap.GridSpacing, 0, PointsPerEdge - 1);
        // Capped at 7 so the far corner stays on the grid: localX 64 gives gx 8, cell 7 and fx 1,
        // while localX 20 gives cell 2 and fx 0.5.
        var cellX = Math.Min((int)Math.Floor(gx), PointsPerEdge - 2);
        var cellZ = Math.Min((int)Math.Floor(gz), PointsPerEdge - 2);
        var fx = gx - cellX;
        var fz = gz - cellZ;
        for (var k = 0; k < _biomes.Length; k++)
        {
            var top = GenMath.Lerp(WeightAt(cellX, cellZ, k), WeightAt(cellX + 1, cellZ, k), fx);
            var bottom = GenMath.Lerp(WeightAt(cellX, cellZ + 1, k), WeightAt(cellX + 1, cellZ + 1, k), fx);
            weights[k] = GenMath.Lerp(top, bottom, fz);
        }
    }

    /// <summary>
    /// The index of the biome a point takes its fields from: its weights
    /// read as a distribution and drawn by <paramref name="draw"/>.
    /// Biomes with no weight at the point are never picked.
    /// </summary>
    public int Pick(double localX, double localZ, double draw)
    {
        if (IsSingle)
        {
            return 0;
        }

        Span<double> weights = stackalloc double[_biomes.Length];
        Sample(localX, localZ, weights);
        double total = 0;
        foreach (var weight in weights)
        {
            total += weight;
        }
        // The draw is scaled by the total, so weights need not sum to one: weights 0.25, 0, 0.75
        // and draw 0.5 give target 0.5; the sum reaches 0.25, skips the zero, then reaches 1.0, so
        // index 2 is chosen.
        var target = draw * total;
        double sum = 0;
        var last = 0;
        for (var k = 0; k < weights.Length; k++)
        {
            if (weights[k] <= 0)
            {
                continue;
            }
            last = k;
            sum += weights[k];
            if (target < sum)
            {
                return k;
            }
        }
        // Reached when rounding leaves the target at or past the final sum; it returns the last
        // biome with weight, or index 0 if none has any.
        return last;
    }

    private static double Corners(float[] corners, double localX, double localZ)
    {
        // Corners are ordered (0,0), (64,0), (0,64), (64,64): x blends 0 with 1 and 2 with 3, then
        // z blends the two results.
        var fx = GenMath.Clamp01(localX / RegionCoord.SizeInMetres);
        var fz = GenMath.Clamp01(localZ / RegionCoord.SizeInMetres);
        return GenMath.Lerp(GenMath.Lerp(corners[0], corners[1], fx),
            GenMath.Lerp(corners[2], corners[3], fx), fz);
    }
}
