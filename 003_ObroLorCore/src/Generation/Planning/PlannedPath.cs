/*
 * Stores a route as its own array of points plus a half-width. Length sums the straight segments
 * between points. Nearest builds a PathQuery over every segment on each call, while
 * PathQuery.ForArea narrows the scan to a region. PointSpan gives PathQuery direct access to the
 * stored array within the assembly.
 */
using ObroLor.Core.Determinism;

namespace ObroLor.Core.Generation.Planning;

// A route the plan decided on. Used for the stream and the road alike.
//
// Points are listed in order, from the end the route starts at to the end it reaches. Consecutive
// points are joined by straight segments; curving the result is the terrain's business, not the
// plan's.
public sealed class PlannedPath
{
    private readonly PathPoint[] _points;

    public PlannedPath(IReadOnlyList<PathPoint> points, double halfWidth)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            // A route with one point has no direction.
            throw new ArgumentException("A path needs at least two points.", nameof(points));
        }

        // Copying into a private array means later changes to the caller's list cannot move the
        // route.
        _points = new PathPoint[points.Count];
        for (int i = 0; i < points.Count; i++) _points[i] = points[i];
        HalfWidth = halfWidth;
    }

    public IReadOnlyList<PathPoint> Points => _points;

    public double HalfWidth { get; }

    // Route length in metres, summed over the segments rather than counted in points.
    public double Length
    {
        get
        {
            double total = 0;
            // Starting at 1 adds the segment from point i-1 to point i on each step; for example
            // (0,0), (3,4), (3,10) gives 5 + 6 = 11.
            for (int i = 1; i < _points.Length; i++)
            {
                total += _points[i - 1].Position.DistanceTo(_points[i].Position);
            }
            return total;
        }
    }

    public PathHit Nearest(double x, double z) => PathQuery.ForAll(this).Nearest(x, z);

    internal ReadOnlySpan<PathPoint> PointSpan => _points;
}
