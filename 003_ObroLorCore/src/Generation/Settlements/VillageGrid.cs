/*
 * Builds a square lattice of nodes around a centre, marks the nodes too near any obstacle as
 * blocked, and answers walking queries over the free ones. The blocked flags are set once in the
 * constructor and never change afterwards. The obstacle list is kept to test straight stretches in
 * IsClear. Points snap to nodes through NearestFreeNode. FloodFrom runs a breadth-first fill, and
 * IsReached reads its result. FindPath runs a uniform-cost search between snapped nodes, then Pull
 * straightens the node chain into corners only, keeping the original endpoints.
 */
namespace ObroLor.Core.Generation.Settlements;

using System;
using System.Collections.Generic;

using ObroLor.Core.Generation.Planning;

/// <summary>
/// The placement grid: a square lattice of nodes at a fixed spacing, each free or blocked, with
/// the 8-connected walking graph the streets are built on.
/// </summary>
/// <remarks>
/// Node-based rather than cell-based, so geometry is measured between node centres and every
/// quantity - plot size, lot spacing, road width - keeps honest units. Every node of the square
/// is materialised and blocked nodes are simply excluded from the graph.
/// </remarks>
internal sealed class VillageGrid
{
    /// <summary>
    /// Multiplier on Spacing for a diagonal step, the diagonal of a unit square.
    /// </summary>
    const double DiagonalFactor = 1.4142135623730951;

    // Eight neighbours, axial then diagonal.
    static readonly int[] NeighbourDx = new[] { 1, 0, -1, 0, 1, -1, -1, 1 };
    /// <summary>
    /// Entry n pairs with NeighbourDx[n]; the first four are axial and the last four diagonal,
    /// which Neighbours recognises by both offsets being non-zero.
    /// </summary>
    static readonly int[] NeighbourDz = new[] { 0, 1, 0, -1, 1, 1, -1, -1 };

    readonly IReadOnlyList<StructureObstacle> _obstacles;
    /// <summary>
    /// Indexed as j * NodesPerSide + i, so i = node % NodesPerSide and j = node / NodesPerSide
    /// everywhere below.
    /// </summary>
    readonly bool[] _blocked;

    public VillageGrid(PlanPoint centre, double halfSize, double spacing, IReadOnlyList<StructureObstacle> obstacles, double clearance)
    {
        _obstacles = obstacles;
        Spacing = spacing;
        Clearance = clearance;
        // The count is always odd, so one node sits on the centre. With halfSize 10 and spacing 3:
        // ceil(3.33) is 4, giving 9 nodes, and OriginX is centre.X - 12.
        NodesPerSide = (int)Math.Ceiling(halfSize / spacing) * 2 + 1;
        OriginX = centre.X - (NodesPerSide - 1) * spacing * 0.5;
        OriginZ = centre.Z - (NodesPerSide - 1) * spacing * 0.5;
        _blocked = new bool[NodesPerSide * NodesPerSide];

        // Each obstacle blocks the nodes closer to its footprint than the clearance.
        foreach (StructureObstacle obstacle in obstacles)
        {
            (double minX, double minZ, double maxX, double maxZ) = obstacle.Shape.Bounds();
            // Floor and ceil widen the index window so it holds every node that could lie within
            // clearance of the bounds, then the window is clamped to the grid. An obstacle wholly
            // off the grid gives an empty window and blocks nothing.
            int i0 = Math.Max(0, (int)Math.Floor((minX - clearance - OriginX) / spacing));
            int i1 = Math.Min(NodesPerSide - 1, (int)Math.Ceiling((maxX + clearance - OriginX) / spacing));
            int j0 = Math.Max(0, (int)Math.Floor((minZ - clearance - OriginZ) / spacing));
            int j1 = Math.Min(NodesPerSide - 1, (int)Math.Ceiling((maxZ + clearance - OriginZ) / spacing));
            for (int j = j0; j <= j1; j++)
            {
                for (int i = i0; i <= i1; i++)
                {
                    int node = j * NodesPerSide + i;
                    // A node already blocked by an earlier obstacle skips its distance test.
                    if (_blocked[node])
                    {
                        continue;
                    }

                    // Distance is negative inside a footprint, so covered nodes are always blocked
                    // when clearance is not negative. A node exactly at clearance stays free.
                    if (obstacle.Shape.Distance(X(i), Z(j)) < clearance)
                    {
                        _blocked[node] = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The unit every distance is measured in.
    /// </summary>
    public double Spacing { get; }

    /// <summary>
    /// The width a route must leave its obstacles.
    /// </summary>
    public double Clearance { get; }

    /// <summary>
    /// How many nodes the square carries each way.
    /// </summary>
    public int NodesPerSide { get; }

    /// <summary>
    /// World X of node (0, 0).
    /// </summary>
    public double OriginX { get; }

    /// <summary>
    /// World Z of node (0, 0), so the centre node lands on the centre.
    /// </summary>
    public double OriginZ { get; }

    /// <summary>
    /// World X of node column <paramref name="i" />.
    /// </summary>
    public double X(int i) => OriginX + i * Spacing;

    /// <summary>
    /// World Z of node row <paramref name="j" />.
    /// </summary>
    public double Z(int j) => OriginZ + j * Spacing;

    /// <summary>
    /// The index must be within the grid.
    /// </summary>
    public bool IsFree(int node) => !_blocked[node];

    /// <summary>
    /// The nearest free node to a point, for anchoring a structure or a road to the grid.
    /// </summary>
    public int NearestFreeNode(PlanPoint point)
    {
        // Search the nodes within a few steps, since blocked runs are short - a block's frontage.
        int centreI = (int)Math.Floor((point.X - OriginX) / Spacing + 0.5);
        // Adding 0.5 before flooring rounds to the nearest node, with halves going up. With
        // OriginX 0 and spacing 2, X = 3 gives 2, the node at X 4.
        int centreJ = (int)Math.Floor((point.Z - OriginZ) / Spacing + 0.5);
        int bestNode = -1;
        double bestDistance = double.MaxValue;
        // The search covers a 9 by 9 window of nodes, and the method returns -1 when none of them
        // is free. Every caller treats a negative result as no node.
        const int Radius = 4;
        for (int j = centreJ - Radius; j <= centreJ + Radius; j++)
        {
            for (int i = centreI - Radius; i <= centreI + Radius; i++)
            {
                if (i < 0 || j < 0 || i >= NodesPerSide || j >= NodesPerSide)
                {
                    continue;
                }

                int node = j * NodesPerSide + i;
                double distance = GenMath.Length(X(i) - point.X, Z(j) - point.Z);
                // The strict comparison keeps the first of equally near nodes in row-major scan
                // order.
                if (_blocked[node] || distance >= bestDistance)
                {
                    continue;
                }

                bestNode = node;
                bestDistance = distance;
            }
        }

        return bestNode;
    }

    /// <summary>
    /// Marks the nodes a walk from the given point can reach without passing a blocked one.
    /// </summary>
    public bool[] FloodFrom(PlanPoint start)
    {
        bool[] visited = new bool[_blocked.Length];
        int seed = NearestFreeNode(start);
        // With no free node near the start, the result marks nothing as reached.
        if (seed < 0)
        {
            return visited;
        }

        Queue<int> queue = new();
        // Nodes are marked when queued rather than when dequeued, so each is queued once.
        // Neighbours yields only free nodes, so only free nodes are ever marked.
        visited[seed] = true;
        queue.Enqueue(seed);
        while (queue.TryDequeue(out int node))
        {
            foreach (int neighbour in Neighbours(node))
            {
                if (!visited[neighbour])
                {
                    visited[neighbour] = true;
                    queue.Enqueue(neighbour);
                }
            }
        }

        return visited;
    }

    /// <summary>
    /// The flood must come from FloodFrom on this grid. The point snaps the same way the seed did,
    /// and a point with no free node nearby counts as unreached.
    /// </summary>
    public bool IsReached(bool[] flood, PlanPoint point)
    {
        int node = NearestFreeNode(point);
        return node >= 0 && flood[node];
    }

    /// <summary>
    /// The shortest walk between two points over the free nodes, as steering points: the start
    /// and end with only the corners between, since between corners each stretch is straight.
    /// </summary>
    public List<PlanPoint>? FindPath(PlanPoint from, PlanPoint to)
    {
        int start = NearestFreeNode(from);
        int goal = NearestFreeNode(to);
        // Null means either point has no free node nearby, or the goal lies in a part of the grid
        // the start cannot reach.
        if (start < 0 || goal < 0)
        {
            return null;
        }

        List<int>? path = Search(start, goal);
        if (path is null)
        {
            return null;
        }

        // The route begins and ends at the given points rather than at their snapped nodes.
        List<PlanPoint> steering = new(path.Count + 2) { from };
        foreach (int node in path)
        {
            steering.Add(new PlanPoint(X(node % NodesPerSide), Z(node / NodesPerSide)));
        }

        steering.Add(to);
        return Pull(steering);
    }

    /// <summary>
    /// Shortens a walk by letting each point connect straight to the furthest that can be seen
    /// from it rather than following every grid step.
    /// </summary>
    List<PlanPoint> Pull(List<PlanPoint> points)
    {
        List<PlanPoint> pulled = new() { points[0] };
        // The step from an anchor to the next point is taken without a clearance test, so each
        // pass advances at least one point. The loop therefore ends with the last point appended.
        int anchor = 0;
        while (anchor < points.Count - 1)
        {
            // From each anchor, take the furthest point that still connects to it straight.
            int next = anchor + 1;
            // The reach grows while the anchor has a clear straight line to the point after the
            // current pick, using the grid's own Clearance.
            while (next + 1 < points.Count && IsClear(points[anchor], points[next + 1], Clearance))
            {
                next++;
            }

            pulled.Add(points[next]);
            anchor = next;
        }

        return pulled;
    }

    /// <summary>Whether a segment keeps the clearance from every obstacle it runs near.</summary>
    public bool IsClear(PlanPoint a, PlanPoint b, double clearance)
    {
        // The segment's box is widened by clearance. An obstacle whose bounds miss it lies more
        // than clearance away on some axis, so the exact test is skipped for it.
        double minX = Math.Min(a.X, b.X) - clearance;
        double maxX = Math.Max(a.X, b.X) + clearance;
        double minZ = Math.Min(a.Z, b.Z) - clearance;
        double maxZ = Math.Max(a.Z, b.Z) + clearance;
        foreach (StructureObstacle obstacle in _obstacles)
        {
            (double oMinX, double oMinZ, double oMaxX, double oMaxZ) = obstacle.Shape.Bounds();
            if (oMaxX < minX || oMinX > maxX || oMaxZ < minZ || oMinZ > maxZ)
            {
                continue;
            }

            // A segment exactly clearance away passes.
            if (obstacle.Shape.DistanceToSegment(a.X, a.Z, b.X, b.Z) < clearance)
            {
                return false;
            }
        }

        return true;
    }

    List<int>? Search(int start, int goal)
    {
        // Dijkstra's search with no heuristic. Nodes are re-queued instead of updated in place,
        // and closed skips the stale copies.
        int count = _blocked.Length;
        double[] dist = new double[count];
        int[] from = new int[count];
        bool[] closed = new bool[count];
        Array.Fill(dist, double.MaxValue);
        Array.Fill(from, -1);
        PriorityQueue<int, (double, int)> open = new(Comparer<(double, int)>.Create(Compare));
        dist[start] = 0;
        open.Enqueue(start, (0, start));
        while (open.TryDequeue(out int node, out _))
        {
            if (closed[node])
            {
                continue;
            }

            closed[node] = true;
            // The goal is settled when it is first dequeued, so its distance is final and the path
            // is a shortest one.
            if (node == goal)
            {
                List<int> path = new();
                // The walk back ends at start, whose from entry is still -1.
                for (int at = goal; at >= 0; at = from[at])
                {
                    path.Add(at);
                }

                path.Reverse();
                return path;
            }

            foreach (int next in Neighbours(node))
            {
                int di = next % NodesPerSide - node % NodesPerSide;
                int dj = next / NodesPerSide - node / NodesPerSide;
                // With spacing 2, an axial step costs 2 and a diagonal about 2.83.
                double cost = di != 0 && dj != 0 ? Spacing * DiagonalFactor : Spacing;
                double candidate = dist[node] + cost;
                if (candidate < dist[next])
                {
                    dist[next] = candidate;
                    from[next] = node;
                    // A cheaper route adds a fresh queue entry; the older, dearer entry is dropped
                    // later by the closed check.
                    open.Enqueue(next, (candidate, next));
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Equal costs are broken by node index, so the search settles nodes in the same order on every
    /// run.
    /// </summary>
    static int Compare((double F, int Node) left, (double F, int Node) right)
    {
        int byCost = left.F.CompareTo(right.F);
        return byCost != 0 ? byCost : left.Node.CompareTo(right.Node);
    }

    // Free nodes only; diagonals also require both orthogonals free, so a walk never cuts a corner.
    IEnumerable<int> Neighbours(int node)
    {
        int i = node % NodesPerSide;
        int j = node / NodesPerSide;
        for (int n = 0; n < NeighbourDx.Length; n++)
        {
            int ni = i + NeighbourDx[n];
            int nj = j + NeighbourDz[n];
            if (ni < 0 || nj < 0 || ni >= NodesPerSide || nj >= NodesPerSide)
            {
                continue;
            }

            int next = nj * NodesPerSide + ni;
            if (_blocked[next])
            {
                continue;
            }

            // A diagonal is allowed only when both orthogonal nodes it passes between, (i + dx, j)
            // and (i, j + dz), are free.
            if (NeighbourDx[n] != 0 && NeighbourDz[n] != 0 && (_blocked[j * NodesPerSide + ni] || _blocked[nj * NodesPerSide + i]))
            {
                continue;
            }

            yield return next;
        }
    }
}
