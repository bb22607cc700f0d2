/*
 * Computes and caches drainage over the terrain lattice. A per-node direction from DrainageOf is
 * the base for the downhill walks in Next, SinkLevel, FirstPit and Trace. Pits are flooded once
 * into Lake objects, and those lakes decide where water leaves a basin and at what level it
 * stands. Tile builds a RiverTile lazily: it collects nearby lakes, traces every qualifying source
 * towards a margin-padded box, counts how many sources use each edge, and shapes each edge
 * starting in the box into a RiverCourse. Every cache is a concurrent dictionary that is emptied
 * all at once when it reaches its cap, so results depend only on seed and position, never on what
 * was cached before.
 */
namespace ObroLor.Core.Generation.Water;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Noise;

/// <summary>
/// Turns the terrain into rivers and lakes.
///
/// It amounts to one rule. Every point of the terrain runs downhill to the
/// neighbour it falls to most steeply, or, where there is none, is a pit.
/// Below sea level a point belongs to the sea. A pit fills to its lowest rim
/// and water spills over that, and a river is traced downhill from a source:
/// a place drawn at random on ground that is high and wet enough.
///
/// A point is read at its lattice node, and drainage keeps one direction per
/// node, so the pits and the regions that drain to them are the same whatever
/// part of the world is asked for first.
///
/// Because drainage makes a node dependent on the terrain upstream of it
/// rather than on its neighbourhood alone, rivers are found one tile at a
/// time with a margin around it, and every source close enough to reach the
/// tile is traced. Heights, drainage, lakes and sink levels are cached per
/// node; tiles are cached whole.
/// </summary>
public sealed class Hydrology
{
    /// <summary>
    /// Taken from the generation context at construction and used as the first input of every hash
    /// and noise call, so each draw is fixed by seed and position.
    /// </summary>
    private readonly ulong _seed;
    private readonly WorldFields _fields;
    private readonly WaterDefinition _water;
    private readonly RiverRules _rivers;
    private readonly double _spacing;

    /// <summary>
    /// Per-node caches shared by all callers and threads; each is cleared wholesale once its count
    /// reaches the matching MaxCached constant, and entries are refilled on demand with identical
    /// values.
    /// </summary>
    private readonly ConcurrentDictionary<LatticeNode, double> _heights = new();
    private readonly ConcurrentDictionary<LatticeNode, sbyte> _drainage = new();
    private readonly ConcurrentDictionary<LatticeNode, Lake> _lakes = new();
    private readonly ConcurrentDictionary<LatticeNode, double> _sinks = new();
    /// <summary>
    /// Lazy values let concurrent requests for one tile share a single BuildTile run.
    /// </summary>
    private readonly ConcurrentDictionary<(long I, long J), Lazy<RiverTile>> _tiles = new();

    /// <summary>
    /// Cache caps: reaching one clears the whole cache rather than evicting single entries.
    /// </summary>
    private const int MaxCachedHeights = 524_288;
    private const int MaxCachedDrainage = 524_288;
    private const int MaxCachedLakes = 16_384;
    private const int MaxCachedSinks = 262_144;
    private const int MaxCachedTiles = 48;

    /// <summary>
    /// Drainage sentinels sit below every direction index 0 to 7, so a test for a negative value
    /// catches both pits and sea.
    /// </summary>
    private const sbyte Pit = -1;
    private const sbyte Sea = -2;

    /// <summary>
    /// FordPresence and FordPlace are draw indices for Draw, giving each node two independent
    /// values; FordFrom and FordSpan place a ford between 30% and 70% of an edge's length;
    /// SourceTaper is the fraction of a first edge over which depth ramps in.
    /// </summary>
    private const long FordPresence = 0;
    private const long FordPlace = 1;
    private const double FordFrom = 0.3;
    private const double FordSpan = 0.4;
    private const double SourceTaper = 0.5;

    /// <summary>
    /// Distinct salts keep the source draw, the two meander noises and the per-node draws from
    /// sharing a hash stream.
    /// </summary>
    private const ulong SourceSalt = HashChannels.RiverSource;
    private const ulong MeanderXSalt = HashChannels.RiverMeanderX;
    private const ulong MeanderZSalt = HashChannels.RiverMeanderZ;
    private const ulong DrawSalt = HashChannels.Fords;

    /// <summary>
    /// A diagonal step is √2 lattice spacings long, so ComputeDrainage divides its fall by this
    /// value to get a slope.
    /// </summary>
    private static readonly double Diagonal = Math.Sqrt(2.0);

    /// <summary>
    /// Throws on a null context or fields; the water and river rules and the lattice spacing are
    /// copied out once here.
    /// </summary>
    public Hydrology(GenerationContext context, WorldFields fields)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(fields);
        _seed = context.Seed;
        _fields = fields;
        _water = context.Definitions.Water;
        _rivers = _water.Rivers;
        _spacing = fields.LatticeSpacing;
    }

    public WaterDefinition Definition => _water;

    public double Spacing => _spacing;

    /// <summary>One tile's side, in field units, whatever the zoom.</summary>
    public double TileSize => _rivers.TileCells * _spacing;

    /// <summary>
    /// Reads the fourth item of the fields' fresh node tuple and caches it; when the cache is full
    /// it is emptied before this value is added.
    /// </summary>
    public double Height(LatticeNode node)
    {
        if (_heights.TryGetValue(node, out var cached))
            return cached;

        if (_heights.Count >= MaxCachedHeights)
            _heights.Clear();

        var height = _fields.NodeFresh(node.I, node.J).Item4;
        _heights.TryAdd(node, height);
        return height;
    }

    /// <summary>Sea level, which is where rivers reach and what lakes lie above.</summary>
    public bool IsSea(LatticeNode node) => Height(node) < 0;

    // -- drainage ------------------------------------------------------------

    /// <summary>The neighbour this node runs off to, or nothing at a pit or in the sea.</summary>
    public LatticeNode? Down(LatticeNode node)
    {
        // Both sentinels are negative, so pits and sea nodes both give null here.
        var direction = DrainageOf(node);
        return direction < 0 ? null : node.Neighbour(direction);
    }

    public bool IsPit(LatticeNode node) => DrainageOf(node) == Pit;

    /// <summary>
    /// Where water at this node goes next: its neighbour downhill, its lake's
    /// way off the rim, or nowhere if it reached the sea or a pit that drains
    /// to nothing.
    /// </summary>
    public LatticeNode? Next(LatticeNode node)
    {
        // Unlike Down, a pit passes water on to its lake's Outlet, which is null for a basin that
        // drains nowhere, so a walk along Next only ends at the sea or a terminal lake.
        return DrainageOf(node) switch
        {
            >= 0 and var direction => node.Neighbour(direction),
            Pit => LakeOf(node).Outlet,
            _ => null,
        };
    }

    // -- lakes ---------------------------------------------------------------

    /// <summary>The lake that the water stands in from a pit, found once and shared.</summary>
    public Lake LakeOf(LatticeNode pit)
    {
        // The first call for a pit runs Flood; afterwards the shared Lake is returned until the
        // lake cache is cleared.
        if (_lakes.TryGetValue(pit, out var cached))
            return cached;

        if (_lakes.Count >= MaxCachedLakes)
            _lakes.Clear();

        var lake = Flood(pit);
        _lakes.TryAdd(pit, lake);
        return lake;
    }

    /// <summary>
    /// The level of the water that this node finally drains to.
    ///
    /// A node's own height is no use for water draining through it: a pit
    /// fills right up to its rim, so a node that drains into a lake takes the
    /// level of that lake rather than its own height, and a node that drains
    /// into the sea takes sea level.
    /// </summary>
    public double SinkLevel(LatticeNode node)
    {
        // Walks down the drainage until it meets a cached node, the sea or a pit, then stores the
        // level it found for every node on the way, so each later query on that chain costs a
        // single lookup.
        if (_sinks.TryGetValue(node, out var cached))
            return cached;

        var path = new List<LatticeNode>();
        var cursor = node;
        double level;

        while (true)
        {
            // On a cache hit partway down, the cached level applies to the whole path gathered so
            // far; the hit node itself is not added again.
            if (_sinks.TryGetValue(cursor, out level))
                break;

            switch (DrainageOf(cursor))
            {
                case Sea:
                    level = 0;
                    path.Add(cursor);
                    break;

                case Pit:
                    // A lake that holds water stands at its level; one that
                    // does not is cut away below it by the river's carve.
                    var lake = LakeOf(cursor);
                    // Example: a lake at level 5 with a Carve of 0.5 gives 5 if it holds water and
                    // 4.5 if it does not.
                    level = lake.HoldsWater ? lake.Level : lake.Level - _rivers.Carve;
                    path.Add(cursor);
                    break;

                default:
                    path.Add(cursor);
                    cursor = cursor.Neighbour(DrainageOf(cursor));
                    continue;
            }

            break;
        }

        // The check uses the count the cache would have after adding this path, so the whole path
        // fits after a clear.
        if (_sinks.Count + path.Count >= MaxCachedSinks)
            _sinks.Clear();

        foreach (var step in path)
            _sinks.TryAdd(step, level);

        return level;
    }

    // -- the water surface ---------------------------------------------------

    /// <summary>
    /// The height at which the water at a point stands.
    ///
    /// Lower than the ground by what the water cuts into it, and floored at
    /// the level of the water it drains to, which keeps a channel from being
    /// cut below the lake or sea it runs into.
    /// </summary>
    public double SurfaceAt(LatticeNode node) =>
        Math.Max(Height(node) - _rivers.Carve, SinkLevel(node));

    /// <summary>The pit at the foot of a walk downhill from the node.</summary>
    public LatticeNode? FirstPit(LatticeNode node)
    {
        // Follows only the direct drainage, not lake outlets, so it stops at the first pit on the
        // way down.
        var cursor = node;

        while (true)
        {
            switch (DrainageOf(cursor))
            {
                case Pit:
                    return cursor;

                case Sea:
                    return null;

                default:
                    cursor = cursor.Neighbour(DrainageOf(cursor));
                    break;
            }
        }
    }

    // -- sources -------------------------------------------------------------

    /// <summary>Whether a river begins at this node.</summary>
    public bool IsSource(LatticeNode node) =>
        PassesSourceDraw(node) && IsHighWetLand(node);

    /// <summary>
    /// Breadth-first search upstream from every node in the closed box; it returns true as soon as
    /// any visited node is a source.
    /// </summary>
    public bool AnyRiverThrough(LatticeNode min, LatticeNode max)
    {
        // A river passes through the box if a source lies in it or upstream of
        // it, so the network is walked upstream from every node of the box, up
        // to the longest a river may be traced.
        var seen = new HashSet<LatticeNode>();
        var queue = new Queue<(LatticeNode Node, int Steps)>();

        for (var j = min.J; j <= max.J; j++)
        for (var i = min.I; i <= max.I; i++)
        {
            var node = new LatticeNode(i, j);
            seen.Add(node);
            queue.Enqueue((node, 0));
        }

        while (queue.TryDequeue(out var entry))
        {
            if (PassesSourceDraw(entry.Node) && IsHighWetLand(entry.Node))
                return true;

            // A node this many steps upstream is not expanded further, because Trace stops any
            // river once its length passes LengthCap.
            if (entry.Steps >= _rivers.LengthCap)
                continue;

            // Downhill is one way, so the nodes that could carry a river into
            // this one are the ones that fall into it: walk against it.
            for (var direction = 0; direction < 8; direction++)
            {
                var upstream = entry.Node.Neighbour(direction);

                // A neighbour is upstream only when its own steepest descent is this node, so
                // every node is reached along at most one path.
                if (seen.Contains(upstream) || Down(upstream) != entry.Node)
                    continue;

                seen.Add(upstream);
                queue.Enqueue((upstream, entry.Steps + 1));
            }
        }

        return false;
    }

    // -- tiles ---------------------------------------------------------------

    public (long I, long J) TileOf(LatticeNode node) =>
        (RegionFloor(node.I, _rivers.TileCells), RegionFloor(node.J, _rivers.TileCells));

    /// <summary>
    /// Example: with spacing 4, field x of -0.5 floors to node -1, which belongs to tile -1 rather
    /// than tile 0.
    /// </summary>
    public (long I, long J) TileAt(double fieldX, double fieldZ) =>
        TileOf(new LatticeNode((long)Math.Floor(fieldX / _spacing), (long)Math.Floor(fieldZ / _spacing)));

    /// <summary>
    /// The network near one tile, computed once and held until the cache is
    /// trimmed.
    ///
    /// Recomputing a dropped tile reproduces exactly the same rivers and
    /// lakes, because everything it is built from is a function of the seed
    /// and the position alone.
    /// </summary>
    public RiverTile Tile(long tileI, long tileJ)
    {
        // GetOrAdd may create more than one Lazy under a race, but every caller gets the stored
        // one, and ExecutionAndPublication runs BuildTile once for it.
        var tile = _tiles.GetOrAdd((tileI, tileJ), _ => new Lazy<RiverTile>(
            () => BuildTile(tileI, tileJ),
            LazyThreadSafetyMode.ExecutionAndPublication));

        // The value is taken before trimming, so the tile is returned even if Trim removes it from
        // the cache.
        var held = tile.Value;

        if (_tiles.Count > MaxCachedTiles)
            Trim(tileI, tileJ);

        return held;
    }

    internal bool HasTile(long tileI, long tileJ) => _tiles.ContainsKey((tileI, tileJ));

    /// <summary>
    /// Asks for a tile ahead of time, on a worker that nobody waits on.
    /// Asking for a tile that is already held or being computed costs a
    /// lookup.
    /// </summary>
    public void Request(long tileI, long tileJ)
    {
        // Nothing is queued for a tile that is already cached or being built; if two requests
        // race, the shared Lazy still builds it only once.
        if (_tiles.ContainsKey((tileI, tileJ)))
            return;

        ThreadPool.QueueUserWorkItem(_ => Tile(tileI, tileJ));
    }

    /// <summary>
    /// Floor division for negative values too. With size 16: 15 gives 0, -1 gives -((1+15)/16) =
    /// -1, -16 gives -1 and -17 gives -2.
    /// </summary>
    private static long RegionFloor(long value, long size) =>
        value >= 0 ? value / size : -((-value + size - 1) / size);

    /// <summary>
    /// Drops the tiles that are furthest from the one being asked for, which
    /// keeps those around the camera.
    /// </summary>
    private void Trim(long tileI, long tileJ)
    {
        // Sorted by Chebyshev distance from the requested tile, farthest first, so removing from
        // the front drops the most distant tiles and keeps the nearest 24.
        var keep = new List<(long I, long J)>(_tiles.Keys);

        keep.Sort((a, b) =>
        {
            var distanceA = Math.Max(Math.Abs(a.I - tileI), Math.Abs(a.J - tileJ));
            var distanceB = Math.Max(Math.Abs(b.I - tileI), Math.Abs(b.J - tileJ));
            return distanceB.CompareTo(distanceA);
        });

        // Enough is kept for the camera and for the tile ahead of it in every
        // direction; the rest are a row behind.
        for (var i = 0; i < keep.Count - 24; i++)
            _tiles.TryRemove(keep[i], out _);
    }

    // -- drainage ------------------------------------------------------------

    /// <summary>
    /// The direction a node runs off in: the neighbour with the steepest
    /// drop, where a diagonal step's drop is divided by its straight-line
    /// length. A node below sea level is sea, and one with no lower
    /// neighbour is a pit.
    /// </summary>
    private sbyte DrainageOf(LatticeNode node)
    {
        // Cached the same way as heights: on the first miss after the cache reaches its cap, the
        // whole cache is emptied.
        if (_drainage.TryGetValue(node, out var cached))
            return cached;

        if (_drainage.Count >= MaxCachedDrainage)
            _drainage.Clear();

        var direction = ComputeDrainage(node);
        _drainage.TryAdd(node, direction);
        return direction;
    }

    private sbyte ComputeDrainage(LatticeNode node)
    {
        var here = Height(node);

        // Sea is decided before the neighbours are looked at, so a node below zero never drains
        // into a lower neighbour.
        if (here < 0)
            return Sea;

        sbyte best = Pit;
        var bestSlope = 0.0;

        for (var direction = 0; direction < 8; direction++)
        {
            var fall = here - Height(node.Neighbour(direction));

            // Neighbours at the same height or higher never receive the water, so a flat area with
            // no lower neighbour is a pit.
            if (fall <= 0)
                continue;

            var slope = LatticeNode.IsDiagonal(direction) ? fall / Diagonal : fall;

            // The strict comparison keeps the lowest direction index on a tie. Example: from
            // height 10, a straight neighbour at 9 has slope 1 and a diagonal at 8.5 has slope
            // 1.5/√2 ≈ 1.06, so the diagonal wins.
            if (slope <= bestSlope)
                continue;

            bestSlope = slope;
            best = (sbyte)direction;
        }

        return best;
    }

    private Lake Flood(LatticeNode pit)
    {
        // outlet starts at the pit's height and holds the highest height taken in so far, which
        // becomes the lake's Level.
        var rules = _water.Lakes;
        var pitHeight = Height(pit);
        var outlet = pitHeight;

        // Flood outward from the pit in order of height, so that the first
        // node below the level reached so far that drains somewhere lower is
        // the way out of the lake. Ties are broken by position, which keeps
        // the lake the same whichever neighbour the search began at.
        var order = new List<LatticeNode> { pit };
        var seen = new HashSet<LatticeNode> { pit };
        var parent = new Dictionary<LatticeNode, LatticeNode>();
        // The priority is height, then J, then I, so nodes at equal height leave the queue in a
        // fixed positional order.
        var frontier = new PriorityQueue<LatticeNode, (double Height, long J, long I)>();

        // Each node is queued at most once; parent records the node that queued it, so the route
        // back to the pit can be rebuilt.
        void Push(LatticeNode from)
        {
            for (var direction = 0; direction < 8; direction++)
            {
                var next = from.Neighbour(direction);

                if (!seen.Add(next))
                    continue;

                parent[next] = from;
                frontier.Enqueue(next, (Height(next), next.J, next.I));
            }
        }

        Push(pit);

        LatticeNode? escape = null;

        while (frontier.TryDequeue(out var node, out var priority))
        {
            var height = priority.Height;

            // A pit has no lower neighbour, so the first node taken off the queue can never
            // escape. The first node found below the level reached so far, whose drainage leads
            // below the pit within twice the search radius, marks the rim that was crossed.
            if (height < outlet && DrainsLower(node, pitHeight, rules.MaxRadius * 2))
            {
                escape = node;
                break;
            }

            // Reaching the size or radius limit ends the flood with no escape, so the lake counts
            // as terminal and holds water.
            if (order.Count >= rules.MaxPoints || node.StepsTo(pit) > rules.MaxRadius)
                break;

            outlet = Math.Max(outlet, height);
            order.Add(node);
            Push(node);
        }

        // Members are sorted by node order, so the member list does not depend on the order of the
        // flood.
        order.Sort();

        // The route out runs from the pit over the lowest rim to the node the
        // lake spills into, so that a river leaving the lake has a course.
        var route = new List<LatticeNode>();

        if (escape.HasValue)
        {
            // The parent links lead from the escape back to the pit; reversing the list makes the
            // route run from the pit over the rim to the escape node.
            for (var step = escape.Value; ; step = parent[step])
            {
                route.Add(step);

                if (step == pit)
                    break;
            }

            route.Reverse();
        }
        else
        {
            route.Add(pit);
        }

        // A lake with an escape holds water only if its level stands at least MinDepth above the
        // pit; a terminal basin always holds water.
        return new Lake(
            pit,
            outlet,
            order,
            escape,
            holdsWater: !escape.HasValue || outlet - pitHeight >= rules.MinDepth,
            route);
    }

    /// <summary>
    /// Whether water following the drainage from this node reaches somewhere
    /// lower than the pit - the sea, or another pit lower down - within the
    /// given number of steps.
    /// </summary>
    private bool DrainsLower(LatticeNode node, double pitHeight, int steps)
    {
        // The walk uses direct drainage only. If the step limit runs out, the node reached is
        // compared with the pit's height.
        var cursor = node;

        for (var i = 0; i < steps; i++)
        {
            var direction = DrainageOf(cursor);

            if (direction == Sea)
                return true;

            if (direction == Pit)
                return Height(cursor) < pitHeight;

            cursor = cursor.Neighbour(direction);
        }

        return Height(cursor) < pitHeight;
    }

    // -- sources -------------------------------------------------------------

    private bool PassesSourceDraw(LatticeNode node) =>
        SeededHash.ToUnitDouble(SeededHash.Hash(_seed, node.I, node.J, SourceSalt)) < _rivers.SourceChance;

    /// <summary>
    /// Both thresholds are inclusive.
    /// </summary>
    private bool IsHighWetLand(LatticeNode node) =>
        Height(node) >= _rivers.SourceMinHeight
        && _fields.NodeMoisture(node.I, node.J) >= _rivers.SourceMinMoisture;

    // -- the tile ------------------------------------------------------------

    private RiverTile BuildTile(long tileI, long tileJ)
    {
        // The box is the tile grown by TileMargin on every side. Example: tile 2 with 16 cells and
        // a margin of 4 spans nodes 28 to 51.
        var cells = _rivers.TileCells;
        var margin = _rivers.TileMargin;

        var min = new LatticeNode(tileI * cells - margin, tileJ * cells - margin);
        var max = new LatticeNode(tileI * cells + cells - 1 + margin, tileJ * cells + cells - 1 + margin);

        // The lakes whose water could reach the box: every pit within a full
        // search radius of it whose lake touches the box.
        var lakes = new List<Lake>();
        // A lake touching the box can have its pit up to MaxRadius nodes outside the box, because
        // Flood stops beyond that radius; one node more is searched.
        var reach = _water.Lakes.MaxRadius + 1;

        for (var j = min.J - reach; j <= max.J + reach; j++)
        for (var i = min.I - reach; i <= max.I + reach; i++)
        {
            var node = new LatticeNode(i, j);

            if (DrainageOf(node) != Pit)
                continue;

            var lake = LakeOf(node);

            if (lake.Touches(min.I, min.J, max.I, max.J, margin: 0))
                lakes.Add(lake);
        }

        // Each source close enough to reach the box is traced downhill, and
        // every edge of the traced courses counts the sources it carries.
        var cap = _rivers.LengthCap;
        // counts holds how many traced sources cross each edge; farther holds the node after an
        // edge's end as the spline's outer control, and the first trace in scan order sets it.
        var counts = new Dictionary<(LatticeNode From, LatticeNode To), int>();
        var farther = new Dictionary<(LatticeNode From, LatticeNode To), LatticeNode>();
        var path = new List<LatticeNode>();
        var spent = new List<long>();
        // Shared across all traces of this tile, so a node that failed with some length left lets
        // later sources that arrive with no more length stop early.
        var dead = new Dictionary<LatticeNode, long>();
        var sources = 0;

        // Sources farther than LengthCap steps from the box cannot reach it, so only this enlarged
        // area is scanned.
        for (var j = min.J - cap; j <= max.J + cap; j++)
        for (var i = min.I - cap; i <= max.I + cap; i++)
        {
            var node = new LatticeNode(i, j);

            if (!PassesSourceDraw(node) || !IsHighWetLand(node))
                continue;

            if (!Trace(node, min, max, cap, path, spent, dead, this))
                continue;

            sources++;

            // Every consecutive pair on the cut path counts as one edge, including edges outside
            // the box; those are kept only to find upstream controls.
            for (var step = 0; step + 1 < path.Count; step++)
            {
                var edge = (From: path[step], To: path[step + 1]);
                counts[edge] = counts.GetValueOrDefault(edge) + 1;

                if (step + 2 < path.Count)
                    farther.TryAdd(edge, path[step + 2]);
            }
        }

        // Every edge that starts in the box, once, with the way the rest of
        // its network joins it. The order is decided by position rather than
        // by which source happened to be found first, so the same courses are
        // built whatever order the tiles around were asked for in.
        var edges = new List<((LatticeNode From, LatticeNode To) Edge, int Sources)>();
        var upstreamOf = new Dictionary<LatticeNode, (LatticeNode From, int Sources)>();

        // edges keeps only edges that start inside the box; upstreamOf is built from all edges, so
        // an edge at the box's edge still knows what feeds it.
        foreach (var (edge, sources_) in counts)
        {
            if (InBox(edge.From, min, max))
                edges.Add((edge, sources_));

            // The fullest way into each node: several edges lead into a node
            // where a tributary joins, and the one that carries the most water
            // is the course it continues on.
            if (!upstreamOf.TryGetValue(edge.To, out var wanted)
                || sources_ > wanted.Sources
                || (sources_ == wanted.Sources && edge.From.CompareTo(wanted.From) < 0))
            {
                upstreamOf[edge.To] = (edge.From, sources_);
            }
        }

        edges.Sort((a, b) =>
        {
            var from = a.Edge.From.CompareTo(b.Edge.From);
            return from != 0 ? from : a.Edge.To.CompareTo(b.Edge.To);
        });

        var rivers = new List<RiverCourse>(edges.Count);

        foreach (var (edge, sources_) in edges)
        {
            // The upstream control is the fullest edge into this edge's start, and the beyond
            // control is the node after its end; with no upstream, Course tapers the edge as a
            // river's first.
            LatticeNode? upstream = upstreamOf.TryGetValue(edge.From, out var carried)
                ? carried.From
                : null;

            LatticeNode? beyond = farther.TryGetValue(edge, out var next)
                ? next
                : null;

            rivers.Add(Course(edge.From, edge.To, sources_, upstream, beyond));
        }

        // Lakes ordered by their pit, so the order does not depend on which
        // lake the walk around the tile happened to meet first.
        lakes.Sort((a, b) => a.Pit.CompareTo(b.Pit));

        // sources counts only traces that reached the box.
        return new RiverTile(tileI, tileJ, min, max, rivers, lakes, sources);
    }

    private static bool InBox(LatticeNode node, LatticeNode min, LatticeNode max) =>
        node.I >= min.I && node.I <= max.I && node.J >= min.J && node.J <= max.J;

    /// <summary>How far a node is from a box, in the lattice's own steps.</summary>
    private static long StepsToBox(LatticeNode node, LatticeNode min, LatticeNode max)
    {
        // Chebyshev distance, 0 anywhere inside the closed box. Example: node (5, 20) and box
        // (10..15, 10..15) give max(5, 5) = 5.
        var dx = Math.Max(0L, Math.Max(min.I - node.I, node.I - max.I));
        var dz = Math.Max(0L, Math.Max(min.J - node.J, node.J - max.J));
        return Math.Max(dx, dz);
    }

    /// <summary>
    /// Traces a river downhill from a source, through the routes of the lakes
    /// it meets, until it can no longer reach the box within the length cap.
    ///
    /// When the course reaches the box, the path is cut two steps past the
    /// last node inside it and the trace counts. When it does not, every node
    /// on the way is recorded in <paramref name="dead"/> with the length that
    /// was left there, so that a later source reaching such a node with no
    /// more length left stops at once.
    /// </summary>
    private static bool Trace(
        LatticeNode source,
        LatticeNode min,
        LatticeNode max,
        int cap,
        List<LatticeNode> path,
        List<long> spent,
        Dictionary<LatticeNode, long> dead,
        Hydrology hydrology)
    {
        // path and spent are reused buffers cleared on every call; spent[i] is the length used
        // when path[i] was reached.
        path.Clear();
        spent.Clear();

        var reached = false;
        long length = 0;
        var cursor = source;

        while (true)
        {
            var distance = StepsToBox(cursor, min, max);

            // Stop where the box is out of reach, or where an earlier trace
            // that never reached the box passed with at least as much length
            // left.
            if (distance > cap - length
                || !reached && dead.TryGetValue(cursor, out var deadAt) && cap - length <= deadAt)
            {
                break;
            }

            path.Add(cursor);
            spent.Add(length);
            reached |= distance == 0;

            var downstream = hydrology.Next(cursor);

            // A null Next means the sea or a terminal lake, where the river ends.
            if (!downstream.HasValue)
                break;

            if (hydrology.IsPit(cursor))
            {
                // A river through a lake follows the lake's route over its rim,
                // which costs nothing of its length.
                var route = hydrology.LakeOf(cursor).Route;

                // Only the route's inner nodes are added; the pit is already on the path and the
                // escape node is reached next through Next.
                for (var step = 1; step + 1 < route.Count; step++)
                {
                    path.Add(route[step]);
                    spent.Add(length);
                    reached |= InBox(route[step], min, max);
                }
            }
            else
            {
                // Only steps taken along drainage add to length.
                length += cursor.StepsTo(downstream.Value);
            }

            if (length > cap)
                break;

            cursor = downstream.Value;
        }

        if (reached)
        {
            // The path is kept to just beyond the last node inside the box.
            var stop = path.Count - 1;

            while (stop > 0 && !InBox(path[stop], min, max))
                stop--;

            var through = Math.Min(path.Count - 1, stop + 2);
            path.RemoveRange(through + 1, path.Count - through - 1);

            return true;
        }

        // A failed trace records, for every node it passed, the most length any failed trace had
        // left there.
        for (var i = 0; i < path.Count; i++)
        {
            var remaining = cap - spent[i];

            if (!dead.TryGetValue(path[i], out var deadAt) || remaining > deadAt)
                dead[path[i]] = remaining;
        }

        return false;
    }

    /// <summary>
    /// The geometry of the channel along one edge of the network.
    ///
    /// The centre line is a Catmull-Rom spline through the edge's two nodes,
    /// with the node upstream of it and the node beyond it as its outer
    /// controls - or points extrapolated from the edge where there are none -
    /// and moved sideways by the meander noise. Depth, width and flow grow
    /// with the square root of the number of sources the edge carries.
    /// </summary>
    private RiverCourse Course(
        LatticeNode from,
        LatticeNode to,
        int sources,
        LatticeNode? upstream,
        LatticeNode? beyond)
    {
        var rules = _rivers;

        // An edge that is not the node's own step downhill is part of a lake's
        // route, and it lies under water when that lake holds any.
        var throughLake = Down(from) != to;
        // FirstLake walks on from the edge's start to the lake at the bottom of its drainage.
        var submerged = throughLake && FirstLake(from).HoldsWater;

        var (x0, z0) = upstream.HasValue
            ? Field(upstream.Value)
            : Extrapolate(from, to, backwards: true);

        var (x1, z1) = Field(from);
        var (x2, z2) = Field(to);

        // With no beyond node, the start node is mirrored through the end node, so the spline runs
        // straight out of the end.
        var (x3, z3) = beyond.HasValue
            ? Field(beyond.Value)
            : Extrapolate(to, from, backwards: true);

        var steps = Math.Max(1L, from.StepsTo(to));
        var diagonal = from.I != to.I && from.J != to.J;
        // Straight edges get SamplesPerCell per step and diagonals one and a half times that, plus
        // one for the end. Example: 8 per cell gives 9 samples for one straight step and 13 for
        // one diagonal step.
        var samples = rules.SamplesPerCell * (int)steps * (diagonal ? 3 : 2) / 2 + 1;

        var xs = new double[samples];
        var zs = new double[samples];

        for (var i = 0; i < samples; i++)
        {
            // t runs from 0 to 1, so the samples span the spline between from and to; the outer
            // controls only shape the curve.
            var (x, z) = CatmullRom((double)i / (samples - 1), x0, z0, x1, z1, x2, z2, x3, z3);
            var (dx, dz) = Meander(x, z);

            // xs holds the x coordinates and zs the z coordinates of the centre line after
            // the meander offset.
            xs[i] = x + dx;
            zs[i] = z + dz;
        }

        var incoming = new double[samples];

        // incoming[i] is the distance along the polyline up to sample i, and total is the edge's
        // full length.
        for (var i = 1; i < samples; i++)
            incoming[i] = incoming[i - 1] + GenMath.Length(xs[i] - xs[i - 1], zs[i] - zs[i - 1]);

        var total = incoming[samples - 1];
        // Example: Depth 1, DepthPerSource 0.5 and 4 sources give 1 + 0.5 × 2 = 2, capped by
        // MaxDepth.
        var rootSources = Math.Sqrt(sources);

        var maxDepth = Math.Min(rules.MaxDepth, rules.Depth + rules.DepthPerSource * rootSources);
        var halfWidth = Math.Min(rules.MaxHalfWidth, rules.HalfWidth + rules.HalfWidthPerSource * rootSources);
        var velocity = Math.Min(rules.MaxFlow, rules.Flow + rules.FlowPerSource * rootSources);

        // The water surface runs in a straight line from the level at the
        // upper node to the level at the lower one, and never stands above
        // the water it drains to. An edge through a lake starts at the level
        // of the water the lake drains to.
        var surface = throughLake ? SinkLevel(from) : SurfaceAt(from);
        // Taking the minimum keeps the level from rising along the edge.
        var downstream = Math.Min(SurfaceAt(to), surface);

        // Only a river's first edge out of ground tapers in from nothing.
        var tapered = !upstream.HasValue && !throughLake;

        // A ford is a shallow stretch drawn at random part way along an edge
        // that has a course beyond it and enough fall to hold the dip.
        var fordRules = _water.Fords;
        // fordDrop is how much shallower the ford is than the full channel; fordBelow is the fall
        // available across the edge.
        var fordDrop = maxDepth - fordRules.Depth;
        var fordBelow = surface - downstream;

        var fordPresent = !throughLake
            && beyond.HasValue
            && fordDrop > 0
            && Draw(from, FordPresence) < fordRules.Chance
            && fordBelow >= fordDrop + rules.MinDrop * total
            && total >= fordRules.Length + 4.0 * fordRules.Taper;

        var fordFrom = 0.0;
        var fordUpstream = 0.0;
        var fordDownstream = 0.0;
        var fordReach = 0.0;

        if (fordPresent)
        {
            // Example: a 20-unit edge with a draw of 0.5 puts the ford's centre at 20 × (0.3 +
            // 0.2) = 10.
            var fordAt = total * (FordFrom + FordSpan * Draw(from, FordPlace));

            fordUpstream = fordAt - fordRules.Length * 0.5;
            fordDownstream = fordAt + fordRules.Length * 0.5;
            fordFrom = fordUpstream - fordRules.Taper;
            fordReach = fordDownstream + fordRules.Taper;
        }

        var levels = new double[samples];
        var depths = new double[samples];
        var widths = new double[samples];
        var fords = new bool[samples];

        for (var i = 0; i < samples; i++)
        {
            var distance = incoming[i];
            // A zero-length edge uses ratio 0 to avoid dividing by zero.
            var ratio = total > 0 ? distance / total : 0.0;
            // On a tapered edge the argument reaches 1 halfway along, since SourceTaper is 0.5.
            var release = tapered ? GenMath.SmoothStep(ratio / SourceTaper) : 1.0;

            // The ford: a ramp up into it, a flat, and a ramp back down, with
            // the surface raised by the dip until it ramps back to the mouth.
            if (fordPresent)
            {
                // up rises over fordFrom to fordUpstream and down over fordDownstream to
                // fordReach; in the flat stretch up - down is 1, so the depth there is maxDepth -
                // fordDrop, the ford depth, and past fordReach it is maxDepth again.
                var up = GenMath.SmoothStep((distance - fordFrom) / (fordUpstream - fordFrom));
                var down = GenMath.SmoothStep((distance - fordDownstream) / (fordReach - fordDownstream));

                // Before the ramp, the level follows a line aimed fordDrop above the downstream
                // level; once up reaches 1 that drop is subtracted, so at ratio 1 the level equals
                // downstream.
                levels[i] = GenMath.Lerp(surface, downstream + fordDrop, ratio) - fordDrop * up;
                depths[i] = (maxDepth - fordDrop * (up - down)) * release;
                fords[i] = distance >= fordUpstream && distance <= fordDownstream;
            }
            else
            {
                levels[i] = GenMath.Lerp(surface, downstream, ratio);
                depths[i] = maxDepth * release;
            }

            // Narrower at the source, where there is less water, but never
            // below a quarter of the full width.
            widths[i] = halfWidth * Math.Max(release, 0.25);
        }

        // submerged marks a route edge through a lake that holds water.
        return new RiverCourse(from, to, sources, velocity, xs, zs, levels, depths, widths, fords, submerged);
    }

    /// <summary>
    /// The lake at the foot of a walk downhill from a node, or a dry,
    /// single-node lake at sea level where the walk ends in the sea.
    /// </summary>
    private Lake FirstLake(LatticeNode node)
    {
        // Walks direct drainage only until a pit or the sea.
        var cursor = node;

        while (true)
        {
            var direction = DrainageOf(cursor);

            if (direction < 0)
                break;

            cursor = cursor.Neighbour(direction);
        }

        // The dry sea lake has HoldsWater false, so an edge draining to the sea is never marked
        // submerged.
        return DrainageOf(cursor) == Pit ? LakeOf(cursor) : new Lake(cursor, 0, new[] { cursor }, null, false);
    }

    /// <summary>
    /// Lattice node (i, j) sits at (i × spacing, j × spacing).
    /// </summary>
    private (double X, double Z) Field(LatticeNode node) =>
        (node.I * (double)_spacing, node.J * (double)_spacing);

    /// <summary>
    /// An outer control point for an end that has no neighbour on one side:
    /// the other node mirrored through this one.
    /// </summary>
    private (double X, double Z) Extrapolate(LatticeNode at, LatticeNode other, bool backwards)
    {
        // With backwards set the result is the reflection of other through at. Example: at (1, 0)
        // and other (2, 0) give (0, 0).
        var (x1, z1) = Field(at);
        var (x2, z2) = Field(other);

        return backwards ? (2 * x1 - x2, 2 * z1 - z2) : (x2, z2);
    }

    /// <summary>The sideways offset the meander noise gives a point of a channel.</summary>
    private (double X, double Z) Meander(double x, double z) =>
        (_rivers.MeanderDistance * ValueNoise.Fractal(_seed, MeanderXSalt, _rivers.Meander, x, z),
         _rivers.MeanderDistance * ValueNoise.Fractal(_seed, MeanderZSalt, _rivers.Meander, x, z));

    /// <summary>A deterministic draw in [0, 1) for a node.</summary>
    private double Draw(LatticeNode node, long draw) =>
        SeededHash.ToUnitDouble(SeededHash.Hash(_seed, node.I, node.J, draw, DrawSalt));

    /// <summary>
    /// Blends the four controls with the first four weights that CoarseCell.Weights gives for t;
    /// the remaining outputs are discarded.
    /// </summary>
    private static (double X, double Z) CatmullRom(
        double t,
        double x0,
        double z0,
        double x1,
        double z1,
        double x2,
        double z2,
        double x3,
        double z3)
    {
        CoarseCell.Weights(t, out var w0, out var w1, out var w2, out var w3, out _, out _, out _, out _);

        return (w0 * x0 + w1 * x1 + w2 * x2 + w3 * x3, w0 * z0 + w1 * z1 + w2 * z2 + w3 * z3);
    }
}
