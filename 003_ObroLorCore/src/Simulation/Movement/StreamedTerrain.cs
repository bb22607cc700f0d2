/*
 * Answers movement queries about ground height, water, mud, tree trunks, built obstacles and water
 * edges over a store of streamed regions, all in metres local to a frame origin. Every point query
 * first runs Locate to split a frame-local position into a region offset from the origin plus a
 * position inside that region, then reads that region's data from the RegionStore. Range queries
 * instead walk every region overlapped by the query square, search in each region's own
 * coordinates and translate the hits back into the caller's frame. The root instance answers for
 * the default origin, and FrameAt wraps it in a Frame that fixes another origin and forwards every
 * call.
 */
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Streaming;
using ObroLor.Core.Trees;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// Movement terrain over a horizontally open region neighbourhood. Queries use frame-local
/// metres; callers anchor once and pass local coordinates instead of paying for a copy.
/// </summary>
public sealed class StreamedTerrain : IMovementTerrain
{
    /// <summary>
    /// Extra metres added to the range only when choosing which regions to scan for trunks, so a
    /// neighbouring region whose trunks may reach toward the query point is still visited; inside a
    /// region the slot search uses that region's own MaxTrunkRadius instead.
    /// </summary>
    private const double TrunkSearchMargin = 4.0;
    private readonly RegionStore _regions;
    /// <summary>
    /// One spatial index over every built obstacle, in the coordinates of the default-origin frame;
    /// QueryObstacles shifts positions into that frame and results back out of it.
    /// </summary>
    private readonly ObstacleIndex _obstacles;
    private readonly TreeChangeTable? _treeChanges;
    private readonly double _slotSize;
    /// <summary>
    /// Tree slots along one region edge; a slot's flat index is slotJ * _slotsPerEdge + slotI.
    /// </summary>
    private readonly int _slotsPerEdge;
    /// <summary>
    /// Extent of the obstacle frame, used by QueryObstacles to reject positions that no obstacle
    /// can reach.
    /// </summary>
    private readonly double _tileSize;

    public StreamedTerrain(RegionStore regions, IReadOnlyList<StructureObstacle> obstacles,
        double tileSizeInMetres, double treeSlotSize, TreeChangeTable? treeChanges = null,
        double wadingDepth = 0.5)
    {
        WadingDepth = wadingDepth;
        ArgumentNullException.ThrowIfNull(regions);
        ArgumentNullException.ThrowIfNull(obstacles);
        _regions = regions;
        _obstacles = ObstacleIndex.Build(obstacles);
        _tileSize = tileSizeInMetres;
        _slotSize = treeSlotSize;
        // Rounded rather than truncated, so a region size that is a whole number of slots still
        // gives the full count when the division lands a hair below it.
        _slotsPerEdge = (int)Math.Round(RegionCoord.SizeInMetres / treeSlotSize);
        _treeChanges = treeChanges;
    }

    /// <summary>Build from a generator: its map plus its placed obstacles.</summary>
    public static StreamedTerrain Of(RegionStore regions, WorldGenerator world, TreeChangeTable? treeChanges = null)
    {
        ArgumentNullException.ThrowIfNull(regions);
        ArgumentNullException.ThrowIfNull(world);
        return new StreamedTerrain(regions, world.Obstacles, world.TileSizeInMetres,
            world.Context.Definitions.TreeSlots.TreeSlotSize, treeChanges,
            world.Context.Definitions.Water.WadingDepth);
    }

    /// <summary>Build from a whole graph slice as a fully loaded neighbourhood.</summary>
    public static StreamedTerrain OfSlice(GeneratedSlice slice, TreeChangeTable? treeChanges = null)
    {
        ArgumentNullException.ThrowIfNull(slice);
        // Every generated region of the slice is added before any query, so the store holds the
        // whole slice as one neighbourhood.
        var regions = new RegionStore(slice.Generator, workers: -1);
        foreach (var generated in slice.GeneratedRegions)
        {
            regions.Add(generated);
        }
        return Of(regions, slice.Generator, treeChanges);
    }

    public RegionCoord Origin => default;

    public RegionStore Regions => _regions;

    public int ObstacleCount => _obstacles.Count;

    /// <inheritdoc />
    public IMovementTerrain FrameAt(RegionCoord origin)
        => origin == default ? this : new Frame(this, origin);

    public double HeightAt(double x, double z) => HeightAt(default, x, z);

    public bool IsWadeable(double x, double z) => IsWadeable(default, x, z);

    public bool IsMud(double x, double z) => IsMud(default, x, z);

    public int QueryTrunks(double x, double z, double range, Span<TrunkCircle> results)
        => QueryTrunks(default, x, z, range, results);

    public int QueryObstacles(double x, double z, double range, Span<StructureObstacle> results)
        => QueryObstacles(default, x, z, range, results);

    /// <summary>
    /// Deepest water, in metres, that still counts as wadeable; a stream bed is wadeable whatever
    /// its depth.
    /// </summary>
    public double WadingDepth { get; }

    public double WaterDepth(double x, double z) => WaterDepth(default, x, z);

    public double WaterLevel(double x, double z) => WaterLevel(default, x, z);

    public (double FlowX, double FlowZ) Current(double x, double z) => Current(default, x, z);

    public int QueryEdges(double x, double z, double range, Span<EdgeSegment> results)
        => QueryEdges(default, x, z, range, results);

    /// <inheritdoc />
    public EdgeHit? NearestEdge(double x, double z, double directionX, double directionZ, double maxDistance)
        => EdgeQueries.NearestEdge(this, x, z, directionX, directionZ, maxDistance, 1.25);

    /// <summary>The addressed tree's committed record, regardless of whether it is felled.</summary>
    public bool TryGetTree(TreeId id, out TreeRecord tree)
        => _regions.Get(id.Region).Data.TryGetTree(id.Slot, out tree);

    private double HeightAt(RegionCoord origin, double x, double z)
    {
        var (region, localX, localZ) = Locate(origin, x, z);
        return _regions.Get(region).Data.SampleHeight(localX, localZ);
    }

    private bool IsWadeable(RegionCoord origin, double x, double z)
    {
        var (region, localX, localZ) = Locate(origin, x, z);
        var cells = SurfaceMap.CellsPerEdge;
        // Rounds to the nearest surface cell (floor of the value plus a half) and clamps to
        // 0..CellsPerEdge inclusive; for example a position 2.6 cells in reads cell 3, and a
        // negative one reads cell 0.
        var cellI = (int)Math.Clamp(Math.Floor(localX / SurfaceMap.CellSize + 0.5), 0, cells);
        var cellJ = (int)Math.Clamp(Math.Floor(localZ / SurfaceMap.CellSize + 0.5), 0, cells);
        var data = _regions.Get(region).Data;
        // A stream bed is wadeable however deep the sampled water is there, so the depth test
        // below never applies to it.
        if (data.GetSurface(cellI, cellJ) == SurfaceType.StreamBed)
        {
            return true;
        }
        var depth = data.SampleWaterDepth(localX, localZ);
        // Otherwise some water must be present and no deeper than WadingDepth: dry ground (depth
        // 0) and deeper water both count as not wadeable.
        return depth > 0.0 && depth <= WadingDepth;
    }

    private bool IsMud(RegionCoord origin, double x, double z)
    {
        var (region, localX, localZ) = Locate(origin, x, z);
        var cells = SurfaceMap.CellsPerEdge;
        var cellI = (int)Math.Clamp(Math.Floor(localX / SurfaceMap.CellSize + 0.5), 0, cells);
        var cellJ = (int)Math.Clamp(Math.Floor(localZ / SurfaceMap.CellSize + 0.5), 0, cells);
        return _regions.Get(region).Data.GetSurface(cellI, cellJ) == SurfaceType.Mud;
    }

    private double WaterDepth(RegionCoord origin, double x, double z)
    {
        var (region, localX, localZ) = Locate(origin, x, z);
        return _regions.Get(region).Data.SampleWaterDepth(localX, localZ);
    }

    private double WaterLevel(RegionCoord origin, double x, double z)
    {
        var (region, localX, localZ) = Locate(origin, x, z);
        return _regions.Get(region).Data.SampleWaterLevel(localX, localZ);
    }

    private (double X, double Z) Current(RegionCoord origin, double x, double z)
    {
        var (region, localX, localZ) = Locate(origin, x, z);
        var data = _regions.Get(region).Data;
        // Dry ground carries no current, so the depth gates it.
        if (data.SampleWaterDepth(localX, localZ) <= 0.0
            || !data.Water.TryGetReach(localX, localZ, out var reach, out _))
        {
            return (0.0, 0.0);
        }
        // The current runs along the reach from A to B at the reach's Flow: for A (0,0), B (3,4)
        // and Flow 2 the unit direction is (0.6, 0.8), giving (1.2, 1.6).
        var dx = reach.BX - reach.AX;
        var dz = reach.BZ - reach.AZ;
        var length = Math.Sqrt(dx * dx + dz * dz);
        // A reach whose two ends coincide has no direction, so it gives no current rather than
        // dividing by zero.
        return length > 0.0 ? (dx / length * reach.Flow, dz / length * reach.Flow) : (0.0, 0.0);
    }

    private int QueryEdges(RegionCoord origin, double x, double z, double range, Span<EdgeSegment> results)
    {
        var tile = RegionCoord.SizeInMetres;
        // Region offsets from the origin covered by the query square; taking a 100 m region for
        // illustration, x = 90 with range 20 spans offsets 0 and 1.
        var minTileX = (long)Math.Floor((x - range) / tile);
        var maxTileX = (long)Math.Floor((x + range) / tile);
        var minTileZ = (long)Math.Floor((z - range) / tile);
        var maxTileZ = (long)Math.Floor((z + range) / tile);
        // Scratch for the edge indices EdgesNear finds, reused for each region in turn.
        Span<int> ids = stackalloc int[64];
        var written = 0;
        for (var tileZ = minTileZ; tileZ <= maxTileZ; tileZ++)
        {
            for (var tileX = minTileX; tileX <= maxTileX; tileX++)
            {
                // Regions are addressed relative to the frame origin, so the same loop serves
                // every frame.
                var data = _regions.Get(new RegionCoord(origin.X + tileX, origin.Z + tileZ)).Data;
                var edges = data.Water.Edges;
                if (edges.Count == 0)
                {
                    continue;
                }
                // Stored local to the baking region; translate into the querier's local frame.
                var dX = (float)(tileX * tile);
                var dZ = (float)(tileZ * tile);
                // The query point is moved into the region's local frame for the search, and each
                // found edge is moved back out by the same offset.
                var count = data.Water.EdgesNear(x - tileX * tile, z - tileZ * tile, range, ids);
                // Once results is full, further edges are dropped; the return value is the number
                // written and never exceeds results.Length.
                for (var i = 0; i < count && written < results.Length; i++)
                {
                    var edge = edges[ids[i]];
                    results[written++] = edge with
                    {
                        X0 = edge.X0 + dX,
                        Z0 = edge.Z0 + dZ,
                        X1 = edge.X1 + dX,
                        Z1 = edge.Z1 + dZ,
                    };
                }
            }
        }
        return written;
    }

    private int QueryTrunks(RegionCoord origin, double x, double z, double range, Span<TrunkCircle> results)
    {
        var tile = RegionCoord.SizeInMetres;
        var search = range + TrunkSearchMargin;
        var minTileX = (long)Math.Floor((x - search) / tile);
        var maxTileX = (long)Math.Floor((x + search) / tile);
        var minTileZ = (long)Math.Floor((z - search) / tile);
        var maxTileZ = (long)Math.Floor((z + search) / tile);
        var written = 0;
        for (var tileZ = minTileZ; tileZ <= maxTileZ; tileZ++)
        {
            for (var tileX = minTileX; tileX <= maxTileX; tileX++)
            {
                var data = _regions.Get(new RegionCoord(origin.X + tileX, origin.Z + tileZ)).Data;
                if (data.Trees.Count == 0)
                {
                    continue;
                }
                // Translate the querier's position into this region's local frame once, instead
                // of recomputing world coordinates for every slot pair.
                var localX = x - tileX * tile;
                var localZ = z - tileZ * tile;
                // The slot search reaches range plus the largest trunk radius in this region, so a
                // trunk whose centre lies beyond range but whose side reaches into it is still
                // listed.
                var slotReach = range + data.MaxTrunkRadius;
                var slotMaxI = _slotsPerEdge - 1;
                // Lower bounds clamp to 0 but upper bounds to -1, so a search square lying wholly
                // before this region gives an upper bound of -1 and the loop runs zero times; with
                // slot size 2, localX 10 and slotReach 3, slots 3 to 6 are scanned.
                var minSlotI = (int)Math.Clamp(Math.Floor((localX - slotReach) / _slotSize), 0, slotMaxI);
                var maxSlotI = (int)Math.Clamp(Math.Floor((localX + slotReach) / _slotSize), -1, slotMaxI);
                var minSlotJ = (int)Math.Clamp(Math.Floor((localZ - slotReach) / _slotSize), 0, slotMaxI);
                var maxSlotJ = (int)Math.Clamp(Math.Floor((localZ + slotReach) / _slotSize), -1, slotMaxI);
                for (var slotJ = minSlotJ; slotJ <= maxSlotJ; slotJ++)
                {
                    // No distance test is made here: every live tree in the slot rectangle is
                    // written, until results is full.
                    for (var slotI = minSlotI; slotI <= maxSlotI && written < results.Length; slotI++)
                    {
                        if (!data.TryGetTree(slotJ * _slotsPerEdge + slotI, out var tree))
                        {
                            continue;
                        }
                        // A tree the player has since chopped down is no longer an obstacle.
                        if (_treeChanges is not null && _treeChanges.IsFelled(tree.Id))
                        {
                            continue;
                        }
                        // Trunk centres go back to the caller's frame by adding the region's
                        // offset to the region-local position.
                        results[written++] = new TrunkCircle(
                            tileX * tile + tree.LocalX,
                            tileZ * tile + tree.LocalZ,
                            tree.TrunkRadius,
                            tree.Id);
                    }
                }
            }
        }
        return written;
    }

    private int QueryObstacles(RegionCoord origin, double x, double z, double range, Span<StructureObstacle> results)
    {
        if (_obstacles.Count == 0)
        {
            return 0;
        }
        // The caller's position is shifted by the frame origin's offset in metres into the frame
        // the obstacle index uses.
        var minX = origin.X * RegionCoord.SizeInMetres;
        var minZ = origin.Z * RegionCoord.SizeInMetres;
        var localX = minX + x;
        var localZ = minZ + z;
        // A position farther than range plus the largest obstacle radius outside the 0.._tileSize
        // square cannot touch any obstacle, so it returns at once.
        var margin = range + _obstacles.MaxRadius;
        if (localX < -margin || localZ < -margin || localX > _tileSize + margin || localZ > _tileSize + margin)
        {
            return 0;
        }
        var written = _obstacles.Query(localX, localZ, range, results);
        // Results come back in the index frame and are shifted into the caller's frame; the root
        // frame needs no shift.
        if (minX != 0.0 || minZ != 0.0)
        {
            for (var i = 0; i < written; i++)
            {
                var shape = results[i].Shape;
                results[i] = results[i] with { Shape = shape with { X = shape.X - minX, Z = shape.Z - minZ } };
            }
        }
        return written;
    }

    /// <summary>Map a frame-local position to a region and its local coordinate.</summary>
    private static (RegionCoord Region, double X, double Z) Locate(RegionCoord origin, double x, double z)
    {
        var size = RegionCoord.SizeInMetres;
        // Floor rather than truncation, so negative positions fall into the region before the
        // origin: with a 100 m region for illustration, x = -30 gives offset -1 and local 70, and
        // x = 250 gives offset 2 and local 50.
        var floorX = Math.Floor(x / size);
        var floorZ = Math.Floor(z / size);
        return (new RegionCoord(origin.X + (long)floorX, origin.Z + (long)floorZ),
            x - floorX * size, z - floorZ * size);
    }

    /// <summary>The same ground presented in a neighbour's position frame.</summary>
    private sealed class Frame(StreamedTerrain terrain, RegionCoord origin) : IMovementTerrain
    {
        /// <summary>
        /// Each member forwards to the owning terrain with this frame's origin, so a Frame holds no
        /// ground data of its own.
        /// </summary>
        public RegionCoord Origin => origin;

        public double HeightAt(double x, double z) => terrain.HeightAt(origin, x, z);

        public bool IsWadeable(double x, double z) => terrain.IsWadeable(origin, x, z);

        public bool IsMud(double x, double z) => terrain.IsMud(origin, x, z);

        public int QueryTrunks(double x, double z, double range, Span<TrunkCircle> results)
            => terrain.QueryTrunks(origin, x, z, range, results);

        public int QueryObstacles(double x, double z, double range, Span<StructureObstacle> results)
            => terrain.QueryObstacles(origin, x, z, range, results);

        public double WadingDepth => terrain.WadingDepth;

        public double WaterDepth(double x, double z) => terrain.WaterDepth(origin, x, z);

        public double WaterLevel(double x, double z) => terrain.WaterLevel(origin, x, z);

        public (double FlowX, double FlowZ) Current(double x, double z) => terrain.Current(origin, x, z);

        public int QueryEdges(double x, double z, double range, Span<EdgeSegment> results)
            => terrain.QueryEdges(origin, x, z, range, results);
    }
}
