/*
 * Gives a wetness field for the ground: each lattice node's climate moisture plus a water share
 * that grows near sea, lakes and rivers and fades as the node rises above that water. Sample
 * blends sixteen nodes around a point with cubic weights, returning the wetness, its gradient per
 * metre and the ground's own slope. A node's water share comes from searching a square of nodes
 * within the reach, reading water surfaces from one river tile that covers that square. Shares are
 * kept in a concurrent cache that is emptied whenever it fills.
 */
using System.Collections.Concurrent;
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Water;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// How wet the ground is, near water.
///
/// Each lattice node's wetness is the climate's moisture there, raised in
/// proportion to how close the node lies to sea, a lake or a river, and to
/// how little the ground rises above that water's surface.
///
/// Every sample reads lattice nodes only, so the reach of the search must
/// fit inside the river tiles' margin.
///
/// The water's share is cached per node for the lifetime of the source.
/// </summary>
public sealed class WetGround
{
    /// <summary>
    /// Beyond this the entries are discarded, so a long session can't grow
    /// the table without end.
    /// </summary>
    private const int MaxCached = 131072;

    /// <summary>
    /// The least slope reported for the wetness.
    /// </summary>
    private const double MinimumSlope = 1e-9;

    private readonly WorldFields _fields;
    private readonly Hydrology _hydrology;
    private readonly WetnessRules _rules;
    private readonly double _spacing;
    private readonly int _reachCells;

    /// <summary>
    /// Node to water share. Two threads missing the same node may both compute it, and TryAdd keeps
    /// whichever value is stored first.
    /// </summary>
    private readonly ConcurrentDictionary<LatticeNode, double> _water = new();

    /// <param name="fields">The climate the ground lies on.</param>
    /// <param name="rules">The conditions the reach and the wetness are read under.</param>
    /// <param name="tileMargin">The river tiles' margin. The reach must fit inside it.</param>
    public WetGround(WorldFields fields, WetnessRules rules, int tileMargin)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(rules);

        _fields = fields;
        _hydrology = fields.Hydrology;
        _rules = rules;
        _spacing = fields.LatticeSpacing;
        // The reach in whole lattice cells, rounded down: a reach of 20 metres at 8 metre spacing
        // searches 2 cells each way.
        _reachCells = (int)Math.Floor(rules.WaterReach / _spacing);

        // The search reads every node within the reach from one river tile, so it cannot reach
        // further than that tile's margin.
        if (_reachCells > tileMargin)
        {
            throw new ArgumentException(
                $"Wetness reaches {_reachCells} lattice cells, beyond the river tiles' margin of {tileMargin}.", nameof(rules));
        }
    }

    public WetnessRules Rules => _rules;

    /// <summary>
    /// The ground's wetness at a point, and how steeply the wetness changes
    /// there (per metre), blended over the lattice nodes around the point.
    ///
    /// <paramref name="hint"/> is the river tile the point lies in, if known.
    /// </summary>
    public (double Wetness, double Slope) SampleField(double fieldX, double fieldZ, RiverTile? hint = null)
    {
        var (wetness, slope, _) = Sample(fieldX, fieldZ, hint);
        return (wetness, slope);
    }

    /// <summary>
    /// How steeply the ground lies under a point (metres fallen per metre
    /// across), blended over the lattice nodes around it.
    /// </summary>
    public double GroundSlope(double fieldX, double fieldZ)
    {
        var (_, _, slope) = Sample(fieldX, fieldZ, null, wetness: false);
        return slope;
    }

    /// <summary>
    /// The blend over the sixteen lattice nodes around a point, resolved
    /// once: the wetness, how steeply the wetness changes, and the ground's
    /// own slope.
    /// </summary>
    internal (double Wetness, double Slope, double GroundSlope) Sample(double fieldX, double fieldZ, RiverTile? hint, bool wetness = true)
    {
        // The point in lattice units; the sixteen nodes run from one before the floor cell to two
        // after it on each axis.
        var gx = fieldX / _spacing;
        var gz = fieldZ / _spacing;
        var x0 = Math.Floor(gx);
        var z0 = Math.Floor(gz);
        var i0 = (long)x0;
        var j0 = (long)z0;

        // The weights along each axis, and their derivatives.
        CoarseCell.Weights(gx - x0, out var x0w, out var x1w, out var x2w, out var x3w,
            out var x0d, out var x1d, out var x2d, out var x3d);
        CoarseCell.Weights(gz - z0, out var z0w, out var z1w, out var z2w, out var z3w,
            out var z0d, out var z1d, out var z2d, out var z3d);
        ReadOnlySpan<double> xw = [x0w, x1w, x2w, x3w];
        ReadOnlySpan<double> xd = [x0d, x1d, x2d, x3d];
        ReadOnlySpan<double> zw = [z0w, z1w, z2w, z3w];
        ReadOnlySpan<double> zd = [z0d, z1d, z2d, z3d];

        double wetSum = 0;
        double gradientX = 0;
        double gradientZ = 0;
        double slopeSum = 0;

        for (var dz = 0; dz < 4; dz++)
        {
            for (var dx = 0; dx < 4; dx++)
            {
                var node = new LatticeNode(i0 - 1 + dx, j0 - 1 + dz);
                // The ground slope is blended for every point, but wetness nodes are read only
                // when asked, so GroundSlope never fills the water cache.
                slopeSum += xw[dx] * zw[dz] * NodeSlope(node);
                if (wetness)
                {
                    var wet = NodeWetness(node, hint);
                    wetSum += xw[dx] * zw[dz] * wet;
                    // The derivative weights give the wetness gradient along each axis in lattice
                    // units.
                    gradientX += xd[dx] * zw[dz] * wet;
                    gradientZ += xw[dx] * zd[dz] * wet;
                }
            }
        }

        // Dividing by the spacing turns the gradient into per metre, floored at MinimumSlope even
        // when wetness was skipped; the blended ground slope is kept from going below zero.
        return (wetSum, Math.Max(GenMath.Length(gradientX, gradientZ) / _spacing, MinimumSlope), Math.Max(0.0, slopeSum));
    }

    /// <summary>
    /// How steeply the ground lies at a node, by central differences over
    /// its neighbours, metres per metre.
    /// </summary>
    private double NodeSlope(LatticeNode node)
    {
        // Central differences span two lattice cells, hence the doubled spacing.
        var east = (_hydrology.Height(new LatticeNode(node.I + 1, node.J)) - _hydrology.Height(new LatticeNode(node.I - 1, node.J))) / (2 * _spacing);
        var north = (_hydrology.Height(new LatticeNode(node.I, node.J + 1)) - _hydrology.Height(new LatticeNode(node.I, node.J - 1))) / (2 * _spacing);
        return GenMath.Length(east, north);
    }

    public double NodeWetness(LatticeNode node, RiverTile? hint = null)
    {
        // Climate moisture plus the water share, so ground near water is wetter than the climate
        // alone makes it.
        return _fields.NodeMoisture(node.I, node.J) + WaterAt(node, hint);
    }

    /// <summary>How much a node's own ground is saturated by water near it.</summary>
    public double WaterAt(LatticeNode node, RiverTile? hint = null)
    {
        if (_water.TryGetValue(node, out var cached))
        {
            return cached;
        }
        // The whole table is emptied at the limit rather than old entries evicted, so recently
        // read nodes are recomputed too.
        if (_water.Count >= MaxCached)
        {
            _water.Clear();
        }

        var computed = ComputeWater(node, hint);
        _water.TryAdd(node, computed);
        return computed;
    }

    private double ComputeWater(LatticeNode node, RiverTile? hint)
    {
        var height = _hydrology.Height(node);
        if (height < 0)
        {
            // Below sea level: the wettest ground of all.
            return _rules.WaterWetness;
        }

        var reach = _reachCells;

        // The hint serves only if it holds every node the search reaches.
        var tile = hint is not null && hint.Holds(new LatticeNode(node.I - reach, node.J - reach))
            && hint.Holds(new LatticeNode(node.I + reach, node.J + reach))
            ? hint
            : TileOf(node);

        // best holds the strongest falloff times saturation found so far; a node whose falloff
        // alone is no more than best is skipped before its water is looked up.
        double best = 0;
        for (var dz = -reach; dz <= reach; dz++)
        {
            for (var dx = -reach; dx <= reach; dx++)
            {
                // Distance in metres; the falloff is 1 at the node itself and fades to 0 at the
                // reach.
                var dist = GenMath.Length(dx, dz) * _spacing;
                var fallStrength = 1 - GenMath.SmoothStep(dist / _rules.WaterReach);
                if (fallStrength <= best)
                {
                    continue;
                }

                var otherNode = new LatticeNode(node.I + dx, node.J + dz);
                var surface = Surface(otherNode, tile);
                if (surface is null)
                {
                    continue;
                }

                var level = surface.Value;
                // Saturation is full at RiseFull above the water and gone at Rise; with RiseFull 1
                // and Rise 3, ground 2 metres above the water gives 1 − smoothstep(0.5) = 0.5.
                var saturation = 1 - GenMath.SmoothStep((height - level - _rules.RiseFull) / (_rules.Rise - _rules.RiseFull));
                best = Math.Max(best, fallStrength * saturation);
            }
        }

        // Scaled so the nearest, lowest water gives the full WaterWetness, the same share a node
        // below sea level gets.
        return _rules.WaterWetness * best;
    }

    /// <summary>
    /// The surface the water stands at at a node — sea level, a lake's
    /// surface, or a river's surface — or null where there is no water.
    /// </summary>
    private double? Surface(LatticeNode node, RiverTile tile)
    {
        if (_hydrology.IsSea(node))
        {
            // Sea takes precedence over a lake or river at the same node, its surface standing at
            // height 0.
            return 0.0;
        }
        var lake = tile.LakeAt(node);
        if (lake is not null)
        {
            return lake.Level;
        }
        // Null here means no river at the node either, so the node holds no water.
        return tile.RiverSurfaceAt(node);
    }

    private RiverTile TileOf(LatticeNode node)
    {
        var (i, j) = _hydrology.TileOf(node);
        return _hydrology.Tile(i, j);
    }
}
