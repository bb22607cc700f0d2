/*
 * Tests a terrain's climbable faces, given as segments in the terrain's local frame, through two
 * queries built on one segment intersection. The step test asks whether the straight line between
 * two points crosses any face near it. The aiming test finds the first face a ray of capped length
 * meets, then walks on from the hit up the face until the slope eases, and reports that height as
 * the face's top. Both gather their candidate faces into a stack buffer of at most 256, centred on
 * the segment's midpoint.
 */
using ObroLor.Core.Generation.Regions;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// The terrain's climbable faces, questioned by walking and by aiming alike: does a step cross
/// one, and where does a ray first meet one.
/// </summary>
public static class EdgeQueries
{
    // Rise over run above which the ground past a hit still counts as part of the face.
    private const double DefaultSteepSlope = 1.25;

    // How far, in metres, the search for a face's top runs on past the hit.
    private const double TopSearch = 24.0;

    // The pitch of that search, in metres.
    private const double TopStep = 0.05;

    // How far ahead of each search point the slope is sampled, in metres.
    private const double TopLookAhead = 0.5;

    // The most faces one query gathers.
    private const int MaxEdgesPerQuery = 256;

    /// <summary>
    /// Whether a step from <paramref name="x"/>,<paramref name="z"/> to
    /// <paramref name="toX"/>,<paramref name="toZ"/> crosses a climbable face.
    /// </summary>
    public static bool CrossesEdge(IMovementTerrain terrain, double x, double z, double toX, double toZ)
    {
        ArgumentNullException.ThrowIfNull(terrain);

        var dx = toX - x;
        var dz = toZ - z;
        var length = Math.Sqrt(dx * dx + dz * dz);

        // A zero-length step crosses nothing, and the face query is skipped.
        if (length <= 0)
        {
            return false;
        }

        Span<EdgeSegment> nearby = stackalloc EdgeSegment[MaxEdgesPerQuery];
        // A circle around the step's midpoint, with a radius of half the step's length plus a
        // metre, reaches both ends of the step.
        var found = terrain.QueryEdges((x + toX) * 0.5, (z + toZ) * 0.5, length * 0.5 + 1, nearby);

        for (var index = 0; index < found; index++)
        {
            var edge = nearby[index];

            // along is measured in whole steps, so along <= 1 keeps only crossings between the
            // start and the target, and a face lying exactly at the target still counts.
            if (Intersect(x, z, dx, dz, edge, out var along) && along <= 1)
            {
                return true;
            }
        }

        return false;
    }

    // ---- aiming -----------------------------------------------------------

    /// <summary>
    /// Where a ray first strikes a climbable face within <paramref name="maxDistance" />, or
    /// <see langword="null" /> for a miss.
    /// </summary>
    /// <remarks>
    /// The hit's top is found by walking on from the hit in the climbing direction until the
    /// ground ahead is no steeper than <paramref name="steepSlope" />; if it never eases, the
    /// face's own top is kept.
    /// </remarks>
    public static EdgeHit? NearestEdge(
        IMovementTerrain terrain,
        double x,
        double z,
        double directionX,
        double directionZ,
        double maxDistance,
        double steepSlope = DefaultSteepSlope)
    {
        ArgumentNullException.ThrowIfNull(terrain);

        var magnitude = Math.Sqrt(directionX * directionX + directionZ * directionZ);

        // A zero direction or a reach that is not positive leaves no ray to cast.
        if (magnitude <= 0 || maxDistance <= 0)
        {
            return null;
        }

        // The ray is scaled to its full length, so the fraction Intersect returns maps straight to
        // a distance: a hit at 0.25 on a 20 m ray is 5 m away.
        var endX = directionX / magnitude * maxDistance;
        var endZ = directionZ / magnitude * maxDistance;

        // Gather the faces around the ray's midpoint, far enough to reach both of its ends.
        Span<EdgeSegment> nearby = stackalloc EdgeSegment[MaxEdgesPerQuery];
        var found = terrain.QueryEdges(x + endX * 0.5, z + endZ * 0.5, maxDistance * 0.5 + 1, nearby);

        var nearest = double.MaxValue;
        var closest = default(EdgeSegment);

        for (var index = 0; index < found; index++)
        {
            // The smallest fraction wins; because the comparison is strict, of two faces hit at
            // the same fraction the one listed first is kept.
            if (Intersect(x, z, endX, endZ, nearby[index], out var along)
                && along <= 1
                && along < nearest)
            {
                nearest = along;
                closest = nearby[index];
            }
        }

        // nearest stays at MaxValue only when no face was struck.
        if (nearest == double.MaxValue)
        {
            return null;
        }

        // Positive when the ray runs up the face, which is the side it is climbed from.
        var along2D = (directionX * closest.UphillX + directionZ * closest.UphillZ) / magnitude;

        // The point where the ray meets the face.
        var hitX = x + endX * nearest;
        var hitZ = z + endZ * nearest;

        double top = closest.Top;
        // The search always walks up the face: a ray running downhill is turned round, so the top
        // is sought on the uphill side of the hit.
        var towardX = (along2D > 0 ? directionX : -directionX) / magnitude;
        var towardZ = (along2D > 0 ? directionZ : -directionZ) / magnitude;

        var height = terrain.HeightAt(hitX, hitZ);

        // At a pitch of 0.05 m over 24 m, the search takes up to 480 samples and reads two heights
        // at each.
        for (var travelled = 0.0; travelled < TopSearch; travelled += TopStep)
        {
            var sampleX = hitX + towardX * travelled;
            var sampleZ = hitZ + towardZ * travelled;
            height = terrain.HeightAt(sampleX, sampleZ);

            // The slope between this point and one a look-ahead further on; where it eases below
            // the steep limit, the face has ended and this height is its top.
            var aheadX = sampleX + towardX * TopLookAhead;
            var aheadZ = sampleZ + towardZ * TopLookAhead;

            var rise = terrain.HeightAt(aheadX, aheadZ) - height;

            // With the default limit of 1.25 over the 0.5 m look-ahead, a change in height of less
            // than 0.625 m, up or down, ends the face.
            if (Math.Abs(rise) / TopLookAhead < steepSlope)
            {
                top = height;
                break;
            }
        }

        // Distance is the winning fraction times the full reach, Bottom and Class come straight
        // from the face, and Climbing records whether the ray ran uphill.
        return new EdgeHit(nearest * maxDistance, top, closest.Bottom, closest.Class, along2D > 0, closest);
    }

    /// <summary>Where the two segments cross; <paramref name="along" /> is the ray's fraction of its way.</summary>
    private static bool Intersect(
        double x,
        double z,
        double dx,
        double dz,
        EdgeSegment edge,
        out double along)
    {
        var ex = edge.X1 - edge.X0;
        var ez = edge.Z1 - edge.Z0;
        // A zero denominator means the ray and the face are parallel, including lying on one line,
        // and such a pair never counts as crossing.
        var denominator = dx * ez - dz * ex;

        along = 0;

        if (denominator == 0)
        {
            return false;
        }

        var fromX = edge.X0 - x;
        var fromZ = edge.Z0 - z;

        // Example: a ray from (0,0) along (10,0) against a face from (5,-1) to (5,1) gives a
        // denominator of 20, an along of 0.5 and an across of 0.5, a hit halfway along the ray at
        // the middle of the face.
        along = (fromX * ez - fromZ * ex) / denominator;

        var across = (fromX * dz - fromZ * dx) / denominator;
        // along has only a lower bound here, so callers cap it at 1 themselves; across must fall
        // on the face, both ends included.
        return along >= 0 && across >= 0 && across <= 1;
    }
}
