/*
 * Holds one river's course as parallel arrays indexed by point, running downstream, and works out
 * the course's bounding box, widest half-width and whether it has a ford once, in the constructor.
 * Near tests a box against those bounds padded by a reach, so callers can skip a distant course
 * before reading any point. Point accessors, Bed and Points then read the arrays by index. The
 * arrays are stored as given, not copied, so a caller that changes them later also changes the
 * course, and the cached bounds can stop matching it.
 */
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.World;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace ObroLor.Core.Generation.Water;

/// <summary>
/// One river's whole course: a polyline of points in downstream order, from the lattice node it
/// starts at to the node it ends at.
/// </summary>
///
/// <remarks>
/// The course's bounds are taken once when it is built, so a query can rule the whole course out
/// with <see cref="Near"/> before walking its points.
/// </remarks>
public sealed class RiverCourse
{
    private readonly double[] _x;

    private readonly double[] _z;

    private readonly double[] _surface;

    private readonly double[] _depth;

    private readonly double[] _halfWidth;

    private readonly bool[] _ford;

    /// <param name="x">World X of each polyline point, downstream order.</param>
    /// <param name="z">World Z of each polyline point, downstream order.</param>
    /// <param name="surface">World surface Y of each polyline point.</param>
    /// <param name="depth">Depth of the channel's deepest point under its surface, on each point.</param>
    /// <param name="halfWidth">Distance from centreline to bank on each point.</param>
    /// <param name="ford">Whether each point is a ford.</param>
    internal RiverCourse(LatticeNode from, LatticeNode to, int sources, double flow, double[] x, double[] z, double[] surface, double[] depth, double[] halfWidth, bool[] ford, bool throughLake)
    {
        From = from;
        To = to;
        Sources = sources;
        Flow = flow;
        _x = x;
        _z = z;
        _surface = surface;
        _depth = depth;
        _halfWidth = halfWidth;
        _ford = ford;
        ThroughLake = throughLake;

        var minX = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxZ = double.MinValue;
        // Starts at zero, so negative half-widths never make WidestHalfWidth negative.
        var widest = 0d;
        var hasFord = false;
        // Loops over x's length and indexes every other array the same way, so a shorter array
        // throws here. A course with no points keeps its bounds at MaxValue and MinValue, so Near
        // is false for it unless reach is extreme.
        for (var i = 0; i < x.Length; i++)
        {
            minX = Math.Min(minX, x[i]);
            minZ = Math.Min(minZ, z[i]);
            maxX = Math.Max(maxX, x[i]);
            maxZ = Math.Max(maxZ, z[i]);
            widest = Math.Max(widest, halfWidth[i]);
            hasFord |= ford[i];
        }

        MinX = minX;
        MinZ = minZ;
        MaxX = maxX;
        MaxZ = maxZ;
        WidestHalfWidth = widest;
        HasFord = hasFord;
    }

    public LatticeNode From { get; }

    public LatticeNode To { get; }

    /// <summary>How many river sources feed the course.</summary>
    public int Sources { get; }

    /// <summary>How much water the course carries.</summary>
    public double Flow { get; }

    /// <summary>Whether the course runs through a lake.</summary>
    public bool ThroughLake { get; }

    /// <summary>Whether any point of the course is a ford.</summary>
    public bool HasFord { get; }

    /// <summary>How many points the course runs through.</summary>
    public int Count => _x.Length;

    /// <summary>Extents the whole course stays within.</summary>
    public double MinX { get; }

    /// <summary>See <see cref="MinX"/>.</summary>
    public double MinZ { get; }

    /// <summary>See <see cref="MinX"/>.</summary>
    public double MaxX { get; }

    /// <summary>See <see cref="MinX"/>.</summary>
    public double MaxZ { get; }

    /// <summary>The widest any point of the course stands off its centreline.</summary>
    public double WidestHalfWidth { get; }

    public double X(int i) => _x[i];
    public double Z(int i) => _z[i];

    /// <summary>World surface Y of the water at this point.</summary>
    public double Surface(int i) => _surface[i];

    /// <summary>Depth of the channel under its surface at this point.</summary>
    public double Depth(int i) => _depth[i];

    /// <summary>The channel's bed at this point: its surface less its depth.</summary>
    public double Bed(int i) => _surface[i] - _depth[i];

    /// <summary>Distance from centreline to bank at this point.</summary>
    public double HalfWidth(int i) => _halfWidth[i];

    /// <summary>Whether this point is a ford.</summary>
    public bool IsFord(int i) => _ford[i];

    /// <summary>
    /// Whether a point within <paramref name="reach"/> of the box <paramref name="minX"/>,
    /// <paramref name="minZ"/>, <paramref name="maxX"/>, <paramref name="maxZ"/> can come into play at all — every query's first test, so a
    /// column far from every river pays four comparisons rather than a walk over the course.
    /// </summary>
    public bool Near(double minX, double minZ, double maxX, double maxZ, double reach) =>
        MaxX + reach >= minX && MinX - reach <= maxX && MaxZ + reach >= minZ && MinZ - reach <= maxZ;

    /// <summary>
    /// Every course point's centreline, in downstream order.
    /// </summary>
    public IEnumerable<(double X, double Z)> Points()
    {
        // The iterator is lazy, so it reads the arrays only when enumerated and sees their
        // contents at that time.
        for (var i = 0; i < _x.Length; i++)
        {
            yield return (_x[i], _z[i]);
        }
    }
}
