/*
 * Indexes one tile's river courses and lakes for point lookups, building every index once in the
 * constructor. Starting nodes go into a set. Each course that does not run through a lake records
 * its first surface at its start node, keeping the lowest value seen. Each node held by a
 * water-holding lake maps to one lake, chosen by a tie-break that does not depend on list order.
 * After construction, LakeAt, HasCourseFrom, RiverSurfaceAt and Holds only read these indexes.
 */
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.Generation.Relief;
using ObroLor.Core.World;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;

namespace ObroLor.Core.Generation.Water;

/// <summary>
/// One tile's whole water network — every river course and every lake — with the lookups a
/// block's own query needs already built.
/// </summary>
public sealed class RiverTile
{
    private readonly Dictionary<LatticeNode, Lake?> _lakeAt;

    private readonly HashSet<LatticeNode> _courseStarts;

    private readonly Dictionary<LatticeNode, double> _riverSurface;

    public long TileI { get; }
    public long TileJ { get; }
    public LatticeNode Min { get; }
    public LatticeNode Max { get; }
    public IReadOnlyList<RiverCourse> Courses { get; }
    public IReadOnlyList<Lake> Lakes { get; }
    public int Sources { get; }

    /// <param name="tileI">The tile's index along I.</param>
    /// <param name="tileJ">The tile's index along J.</param>
    /// <param name="min">Smallest lattice node of this tile's box.</param>
    /// <param name="max">Largest lattice node of this tile's box.</param>
    /// <param name="courses">Every river course of the tile.</param>
    /// <param name="lakes">Every lake of the tile, in no particular order.</param>
    /// <param name="sources">How many river sources produced this tile.</param>
    internal RiverTile(long tileI, long tileJ, LatticeNode min, LatticeNode max, IReadOnlyList<RiverCourse> courses, IReadOnlyList<Lake> lakes, int sources)
    {
        ArgumentNullException.ThrowIfNull(courses);
        ArgumentNullException.ThrowIfNull(lakes);

        TileI = tileI;
        TileJ = tileJ;
        Min = min;
        Max = max;
        Courses = courses;
        Lakes = lakes;
        Sources = sources;

        _courseStarts = [];
        _riverSurface = [];
        foreach (var course in courses)
        {
            _courseStarts.Add(course.From);

            // Only courses outside a lake record a surface, and they record point 0, so the course
            // must have at least one point or Surface(0) throws.
            if (!course.ThroughLake)
            {
                LowerSurface(course.From, course.Surface(0));
            }
        }

        // Each node goes to the highest lake holding water there; a tie goes to the lower pit.
        _lakeAt = [];
        foreach (var lake in lakes)
        {
            // Lakes that hold no water never claim nodes, so LakeAt returns null there unless a
            // wet lake also holds the node.
            if (!lake.HoldsWater)
            {
                continue;
            }
            foreach (var node in lake.Members)
            {
                // A new lake takes the node only if it is strictly higher, or if it is level with
                // the current lake and has the smaller pit in row-by-row order. If both level and
                // pit are equal, the lake seen first keeps the node.
                if (_lakeAt.TryGetValue(node, out var existing) && !(lake.Level > existing!.Level))
                {
                    if (lake.Level != existing.Level)
                    {
                        continue;
                    }
                    if (lake.Pit.CompareTo(existing.Pit) >= 0)
                    {
                        continue;
                    }
                }
                _lakeAt[node] = lake;
            }
        }
    }

    /// <summary>The lake claiming <paramref name="node"/>, or <see langword="null"/> for a node no
    /// lake claims.
    /// </summary>
    public Lake? LakeAt(LatticeNode node) => _lakeAt.GetValueOrDefault(node);

    /// <summary>Whether a river course starts at <paramref name="node"/>.</summary>
    public bool HasCourseFrom(LatticeNode node) => _courseStarts.Contains(node);

    /// <summary>Whether <paramref name="node"/> lies inside this tile's lattice box.</summary>
    public bool Holds(LatticeNode node) =>
        node.I >= Min.I && node.I <= Max.I && node.J >= Min.J && node.J <= Max.J;

    /// <summary>
    /// The lowest surface recorded at <paramref name="node"/> by a course starting there outside
    /// a lake.
    /// </summary>
    /// <returns>That surface, or <see langword="null"/> for a node with none recorded.</returns>
    public double? RiverSurfaceAt(LatticeNode node) =>
        _riverSurface.TryGetValue(node, out var surface) ? surface : null;

    /// <summary>Lowers a node's recorded surface to <paramref name="surface"/> — keeping only the
    /// lowest any course arrives there with, so there is one value per node regardless of order.</summary>
    private void LowerSurface(LatticeNode node, double surface)
    {
        // Keeping the minimum makes the stored value independent of course order. For example,
        // surfaces of 12 and then 9 store 9, and 9 and then 12 also store 9.
        if (!_riverSurface.TryGetValue(node, out var existing) || surface < existing)
        {
            _riverSurface[node] = surface;
        }
    }
}
