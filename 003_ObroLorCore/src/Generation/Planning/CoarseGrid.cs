/*
 * Samples terrain height and forest density once, at construction, onto a square grid of nodes
 * spaced evenly from the origin. The results are kept in two flat arrays in row-major order, where
 * index = j * NodesPerSide + i. Index, I, J, X, Z and Point convert between a flat index, grid
 * coordinates and metres, and every other member is built on them. GridPathfinder walks nodes
 * through these same conversions. Relief and MeanHeight share one scan over a disc of nearby
 * nodes, and they only read heights that were already sampled.
 */
namespace ObroLor.Core.Generation.Planning;

/// <summary>
/// The registered terrain sampled onto a coarse grid.
/// </summary>
internal sealed class CoarseGrid
{
    /// <summary>
    /// Samples the terrain at a fixed spacing.
    /// 
    /// <para>
    /// Each grid node is sampled independently.
    /// </para>
    /// </summary>
    public CoarseGrid(NaturalTerrain terrain, double sizeInMetres, double spacing)
    {
        // Spacing has to be set before the loop, because X and Z read it. NodesPerSide has to be
        // set before Index is called.
        Spacing = spacing;
        SizeInMetres = sizeInMetres;

        // Both ends are kept, so the grid spans the whole tile.
        NodesPerSide = (int)(sizeInMetres / spacing) + 1;

        // Example: a size of 100 m with 8 m spacing gives 12 + 1 = 13 nodes per side and 169
        // nodes. The last node sits at 12 × 8 = 96 m. It lands exactly on SizeInMetres only when
        // the spacing divides the size.
        var count = NodesPerSide * NodesPerSide;
        Height = new double[count];
        Density = new double[count];

        // j is the outer loop, so the arrays are filled in index order, one row of constant z at a
        // time.
        for (var j = 0; j < NodesPerSide; j++)
        {
            for (var i = 0; i < NodesPerSide; i++)
            {
                var at = Index(i, j);
                var x = X(i);
                var z = Z(j);

                Height[at] = terrain.Height(x, z);
                Density[at] = terrain.ForestDensity(x, z);
            }
        }
    }

    /// <summary>
    /// The distance in metres between neighbouring nodes along x or along z.
    /// </summary>
    public double Spacing { get; }

    /// <summary>
    /// The extent of the grid, in metres.
    /// </summary>
    public double SizeInMetres { get; }

    /// <summary>Nodes per side, including the end at <see cref="SizeInMetres"/>.</summary>
    public int NodesPerSide { get; }

    /// <summary>
    /// Always equal to the length of Height and Density.
    /// </summary>
    public int Count => NodesPerSide * NodesPerSide;

    /// <summary>
    /// The terrain height at each node, by index.
    /// </summary>
    public double[] Height { get; }

    /// <summary>
    /// How dense the forest is at each node, by index.
    /// </summary>
    public double[] Density { get; }

    /// <summary>
    /// Row-major order. With 13 nodes per side, node (i 2, j 3) is at index 3 × 13 + 2 = 41. I(41)
    /// = 41 % 13 = 2 and J(41) = 41 / 13 = 3 recover it.
    /// </summary>
    public int Index(int i, int j) => j * NodesPerSide + i;

    public int I(int index) => index % NodesPerSide;

    public int J(int index) => index / NodesPerSide;

    /// <summary>
    /// Node 0 is at 0 m. With 8 m spacing, i = 2 lies at x = 16 m.
    /// </summary>
    public double X(int i) => i * Spacing;

    public double Z(int j) => j * Spacing;

    /// <summary>
    /// Gives the node's position in metres, not its grid coordinates.
    /// </summary>
    public PlanPoint Point(int index) => new(X(I(index)), Z(J(index)));

    /// <summary>
    /// Whether the node lies on the edge of the grid.
    /// </summary>
    public bool IsBoundary(int index)
    {
        var i = I(index);
        var j = J(index);
        var last = NodesPerSide - 1;

        // True for any node in the first or last row or column, corners included.
        return i == 0 || j == 0 || i == last || j == last;
    }

    /// <summary>
    /// How far this node is from the nearest bound, in metres.
    /// </summary>
    public double DistanceToBounds(int index)
    {
        // The node's position in metres is what is passed on, together with the tile size.
        var point = Point(index);

        return GenMath.DistanceToBounds(point.X, point.Z, SizeInMetres);
    }

    /// <summary>
    /// The unit outward normal of a node on a bound, toward the outside of the
    /// tile.
    /// 
    /// <para>
    /// An interior node has no outward normal and is rejected.
    /// </para>
    /// </summary>
    public (double X, double Z) OutwardNormal(int index)
    {
        var i = I(index);
        var j = J(index);
        var last = NodesPerSide - 1;

        // The checks run in this order, so a corner gets an x-axis normal: node (0, 0) returns
        // (-1, 0), never (0, -1).
        if (i == 0)
        {
            return (-1, 0);
        }

        if (i == last)
        {
            return (1, 0);
        }

        if (j == 0)
        {
            return (0, -1);
        }

        if (j == last)
        {
            return (0, 1);
        }

        throw new ArgumentException("The node is not on a bound.", nameof(index));
    }

    /// <summary>
    /// How much the ground relief this node can see varies, in metres - the
    /// height range over the nodes within the radius.
    /// </summary>
    public double Relief(int index, double radius)
    {
        // Throws away the mean and keeps only the highest minus the lowest height.
        return Range(Height, index, radius, out _);
    }

    /// <summary>
    /// The mean height over the nodes within the radius.
    /// </summary>
    public double MeanHeight(int index, double radius)
    {
        // Runs the same scan as Relief. A caller that wants both values scans the neighbourhood
        // twice.
        _ = Range(Height, index, radius, out var mean);

        return mean;
    }

    /// <summary>
    /// The mean forest density over the nodes within the radius.
    /// </summary>
    public double MeanDensity(int index, double radius)
    {
        _ = Range(Density, index, radius, out var mean);

        return mean;
    }

    /// <summary>
    /// The range and the mean of the values (heights or densities) over the nodes within the radius.
    /// </summary>
    private double Range(double[] values, int index, double radius, out double mean)
    {
        var i = I(index);
        var j = J(index);

        // Makes a square window that is later cut down to a disc. A radius of 20 m with 8 m
        // spacing gives a reach of 2, which is a 5 × 5 window.
        var reach = (int)Math.Floor(radius / Spacing);

        var lowest = double.MaxValue;
        var highest = double.MinValue;
        var sum = 0.0;
        var count = 0;

        // The window is clamped to the grid, so a node near an edge averages over fewer nodes.
        for (var n = Math.Max(0, j - reach); n <= Math.Min(NodesPerSide - 1, j + reach); n++)
        {
            for (var m = Math.Max(0, i - reach); m <= Math.Min(NodesPerSide - 1, i + reach); m++)
            {
                var dx = (m - i) * Spacing;
                var dz = (n - j) * Spacing;

                // Compares squared distances, so a node exactly at the radius is kept. With 8 m
                // spacing and a 20 m radius, offset (2, 2) gives 512 > 400 and is skipped, while
                // offset (2, 1) gives 320 and is kept.
                if (dx * dx + dz * dz > radius * radius)
                {
                    continue;
                }

                var at = values[Index(m, n)];

                lowest = Math.Min(lowest, at);
                highest = Math.Max(highest, at);
                sum += at;
                count++;
            }
        }

        // When the radius is at least zero, the node itself is always counted because its offset
        // is 0, so count is at least one.
        mean = sum / count;

        // Zero when only one node lies within the radius.
        return highest - lowest;
    }
}
