/*
 * Works on polylines of plan points as plain 2D geometry. Smooth repeats Chaikin-style corner
 * cutting; each pass replaces every segment with its quarter and three-quarter points and keeps
 * the two ends. TryIntersect solves for both segment fractions using cross products.
 * CumulativeLength sums segment lengths into running distances along the line.
 */
namespace ObroLor.Core.Generation.Planning;

/// <summary>
/// Plane geometry on polylines of plan points.
/// </summary>
internal static class PathGeometry
{
    /// <summary>
    /// Rounds the corners of a polyline by corner cutting, keeping both ends.
    /// </summary>
    public static List<PlanPoint> Smooth(IReadOnlyList<PlanPoint> points, int passes)
    {
        var current = new List<PlanPoint>(points);

        // A line of two or fewer points is returned as an unchanged copy. Each pass turns n points
        // into 2n, so four points become 8 and then 16.
        for (var pass = 0; pass < passes && current.Count > 2; pass++)
        {
            var next = new List<PlanPoint>(current.Count * 2 + 1) { current[0] };

            for (var k = 0; k < current.Count - 1; k++)
            {
                var from = current[k];
                var to = current[k + 1];

                // For a segment from (0, 0) to (4, 0), these two lines add (1, 0) and then (3, 0).
                next.Add(new PlanPoint(0.75 * from.X + 0.25 * to.X, 0.75 * from.Z + 0.25 * to.Z));
                next.Add(new PlanPoint(0.25 * from.X + 0.75 * to.X, 0.25 * from.Z + 0.75 * to.Z));
            }

            next.Add(current[current.Count - 1]);
            current = next;
        }

        return current;
    }

    /// <summary>
    /// Whether the segments from <paramref name="a"/> to <paramref name="b"/> and
    /// from <paramref name="c"/> to <paramref name="d"/> cross, with the fraction
    /// along each at which they do. Each segment includes its start but not its end.
    /// </summary>
    public static bool TryIntersect(
        PlanPoint a,
        PlanPoint b,
        PlanPoint c,
        PlanPoint d,
        out double tAb,
        out double tCd)
    {
        var abX = b.X - a.X;
        var abZ = b.Z - a.Z;
        var cdX = d.X - c.X;
        var cdZ = d.Z - c.Z;
        // The cross product of the two directions. It is zero for parallel or collinear segments,
        // and for a segment of zero length, so those never count as crossing.
        var denominator = abX * cdZ - abZ * cdX;

        tAb = 0;
        tCd = 0;

        if (denominator == 0)
        {
            return false;
        }

        var acX = c.X - a.X;
        var acZ = c.Z - a.Z;

        tAb = (acX * cdZ - acZ * cdX) / denominator;
        tCd = (acX * abZ - acZ * abX) / denominator;

        // Half-open ranges: a crossing exactly at b or at d is rejected, so segments that meet end
        // to start are counted once.
        return tAb >= 0 && tAb < 1 && tCd >= 0 && tCd < 1;
    }

    /// <summary>
    /// The distance along the polyline from its first point to each point.
    /// </summary>
    public static double[] CumulativeLength(IReadOnlyList<PlanPoint> points)
    {
        var lengths = new double[points.Count];

        for (var k = 1; k < points.Count; k++)
        {
            // For points (0, 0), (3, 4), (3, 10), the result is 0, 5, 11.
            lengths[k] = lengths[k - 1] + points[k - 1].DistanceTo(points[k]);
        }

        return lengths;
    }
}
