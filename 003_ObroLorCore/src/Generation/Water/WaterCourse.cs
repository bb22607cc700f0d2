/*
 * A straight stretch of water between two worldspace ends, with surface level, depth and half
 * width given at each end, plus its flow, whether it runs through a lake and whether it is a cut
 * stream. Courses are split into these stretches, one per pair of neighbouring vertices, by
 * AddPieces. Point queries go through Nearest, which projects onto the stretch's centre line.
 */
using System.Collections.Generic;

namespace ObroLor.Core.Generation.Water;

/// <summary>
/// A piece of water, worldspace, with whatever depth, width and level it has where it is.
///
/// <para>A freshly carved river is already shaped - banks, falls, pools and all - and those are this type too. Keeping one
/// shape means painting a course, serializing it, and deciding whether its walls belong in the world come from the same
/// thing rather than meaning three subtly different things.</para>
///
/// <para><b>Where its ends are is worldspace, which means it holds exact values rather than being made from them</b>:
/// the level and width along a course are made from fields that differ by world, and "exact" is what makes two builds of
/// the same seed the same file.</para>
/// </summary>
public readonly record struct WaterCourse(
    int Course,
    double AX, double AZ, double BX, double BZ,
    double SurfaceA, double SurfaceB,
    double DepthA, double DepthB,
    double HalfWidthA, double HalfWidthB,
    double Flow,
    bool InLake,
    /// <summary>A stream cut into the home's bank rather than a course the hydrology drew - it has no ends in stock.</summary>
    bool IsStream)
{
    /// <summary>
    /// Each positional value is held in an init property, so a `with` expression can replace one of
    /// them, as Waterscape.For does with Course, and keep the rest.
    /// </summary>
    public int Course { get; init; } = Course;
    public double AX { get; init; } = AX;
    public double AZ { get; init; } = AZ;
    public double BX { get; init; } = BX;
    public double BZ { get; init; } = BZ;
    public double SurfaceA { get; init; } = SurfaceA;
    public double SurfaceB { get; init; } = SurfaceB;
    public double DepthA { get; init; } = DepthA;
    public double DepthB { get; init; } = DepthB;
    public double HalfWidthA { get; init; } = HalfWidthA;
    public double HalfWidthB { get; init; } = HalfWidthB;
    public double Flow { get; init; } = Flow;
    public bool InLake { get; init; } = InLake;
    public bool IsStream { get; init; } = IsStream;

    /// <summary>How far this piece's center line is from a point, and where along it (0..1) that is.</summary>
    public (double Distance, double T) Nearest(double x, double z)
    {
        // Projects the point onto the line through A and B, with t as the fraction of the way from
        // A to B. For example, with A (0,0), B (10,0) and the point (15,3), the raw t is 150/100 =
        // 1.5 and clamps to 1, so the distance is measured to B: length(5,3), about 5.83.
        double ex = BX - AX;
        double ez = BZ - AZ;
        double l2 = ex * ex + ez * ez;
        // A stretch whose ends coincide has l2 of 0; it takes t = 0 and measures straight to A
        // instead of dividing by zero.
        double t = l2 > 0 ? GenMath.Clamp01(((x - AX) * ex + (z - AZ) * ez) / l2) : 0;
        return (GenMath.Length(x - (AX + ex * t), z - (AZ + ez * t)), t);
    }

    /// <summary>
    /// Used as the widest the water itself can reach from the centre line when a region decides
    /// which buckets a piece touches.
    /// </summary>
    public double MaxHalfWidth => System.Math.Max(HalfWidthA, HalfWidthB);

    /// <summary>The hydrology's course, broken at its authored vertices - the union of its spans is the same wet area.</summary>
    internal static void AddPieces(List<WaterCourse> pieces, int index, RiverCourse course, double originX, double originZ)
    {
        // A course of n vertices gives n - 1 pieces, and a course with fewer than two vertices
        // adds nothing. Every piece gets the same index, so they can be grouped back into their
        // course.
        for (int i = 0; i + 1 < course.Count; i++)
        {
            // Only X and Z are shifted by the origin, taking hydrology coordinates into the
            // region's worldspace; surface, depth and width are copied unchanged.
            pieces.Add(new WaterCourse(
                index,
                course.X(i) - originX, course.Z(i) - originZ, course.X(i + 1) - originX, course.Z(i + 1) - originZ,
                course.Surface(i), course.Surface(i + 1), course.Depth(i), course.Depth(i + 1),
                course.HalfWidth(i), course.HalfWidth(i + 1), course.Flow, course.ThroughLake, false));
        }
    }
}
