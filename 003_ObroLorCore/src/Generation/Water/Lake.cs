/*
 * Holds one flooded basin as Flood produced it: the pit, its water level, its members, the escape
 * node and route, and whether it holds standing water. The constructor copies the members into a
 * hash set for Contains and computes their bounding box once, so Touches compares four bounds
 * instead of walking members. Instances are shared through the per-pit cache and have no setters.
 */
namespace ObroLor.Core.Generation.Water;

using System;
using System.Collections.Generic;
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Noise;

/// <summary>
/// A lake: derived from generation rules and not stored as baked terrain.
///
/// The lake is the set of nodes that its water stands above, found by
/// flooding outward from a pit in order of height and stopping at the first
/// node that drains somewhere lower, or where the search has gone further
/// than a lake may. A basin that is too shallow holds no water of its own,
/// and its water is carried on by the river that leaves it.
/// </summary>
public sealed class Lake
{
    /// <summary>
    /// A set built from Members so Contains is a hash lookup; duplicates in the list appear once
    /// here.
    /// </summary>
    private readonly HashSet<LatticeNode> _members;

    public Lake(
        LatticeNode pit,
        double level,
        IReadOnlyList<LatticeNode> members,
        LatticeNode? outlet,
        bool holdsWater,
        IReadOnlyList<LatticeNode>? route = null)
    {
        ArgumentNullException.ThrowIfNull(members);
        // A missing route defaults to the pit alone, as for a basin with no outlet.
        Route = route ?? new[] { pit };
        Pit = pit;
        HoldsWater = holdsWater;
        Level = level;
        Members = members;
        Outlet = outlet;

        var set = new HashSet<LatticeNode>();

        foreach (var member in members)
            set.Add(member);

        _members = set;

        // An empty member list leaves the box inverted, with MinI and MinJ at long.MaxValue and
        // MaxI and MaxJ at long.MinValue.
        var i0 = long.MaxValue;
        var j0 = long.MaxValue;
        var i1 = long.MinValue;
        var j1 = long.MinValue;

        foreach (var member in members)
        {
            i0 = Math.Min(i0, member.I);
            j0 = Math.Min(j0, member.J);
            i1 = Math.Max(i1, member.I);
            j1 = Math.Max(j1, member.J);
        }

        MinI = i0;
        MinJ = j0;
        MaxI = i1;
        MaxJ = j1;
    }

    /// <summary>The lowest node in the basin.</summary>
    public LatticeNode Pit { get; }

    /// <summary>
    /// The level the water stands at: the height of the highest node the
    /// flood took in before it found a way out, or the height of the pit when
    /// it took in none.
    /// </summary>
    public double Level { get; }

    /// <summary>Every node the water stands above, including the pit itself.</summary>
    public IReadOnlyList<LatticeNode> Members { get; }

    /// <summary>
    /// The node the water escapes through, or nothing when the basin does not
    /// drain to anything below it.
    /// </summary>
    public LatticeNode? Outlet { get; }

    /// <summary>
    /// Whether the basin holds standing water: true when it drains nowhere,
    /// or when its level stands at least the minimum lake depth above its
    /// pit. A shallower basin is cut away by the river that leaves it.
    /// </summary>
    public bool HoldsWater { get; }

    /// <summary>
    /// The way from the pit over the lowest rim, ending at the node the lake
    /// discharges through: the course a river leaving the lake takes. A basin
    /// that drains to nothing has only its pit.
    /// </summary>
    public IReadOnlyList<LatticeNode> Route { get; }

    /// <summary>
    /// True exactly when no escape was found, and then Route holds only the pit.
    /// </summary>
    public bool IsTerminal => Outlet is null;

    public long MinI { get; }
    public long MinJ { get; }
    public long MaxI { get; }
    public long MaxJ { get; }

    public bool Contains(LatticeNode node) => _members.Contains(node);

    /// <summary>
    /// Whether the lake's extent, grown by the given margin in each direction,
    /// overlaps the closed box between two nodes.
    /// </summary>
    public bool Touches(long minI, long minJ, long maxI, long maxJ, long margin) =>
        MaxI >= minI - margin
        && MinI <= maxI + margin
        && MaxJ >= minJ - margin
        && MinJ <= maxJ + margin;
}
