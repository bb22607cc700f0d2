/*
 * Finds the closest spot on a route to a given point by projecting the point onto each selected
 * segment. It reports the distance and the route height interpolated at that spot. A query holds
 * the path and a list of segment indices it may check. ForAll takes every segment and ForArea only
 * those near a rectangle. Nearest then scans just that list.
 */
namespace ObroLor.Core.Generation.Planning;

// Distance from a point to a PlannedPath, with the path's height at the nearest spot.
//
// ForArea exists so the terrain layer can ask about the few segments near an area instead of scanning
// every segment of every route for every column.
public sealed class PathQuery
{
    private readonly PlannedPath _path;
    /// <summary>
    /// Index i names the segment from point i to point i+1; both factories list indices in
    /// ascending order.
    /// </summary>
    private readonly int[] _segments;

    private PathQuery(PlannedPath path, int[] segments)
    {
        _path = path;
        _segments = segments;
    }

    public bool IsEmpty => _segments.Length == 0;

    public static PathQuery ForAll(PlannedPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // PlannedPath always holds at least two points, so this array has at least one segment.
        int[] all = new int[path.Points.Count - 1];
        for (int i = 0; i < all.Length; i++) all[i] = i;
        return new PathQuery(path, all);
    }

    // reach is how far out the caller's distance still matters. A segment whose bounding box, grown
    // by reach, misses the query square cannot be the nearest one to anything inside it.
    public static PathQuery ForArea(PlannedPath path, double minX, double minZ, double maxX, double maxZ, double reach)
    {
        ArgumentNullException.ThrowIfNull(path);
        ReadOnlySpan<PathPoint> points = path.PointSpan;
        List<int> matches = new List<int>();
        for (int i = 0; i < points.Length - 1; i++)
        {
            PathPoint a = points[i];
            PathPoint b = points[i + 1];
            double segMinX = Math.Min(a.X, b.X) - reach;
            double segMaxX = Math.Max(a.X, b.X) + reach;
            double segMinZ = Math.Min(a.Z, b.Z) - reach;
            double segMaxZ = Math.Max(a.Z, b.Z) + reach;
            // The box is rejected only when it lies wholly to one side, so a box that just touches
            // the query rectangle is kept.
            if (segMaxX < minX || segMinX > maxX || segMaxZ < minZ || segMinZ > maxZ) continue;
            matches.Add(i);
        }
        return new PathQuery(path, matches.ToArray());
    }

    public PathHit Nearest(double x, double z)
    {
        ReadOnlySpan<PathPoint> points = _path.PointSpan;
        double bestSquaredDistance = double.MaxValue;
        double height = 0;
        bool found = false;
        foreach (int index in _segments)
        {
            PathPoint a = points[index];
            PathPoint b = points[index + 1];

            double dx = b.X - a.X;
            double dz = b.Z - a.Z;
            double lengthSquared = dx * dx + dz * dz;
            // along is the projection as a fraction of the segment, clamped to 0..1 so the spot
            // stays on it; for a from (0,0), b at (10,0) and a query at (4,3), along is 0.4, the
            // offset is (0,3) and the distance is 3. A zero-length segment uses its start point.
            double along = lengthSquared > 0
                ? GenMath.Clamp01(((x - a.X) * dx + (z - a.Z) * dz) / lengthSquared)
                : 0;

            double offsetX = x - (a.X + dx * along);
            double offsetZ = z - (a.Z + dz * along);
            double squaredDistance = offsetX * offsetX + offsetZ * offsetZ;
            // Distances stay squared until the end, so the square root is taken only once. On a
            // tie the earlier segment is kept, so at a shared joint the lower-index segment's
            // height is used.
            if (squaredDistance >= bestSquaredDistance) continue;

            bestSquaredDistance = squaredDistance;
            height = GenMath.Lerp(a.Height, b.Height, along);
            found = true;
        }

        // This happens only with an empty segment list, which ForArea returns when nothing is near
        // the rectangle.
        if (!found) return PathHit.None;
        return new PathHit(Math.Sqrt(bestSquaredDistance), height, true);
    }
}
