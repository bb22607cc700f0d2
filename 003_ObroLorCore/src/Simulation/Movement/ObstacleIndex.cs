/*
 * Builds a uniform grid over settlement footprints, filing each under the cell of its centre, and
 * answers range queries from it without allocating. Build files the footprints with a counting
 * sort and keeps each bucket's start offset, so a bucket's footprints sit side by side in one
 * array. Query widens the cells it searches by the widest footprint's radius, since a footprint is
 * filed only under its centre. It then keeps each footprint whose bounding circle reaches within
 * range of the point. The index never changes after Build, and an empty input yields the shared
 * Empty instance.
 */
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// Answers which footprints stand near a point, for the movement and traversal rules.
///
/// A footprint is a circle or a rectangle, which is why this is a separate structure rather than
/// more circles in <see cref="TrunkIndex" />.
/// </summary>
public sealed class ObstacleIndex
{
    /// <summary>
    /// Metres along a bucket's side.
    /// </summary>
    public const double CellSize = 2;

    /// <summary>Compressed-sparse-row arrays: bucket starts and the footprints sorted by
    /// bucket, so a query allocates nothing.</summary>
    private readonly double _originX;
    private readonly double _originZ;
    private readonly int _cellsX;
    private readonly int _cellsZ;
    private readonly int[] _cellStarts;
    private readonly StructureObstacle[] _obstacles;

    /// <summary>
    /// Private, so an index is made only by Build or as Empty.
    /// </summary>
    private ObstacleIndex(
        double originX,
        double originZ,
        int cellsX,
        int cellsZ,
        int[] cellStarts,
        StructureObstacle[] obstacles,
        double maxRadius)
    {
        _originX = originX;
        _originZ = originZ;
        _cellsX = cellsX;
        _cellsZ = cellsZ;
        _cellStarts = cellStarts;
        _obstacles = obstacles;
        MaxRadius = maxRadius;
    }

    /// <summary>A placeholder with no footprints to answer from.</summary>
    public static ObstacleIndex Empty { get; } = new(0, 0, 1, 1, new int[2], [], 0);

    /// <summary>How many footprints the index holds.</summary>
    public int Count => _obstacles.Length;

    /// <summary>The widest bounding radius among the footprints, so a query reaches far enough to
    /// find anything a wide footprint could touch.</summary>
    public double MaxRadius { get; }

    /// <summary>
    /// The index over the given footprints.
    /// </summary>
    public static ObstacleIndex Build(IReadOnlyList<StructureObstacle> obstacles)
    {
        ArgumentNullException.ThrowIfNull(obstacles);

        if (obstacles.Count == 0)
        {
            // Every empty build returns the same Empty instance.
            return Empty;
        }

        var minX = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxZ = double.MinValue;
        var maxRadius = 0.0;

        // The grid spans the footprints' centres only; their extents are covered instead by
        // widening each query by MaxRadius.
        foreach (var obstacle in obstacles)
        {
            minX = Math.Min(minX, obstacle.Shape.X);
            minZ = Math.Min(minZ, obstacle.Shape.Z);
            maxX = Math.Max(maxX, obstacle.Shape.X);
            maxZ = Math.Max(maxZ, obstacle.Shape.Z);
            maxRadius = Math.Max(maxRadius, obstacle.Shape.BoundingRadius);
        }

        // Example: centres spanning x from 0 to 5 m give floor(5 / 2) + 1 = 3 columns; the + 1
        // keeps the grid at least one cell wide when every centre shares a coordinate.
        var cellsX = (int)Math.Floor((maxX - minX) / CellSize) + 1;
        var cellsZ = (int)Math.Floor((maxZ - minZ) / CellSize) + 1;
        // The array has one slot more than there are cells, so once the sums are taken, bucket b's
        // footprints run from buckets[b] up to buckets[b + 1].
        var buckets = new int[cellsX * cellsZ + 1];
        var bucketOf = new int[obstacles.Count];

        for (var index = 0; index < obstacles.Count; index++)
        {
            var col = (int)Math.Floor((obstacles[index].Shape.X - minX) / CellSize);
            var row = (int)Math.Floor((obstacles[index].Shape.Z - minZ) / CellSize);
            bucketOf[index] = row * cellsX + col;
            // Each count goes into the slot after its bucket, so the running sum below turns the
            // counts into start offsets.
            buckets[bucketOf[index] + 1]++;
        }

        for (var bucket = 1; bucket < buckets.Length; bucket++)
        {
            // Example: counts of [0, 2, 0, 1] become starts [0, 2, 2, 3], so bucket 0 holds
            // entries 0 and 1 and bucket 2 holds entry 2.
            buckets[bucket] += buckets[bucket - 1];
        }

        // A copy of the starts serves as each bucket's write cursor and leaves the starts intact
        // for queries; footprints keep their input order within a bucket.
        var fill = (int[])buckets.Clone();
        var sorted = new StructureObstacle[obstacles.Count];

        for (var index = 0; index < obstacles.Count; index++)
        {
            sorted[fill[bucketOf[index]]++] = obstacles[index];
        }

        return new ObstacleIndex(minX, minZ, cellsX, cellsZ, buckets, sorted, maxRadius);
    }

    /// <summary>
    /// Fills <paramref name="results" /> with every footprint whose bounding circle lies within
    /// <paramref name="range" /> of the point, and answers how many.
    /// </summary>
    public int Query(double x, double z, double range, Span<StructureObstacle> results)
    {
        if (_obstacles.Length == 0)
        {
            return 0;
        }

        // Reach one widest radius beyond `range`, so a big structure whose centre lies in a bucket
        // just outside it is still found.
        var reach = range + MaxRadius;

        // Cells are found relative to the grid's origin; a point off the grid is clamped to its
        // edges, and a point wholly beyond them leaves an empty range, so the loops never run.
        var minCol = (int)Math.Floor((x - reach - _originX) / CellSize);
        var maxCol = (int)Math.Floor((x + reach - _originX) / CellSize);
        var minRow = (int)Math.Floor((z - reach - _originZ) / CellSize);
        var maxRow = (int)Math.Floor((z + reach - _originZ) / CellSize);

        minCol = Math.Max(minCol, 0);
        maxCol = Math.Min(maxCol, _cellsX - 1);
        minRow = Math.Max(minRow, 0);
        maxRow = Math.Min(maxRow, _cellsZ - 1);

        var found = 0;

        for (var row = minRow; row <= maxRow; row++)
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                var bucket = row * _cellsX + col;
                var start = _cellStarts[bucket];
                var end = _cellStarts[bucket + 1];

                // Filling stops once results is full, so the count returned never exceeds its
                // length.
                for (var index = start; index < end && found < results.Length; index++)
                {
                    var shape = _obstacles[index].Shape;
                    var dx = shape.X - x;
                    var dz = shape.Z - z;
                    // A footprint is kept when its centre lies within range plus its own bounding
                    // radius, compared squared to avoid a square root.
                    var test = range + shape.BoundingRadius;

                    if (dx * dx + dz * dz <= test * test)
                    {
                        results[found++] = _obstacles[index];
                    }
                }
            }
        }

        return found;
    }
}
