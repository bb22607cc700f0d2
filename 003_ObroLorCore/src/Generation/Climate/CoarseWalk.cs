/*
 * Works out once which squares of a grid centred on a point a slope-limited walk can reach, then
 * answers point questions by lookup. From samples each square's height and openness from the world
 * fields at lattice nodes, and flood-fills outward from the centre square with a breadth-first
 * queue. It keeps only the reached flags. Reaches maps a field position onto the same grid with
 * the same rounding, so the stored centre, step and size must stay consistent with From.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ObroLor.Core.Generation.Climate;

/// <summary>
/// Every point a walk from the home site reaches, computed once so later questions about the site can be
/// answered by lookup instead of by walking again.
/// </summary>
/// <remarks>
/// The walk steps between neighbouring squares, diagonals included, and only onto open ground whose height
/// differs from the current square's by no more than the slope allows. The region reached is therefore the
/// connected region around the origin.
/// </remarks>
public sealed class CoarseWalk
{
    /// <summary>The steepest the ground may be to walk onto, as a fraction of a step.</summary>
    public const double MaxSlope = 0.25;

    /// <summary>
    /// Margin above the elevation's mountain threshold below which a square is open without needing a pass.
    /// </summary>
    private const double HighMountain = 0.1;

    /// <summary>
    /// The saddle share at or above which a square counts as a pass.
    /// </summary>
    private const double PassShare = 0.5;

    private readonly WorldFields _fields;
    private readonly double _step;
    /// <summary>
    /// _centreI and _centreJ are the rounded grid indices of the walk's centre, and _cells is the
    /// odd side length, so _cells / 2 recovers the half-width From used.
    /// </summary>
    private readonly long _centreI;
    private readonly long _centreJ;
    private readonly int _cells;
    /// <summary>
    /// Row-major, indexed j * _cells + i, and true for every square the flood fill entered.
    /// </summary>
    private readonly bool[] _reached;

    private CoarseWalk(WorldFields fields, double step, long centreI, long centreJ, int cells, bool[] reached)
    {
        _fields = fields;
        _step = step;
        _centreI = centreI;
        _centreJ = centreJ;
        _cells = cells;
        _reached = reached;
    }

    /// <summary>
    /// Computes the reach from a point: every square the walk can stand in within the radius.
    /// </summary>
    /// <param name="radius">Metres. The grid covers it rounded up to whole steps.</param>
    /// <param name="step">Metres between the squares the walk steps between.</param>
    public static CoarseWalk From(WorldFields fields, double fieldX, double fieldZ, double radius, double step)
    {
        ArgumentNullException.ThrowIfNull(fields);

#pragma warning disable S1244
        double spacing = fields.LatticeSpacing;
        // Rounds to the nearest step index, with halves going up: fieldX 1536 with step 1024 gives
        // floor(2.0) = 2.
        long centreI = (long)Math.Floor((fieldX / step) + 0.5);
        long centreJ = (long)Math.Floor((fieldZ / step) + 0.5);
#pragma warning restore S1244

        // A radius of 5000 with step 1024 gives half 5, so an 11 by 11 grid of 121 squares with
        // the centre at index 5 on each axis.
        int half = (int)Math.Ceiling(radius / step);
        int cells = (2 * half) + 1;
        int total = cells * cells;

        var heights = new double[total];
        var open = new bool[total];
        // How many lattice nodes one walk step spans, rounded. A step of four lattice spacings
        // gives 4, and grid square i then samples node (centreI - half + i) * 4.
        long nodeStep = (long)Math.Floor((step / spacing) + 0.5);

        for (int j = 0; j < cells; j++)
        {
            for (int i = 0; i < cells; i++)
            {
                long x = (centreI - half + i) * nodeStep;
                long z = (centreJ - half + j) * nodeStep;
                (_, double elevation, _, double height) = fields.NodeFresh(x, z);

                heights[(j * cells) + i] = height;

                // Open where the ground is not below zero and either stays under the mountain margin or is a pass.
                open[(j * cells) + i] = height >= 0.0
                    && (elevation < HighMountain + fields.Definition.Elevation.MountainFrom
                        || fields.SaddleShare(x * spacing, z * spacing) >= PassShare);
            }
        }

        var reached = new bool[total];
        int origin = (half * cells) + half;
        var queue = new Queue<int>();

        // The origin is seeded only when it is itself open; otherwise nothing is reached and
        // Reaches answers false everywhere.
        if (open[origin])
        {
            reached[origin] = true;
            queue.Enqueue(origin);
        }

        // Diagonal neighbours lie further apart, so they may differ more in height: with step 1024
        // a straight step allows 256 and a diagonal about 362.
        double diagonal = Math.Sqrt(2.0) * step;

        while (queue.TryDequeue(out int cell))
        {
            int i = cell % cells;
            int j = cell / cells;

            for (int dj = -1; dj <= 1; dj++)
            {
                for (int di = -1; di <= 1; di++)
                {
                    int ni = i + di;
                    int nj = j + dj;
                    if ((di == 0 && dj == 0) || ni < 0 || nj < 0 || ni >= cells || nj >= cells)
                    {
                        continue;
                    }

                    int neighbour = (nj * cells) + ni;
                    double gap = (di != 0 && dj != 0) ? diagonal : step;

                    if (reached[neighbour] || !open[neighbour] || Math.Abs(heights[neighbour] - heights[cell]) > MaxSlope * gap)
                    {
                        continue;
                    }

                    // Marking on enqueue rather than on dequeue keeps each square in the queue at
                    // most once.
                    reached[neighbour] = true;
                    queue.Enqueue(neighbour);
                }
            }
        }

        return new CoarseWalk(fields, step, centreI, centreJ, cells, reached);
    }

    /// <summary>True when the walk stands in the square holding this field position.</summary>
    public bool Reaches(double fieldX, double fieldZ)
    {
#pragma warning disable S1244
        // Uses the same rounding as From, shifted so the centre lands at index _cells / 2;
        // positions off the grid fail the bounds check below and return false.
        long i = (long)Math.Floor((fieldX / _step) + 0.5) - _centreI + (_cells / 2);
        long j = (long)Math.Floor((fieldZ / _step) + 0.5) - _centreJ + (_cells / 2);
#pragma warning restore S1244

        return i >= 0 && j >= 0 && i < _cells && j < _cells && _reached[(j * _cells) + i];
    }

    /// <summary>The live range the points were answered against.</summary>
    public WorldFields Fields => _fields;
}
