/*
 * Holds one region's water as the generator baked it: the water surface at every sample (equal to
 * the ground where it is dry), the rock share of every sample as a byte, the cliff and ledge faces
 * EdgeFinder found, and the reaches of running water crossing the region. Everything is in
 * region-local metres. EdgesNear and TryGetReach are plain scans over the region's own lists.
 */
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Regions;

/// <summary>
/// One straight stretch of running water over a region, region-local metres: its centre line from
/// A to B, how far the water reaches either side of it, and how fast it runs from A towards B.
/// </summary>
public readonly record struct WaterReach(float AX, float AZ, float BX, float BZ, float HalfWidth, float Flow)
{
    /// <summary>The distance from a point to the centre line.</summary>
    public double DistanceTo(double x, double z) => StructureShape.PointSegmentDistance(x, z, AX, AZ, BX, BZ);
}

/// <summary>One region's water on the 65×65 sample grid, or all dry.</summary>
public sealed class RegionWater
{
    private readonly float[] _levels;
    private readonly byte[] _rock;
    private readonly EdgeSegment[] _edges;
    private readonly WaterReach[] _reaches;

    internal RegionWater(float[] levels, byte[] rock, EdgeSegment[] edges, WaterReach[] reaches)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(rock);
        ArgumentNullException.ThrowIfNull(edges);
        ArgumentNullException.ThrowIfNull(reaches);
        _levels = levels;
        _rock = rock;
        _edges = edges;
        _reaches = reaches;
        foreach (var edge in edges)
        {
            TallestEdge = Math.Max(TallestEdge, edge.Rise);
        }
    }

    /// <summary>Water surface per sample, metres; equal to the ground height where it is dry.</summary>
    public ReadOnlySpan<float> Levels => _levels;

    /// <summary>How much rock shows per sample, 0 (none) to 255 (bare stone).</summary>
    public ReadOnlySpan<byte> Rock => _rock;

    /// <summary>The cliff and ledge faces of the region.</summary>
    public IReadOnlyList<EdgeSegment> Edges => _edges;

    /// <summary>The stretches of running water over the region.</summary>
    public IReadOnlyList<WaterReach> Reaches => _reaches;

    /// <summary>The rise of the region's tallest face; zero when it has none.</summary>
    public float TallestEdge { get; }

    /// <summary>A region with no water: its surface is its ground, no rock, no faces, no reaches.</summary>
    public static RegionWater Dry(float[] heights)
    {
        ArgumentNullException.ThrowIfNull(heights);
        return new RegionWater((float[])heights.Clone(), new byte[heights.Length], [], []);
    }

    /// <summary>
    /// Writes the indices of the faces within <paramref name="range"/> of a region-local point into
    /// <paramref name="ids"/>, in list order, and returns how many it wrote; it stops when the span
    /// is full.
    /// </summary>
    public int EdgesNear(double x, double z, double range, Span<int> ids)
    {
        int count = 0;
        for (int i = 0; i < _edges.Length && count < ids.Length; i++)
        {
            var edge = _edges[i];
            if (StructureShape.PointSegmentDistance(x, z, edge.X0, edge.Z0, edge.X1, edge.Z1) <= range)
            {
                ids[count++] = i;
            }
        }

        return count;
    }

    /// <summary>
    /// The reach whose water covers a region-local point, the nearest one where several do, and
    /// the point's distance from its centre line; false where no reach's water reaches the point.
    /// </summary>
    public bool TryGetReach(double x, double z, out WaterReach reach, out double distance)
    {
        reach = default;
        distance = double.MaxValue;
        bool found = false;
        foreach (var candidate in _reaches)
        {
            double d = candidate.DistanceTo(x, z);
            if (d <= candidate.HalfWidth && d < distance)
            {
                (reach, distance, found) = (candidate, d, true);
            }
        }

        return found;
    }
}
