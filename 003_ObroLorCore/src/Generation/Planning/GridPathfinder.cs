/*
 * Runs Dijkstra's search over the eight-connected coarse grid, starting from one node. The caller
 * supplies the cost of each step through StepCost. The search stops at the first node, other than
 * the start, that isTarget accepts and that is taken from the queue as settled. The route is then
 * rebuilt backwards through previous and returned as node indexes from start to target. The result
 * is a cheapest path only if StepCost never returns a negative value.
 */
namespace ObroLor.Core.Generation.Planning;

/// <summary>
/// Finds the shortest route from a grid node to the nearest target node, by
/// Dijkstra's algorithm over the eight neighbours of each node.
/// </summary>
internal static class GridPathfinder
{
    /// <summary>
    /// The offsets of the eight neighbours, going round the node.
    /// </summary>
    private static readonly int[] NeighbourDi = [1, 1, 0, -1, -1, -1, 0, 1];
    /// <summary>
    /// Paired by position with NeighbourDi: k = 1 gives (+1, +1), a diagonal, and k = 2 gives (0,
    /// +1).
    /// </summary>
    private static readonly int[] NeighbourDj = [0, 1, 1, 1, 0, -1, -1, -1];

    /// <summary>
    /// The cost of one step between neighbouring nodes.
    /// </summary>
    public delegate double StepCost(int from, int to, double stepLength);

    /// <summary>
    /// Walks from <paramref name="start"/> to the nearest node accepted by
    /// <paramref name="isTarget"/>.
    /// </summary>
    public static List<int> FindPath(
        CoarseGrid grid,
        int start,
        Func<int, bool> isTarget,
        StepCost stepCost)
    {
        var count = grid.Count;
        var distance = new double[count];
        var previous = new int[count];
        var complete = new bool[count];

        // MaxValue marks a node not reached yet. A previous of -1 marks where the walk back stops,
        // which is the start.
        Array.Fill(distance, double.MaxValue);
        Array.Fill(previous, -1);

        // The key carries the node index, so PriorityComparer can break ties between equal
        // distances.
        var queue = new PriorityQueue<int, (double Distance, int Index)>(
            PriorityComparer.Instance);

        distance[start] = 0;
        queue.Enqueue(start, (0, start));

        var reached = -1;

        // A node can be queued several times as its distance falls. Older, larger entries are
        // skipped by the complete check below.
        while (queue.TryDequeue(out var at, out _))
        {
            if (complete[at])
            {
                continue;
            }

            complete[at] = true;

            // The start never counts as the target, even when isTarget accepts it. A path
            // therefore always ends at a different node, and a start that is the only target leads
            // to the exception below.
            if (at != start && isTarget(at))
            {
                reached = at;
                break;
            }

            var i = grid.I(at);
            var j = grid.J(at);

            for (var k = 0; k < NeighbourDi.Length; k++)
            {
                var ni = i + NeighbourDi[k];
                var nj = j + NeighbourDj[k];

                // The check uses grid coordinates rather than the flat index, so a step off the
                // end of a row does not wrap onto the next row.
                if (ni < 0 || nj < 0 || ni >= grid.NodesPerSide || nj >= grid.NodesPerSide)
                {
                    continue;
                }

                var neighbour = grid.Index(ni, nj);

                if (complete[neighbour])
                {
                    continue;
                }

                // A diagonal step is longer than an orthogonal one.
                var stepLength = NeighbourDi[k] != 0 && NeighbourDj[k] != 0
                    ? grid.Spacing * Math.Sqrt(2.0)
                    : grid.Spacing;

                // With 8 m spacing, stepLength is 8 for a straight step and about 11.31 for a
                // diagonal one. StepCost decides how that length is weighted.
                var candidate = distance[at] + stepCost(at, neighbour, stepLength);

                if (candidate < distance[neighbour])
                {
                    distance[neighbour] = candidate;
                    previous[neighbour] = at;
                    queue.Enqueue(neighbour, (candidate, neighbour));
                }
            }
        }

        // Reached only when the queue empties before any target is settled.
        if (reached < 0)
        {
            throw new InvalidOperationException(
                "No path to a target exists; the grid has no target nodes.");
        }

        var path = new List<int>();

        // Follows previous from the target back to the start, whose previous is -1. Reverse then
        // puts the start first.
        for (var at = reached; at >= 0; at = previous[at])
        {
            path.Add(at);
        }

        path.Reverse();
        return path;
    }

    /// <summary>
    /// Ties are broken by the node, so the search does not depend on how the
    /// queue orders equal keys.
    /// </summary>
    private sealed class PriorityComparer : IComparer<(double Distance, int Index)>
    {
        public static readonly PriorityComparer Instance = new();

        public int Compare(
            (double Distance, int Index) x,
            (double Distance, int Index) y)
        {
            var distance = x.Distance.CompareTo(y.Distance);

            // Among equal distances the lower index comes first, so (5.0, 12) is dequeued before
            // (5.0, 40).
            return distance != 0 ? distance : x.Index.CompareTo(y.Index);
        }
    }
}
