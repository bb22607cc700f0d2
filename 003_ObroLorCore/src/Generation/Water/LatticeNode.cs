/*
 * Lattice nodes step to their eight neighbours, say whether a step is diagonal, count Chebyshev
 * steps between nodes, and sort row by row. Neighbour reads both offset tables with one direction
 * index, so the two tables must keep the same direction order.
 */
using System.Diagnostics.CodeAnalysis;

namespace ObroLor.Core.Generation.Water;

/// <summary>
/// One junction of the lattice the water network is grown over, in lattice-node units rather
/// than blocks.
/// </summary>
/// <param name="I">Node index along world X.</param>
/// <param name="J">Node index along world Z.</param>
public readonly record struct LatticeNode(long I, long J) : IComparable<LatticeNode>
{
    /// <summary>
    /// Takes a direction from 0 to 7; any other index throws from the array lookup. For example,
    /// direction 3 from (5, 5) adds (-1, +1) and gives (4, 6).
    /// </summary>
    public LatticeNode Neighbour(int direction) =>
        new(I + NeighbourDi[direction], J + NeighbourDj[direction]);

    /// <summary>The I offsets of the eight neighbours, in direction order <c>0</c>–<c>7</c>:
    /// (+1,0), (+1,+1), (0,+1), (-1,+1), (-1,0), (-1,-1), (0,-1), (+1,-1).
    /// </summary>
    ///
    /// <remarks>
    /// Axial and diagonal steps alternate, so whether a direction is a diagonal is the parity of
    /// its index.
    /// </remarks>
    private static readonly int[] NeighbourDi = [1, 1, 0, -1, -1, -1, 0, 1];

    /// <summary>See <see cref="NeighbourDi"/>.</summary>
    private static readonly int[] NeighbourDj = [0, 1, 1, 1, 0, -1, -1, -1];

    /// <summary>Whether a direction is a diagonal step rather than an axial one — the parity of the index.</summary>
    public static bool IsDiagonal(int direction) => (direction & 1) == 1;

    /// <summary>How many unit steps the diagonal-first walk to <paramref name="other"/> takes.
    /// </summary>
    ///
    /// <remarks>
    /// Chebyshev distance on the lattice: the walk takes every diagonal step it can and is
    /// finished when one coordinate is.
    /// </remarks>
    public long StepsTo(LatticeNode other) => Math.Max(Math.Abs(other.I - I), Math.Abs(other.J - J));

    /// <summary>
    /// Orders by J first and then by I, so a sorted list runs row by row: (9, 0) sorts before (0,
    /// 1).
    /// </summary>
    public int CompareTo(LatticeNode other)
    {
        var byJ = J.CompareTo(other.J);

        return byJ != 0 ? byJ : I.CompareTo(other.I);
    }
}
