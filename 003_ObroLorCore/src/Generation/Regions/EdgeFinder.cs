/*
 * Turns a region's sample heights into cliff and ledge faces, one per steep cell. At each cell the
 * corner gradient gives the uphill direction. Two bilinear walks follow it up and down until the
 * slope falls below SteepSlope. The height gap between where they stop is the face's rise. Faces
 * too low to matter, or whose top is below the cell's lowest level, are dropped. The rest become
 * segments across the cell, perpendicular to the slope. Samples past the region edge come from the
 * caller and are cached per node.
 */
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Regions;

/// <summary>
/// Finds the cliffs and ledges of a region from its sample heights. At every cell steep enough
/// the ground is followed both ways along its slope until it levels out, and a rise past the
/// walkable one becomes a short face across the cell, classed by its height. Samples outside
/// the region are read through the caller and cached.
/// </summary>
internal static class EdgeFinder
{
    /// <summary>
    /// Step of a walk along the slope, in cells.
    /// </summary>
    private const double MarchStep = 0.05;

    /// <summary>
    /// Distance ahead at which a walk measures the slope, in cells.
    /// </summary>
    private const double LookAhead = 0.5;

    /// <summary>
    /// The faces of a region: one per steep cell whose rise exceeds the walkable rise and whose
    /// top is not below the cell's lowest level.
    /// </summary>
    public static EdgeSegment[] Find(RegionCoord coord, float[] heights, float[] levels, EdgeRules rules, Func<double, double, double> heightAt)
    {
        // 65 sample nodes per side give 64×64 cells, so the loops stop at side − 1.
        const int side = RegionGrid.SampleCount;
        var edges = new List<EdgeSegment>();

        // Keyed by region-local node, so each outside node calls heightAt at most once per Find.
        var outside = new Dictionary<(long X, long Z), float>();
        for (var cellZ = 0; cellZ < side - 1; cellZ++)
        {
            for (var cellX = 0; cellX < side - 1; cellX++)
            {
                // The gradient points uphill, so the first walk climbs and the second descends.
                var gradient = Gradient(cellX, cellZ);
                var length = GenMath.Length(gradient.X, gradient.Z);
                if (length < rules.SteepSlope)
                {
                    continue;
                }

                var uphillX = gradient.X / length;
                var uphillZ = gradient.Z / length;
                var above = (float)March(cellX + 0.5, cellZ + 0.5, uphillX, uphillZ);
                var below = (float)March(cellX + 0.5, cellZ + 0.5, -uphillX, -uphillZ);
                var rise = above - below;
                if (rise <= rules.WalkableRise)
                {
                    continue;
                }

                // A face whose top lies below the cell's lowest level is skipped.
                if (above < FillLevel(cellX, cellZ))
                {
                    continue;
                }

                // Rotating the uphill direction a quarter turn lays the face along the contour.
                var perpX = -uphillZ;
                var perpZ = uphillX;
                // Stretches the segment until its larger component reaches the cell's edge.
                // Direction (1, 0) gives 0.5; a diagonal gives about 0.707, ending at the corners.
                var extend = 0.5 / Math.Max(Math.Abs(perpX), Math.Abs(perpZ));
                var centreX = cellX + 0.5;
                var centreZ = cellZ + 0.5;
                edges.Add(new EdgeSegment(
                    (float)(centreX - perpX * extend),
                    (float)(centreZ - perpZ * extend),
                    (float)(centreX + perpX * extend),
                    (float)(centreZ + perpZ * extend),
                    (float)uphillX,
                    (float)uphillZ,
                    above,
                    below,
                    rise <= rules.LedgeMax ? EdgeClass.Ledge : EdgeClass.Cliff));
            }
        }

        return edges.ToArray();

        // The lowest of the cell's four corner levels.
        double FillLevel(int cx, int cz) => Math.Min(Math.Min(levels[RegionData.SampleIndex(cx, cz)], levels[RegionData.SampleIndex(cx + 1, cz)]),
                Math.Min(levels[RegionData.SampleIndex(cx, cz + 1)], levels[RegionData.SampleIndex(cx + 1, cz + 1)]));

        double SampleNode(long x, long z)
        {
            // Nodes 0..64 on both axes come from the region's own array.
            if (x >= 0 && z >= 0 && x < side && z < side)
            {
                return heights[RegionData.SampleIndex((int)x, (int)z)];
            }

            if (!outside.TryGetValue((x, z), out var cached))
            {
                // Cast to float so outside heights match the precision of the stored ones.
                cached = (float)heightAt(coord.MinWorldX + x, coord.MinWorldZ + z);
                outside[(x, z)] = cached;
            }

            return cached;
        }

        (double X, double Z) Gradient(long cx, long cz)
        {
            var sw = SampleNode(cx, cz);
            var se = SampleNode(cx + 1, cz);
            var nw = SampleNode(cx, cz + 1);
            var ne = SampleNode(cx + 1, cz + 1);
            // Each component averages the two forward differences along that axis across the cell.
            return ((se - sw + (ne - nw)) * 0.5, (nw - sw + (ne - se)) * 0.5);
        }

        // Bilinear height between sample nodes, so a walk can stop between them.
        double Elevation(double x, double z)
        {
            // Floor keeps negative coordinates in the right cell when a walk leaves the region.
            var cx = (long)Math.Floor(x);
            var cz = (long)Math.Floor(z);
            var fx = x - cx;
            var fz = z - cz;
            var top = SampleNode(cx, cz) + ((SampleNode(cx + 1, cz) - SampleNode(cx, cz))) * fx;
            var bottom = SampleNode(cx, cz + 1) + ((SampleNode(cx + 1, cz + 1) - SampleNode(cx, cz + 1))) * fx;
            return top + (bottom - top) * fz;
        }

        double March(double x, double z, double dx, double dz)
        {
            var elevation = Elevation(x, z);
            // Steps of 0.05 cells up to FollowCells. If the slope never levels, the height at the
            // last step is returned; with FollowCells at most 0, the start height is returned.
            for (var step = 0.0; step < rules.FollowCells; step += MarchStep)
            {
                var atX = x + dx * step;
                var atZ = z + dz * step;
                elevation = Elevation(atX, atZ);
                // The slope is measured half a cell ahead and the walk stops at the first point
                // where it drops below SteepSlope.
                if (Math.Abs(Elevation(atX + dx * LookAhead, atZ + dz * LookAhead) - elevation) / LookAhead < rules.SteepSlope)
                {
                    break;
                }
            }

            return elevation;
        }
    }
}

/// <summary>
/// One face across a cell, in region local sample coordinates: its end points, its uphill
/// direction, the heights at its top and bottom and its class.
/// </summary>
public readonly record struct EdgeSegment(float X0, float Z0, float X1, float Z1, float UphillX, float UphillZ, float Top, float Bottom, EdgeClass Class)
{
    /// <summary>
    /// The height of the face.
    /// </summary>
    public float Rise => Top - Bottom;
}
