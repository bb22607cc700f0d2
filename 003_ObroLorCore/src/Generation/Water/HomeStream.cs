/*
 * Follows a found-water path downstream across the hydrology lattice and turns the visited cells
 * into a chain of water pieces. Starting one spacing past the path's anchor, each step moves to
 * the next downstream cell. The walk stops at the sea, at an existing river, at a lake holding
 * water, where there is no next cell, or after MaxSteps. The visited cells, bracketed by the
 * anchor and an extrapolated end point, act as control points for a sampled curve. Each sample
 * gets a falling water surface and becomes one WaterCourse piece, and the constructor takes the
 * course's bounding box from those pieces.
 */
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Planning;

using System;
using System.Collections.Generic;

namespace ObroLor.Core.Generation.Water;

/// <summary>
/// The found water's own short course away from the home anchor, followed downstream on the
/// same lattice network as the rivers.
/// </summary>
public sealed class HomeStream
{
    /// <summary>Longest number of lattice steps the course may take before it is cut off.</summary>
    private const int MaxSteps = 1024;

    /// <summary>Subdivisions of one downstream step, so the course is a curve rather than a dogleg.</summary>
    private const int SamplesPerStep = 12;

    /// <summary>The ordered lattice cells from the anchor until the end rule was met.</summary>
    public IReadOnlyList<LatticeNode> Nodes { get; }

    /// <summary>
    /// Owned list handed in by Follow; callers see it only as the read-only Pieces.
    /// </summary>
    private readonly List<WaterCourse> _pieces;

    /// <summary>All pieces of the course, in downstream order.</summary>
    public IReadOnlyList<WaterCourse> Pieces => _pieces;

    /// <summary>How the course ended.</summary>
    public HomeStreamEnd End { get; }

    /// <summary>Smallest X of the course.</summary>
    public double MinX { get; }

    /// <summary>Smallest Z of the course.</summary>
    public double MinZ { get; }

    /// <summary>Largest X of the course.</summary>
    public double MaxX { get; }

    /// <summary>Largest Z of the course.</summary>
    public double MaxZ { get; }

    private HomeStream(IReadOnlyList<LatticeNode> nodes, List<WaterCourse> pieces, HomeStreamEnd end)
    {
        Nodes = nodes;
        _pieces = pieces;
        End = end;
        // Bounds start at opposite extremes so the first piece sets them. Follow always yields at
        // least twelve pieces, so they end finite.
        double minX = double.MaxValue;
        double minZ = double.MaxValue;
        double maxX = double.MinValue;
        double maxZ = double.MinValue;
        foreach (WaterCourse piece in pieces)
        {
            minX = Math.Min(minX, Math.Min(piece.AX, piece.BX));
            minZ = Math.Min(minZ, Math.Min(piece.AZ, piece.BZ));
            maxX = Math.Max(maxX, Math.Max(piece.AX, piece.BX));
            maxZ = Math.Max(maxZ, Math.Max(piece.AZ, piece.BZ));
        }

        MinX = minX;
        MinZ = minZ;
        MaxX = maxX;
        MaxZ = maxZ;
    }

    /// <summary>
    /// Follows the found-water stream away from its anchor until its route meets running water,
    /// a lake or the sea.
    /// </summary>
    /// <param name="context">The shared generation context.</param>
    /// <param name="stream">The found-water stream; its last point is its anchor.</param>
    /// <param name="fields">The field stream, for converting world coordinates to the global frame.</param>
    /// <param name="hydrology">The fitted surfaces downstream of the anchor.</param>
    /// <param name="isRiver">True for cells that already carry running water.</param>
    public static HomeStream Follow(
        GenerationContext context,
        PlannedPath stream,
        WorldFields fields,
        Hydrology hydrology,
        Func<LatticeNode, bool> isRiver)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(hydrology);
        ArgumentNullException.ThrowIfNull(isRiver);

        StreamDefinition definition = context.Definitions.Slice.Stream;
        double spacing = hydrology.Spacing;

        // The last step of the found water tells the way downstream: the first lattice step is
        // set off along it.
        IReadOnlyList<PathPoint> points = stream.Points;
        // The path needs at least two points: the anchor and the point before it.
        PathPoint anchor = points[points.Count - 1];
        PathPoint neighbour = points[points.Count - 2];
        double breakX = anchor.X - neighbour.X;
        double breakZ = anchor.Z - neighbour.Z;
        // Normalised to a unit direction. If the two points coincide, the length is zero and the
        // direction falls back to +X.
        double breakLength = GenMath.Length(breakX, breakZ);
        if (breakLength > 0.0)
        {
            breakX /= breakLength;
            breakZ /= breakLength;
        }
        else
        {
            breakX = 1.0;
            breakZ = 0.0;
        }

        // The first node is the lattice cell one spacing past the anchor along that direction.
        double firstX = anchor.X + fields.OriginX + breakX * spacing;
        double firstZ = anchor.Z + fields.OriginZ + breakZ * spacing;
        var firstNode = new LatticeNode(
            (long)Math.Floor(firstX / spacing + 0.5),
            (long)Math.Floor(firstZ / spacing + 0.5));

        var nodes = new List<LatticeNode>();
        // Stays CutOff only when all MaxSteps pass without a break.
        HomeStreamEnd end = HomeStreamEnd.CutOff;
        LatticeNode node = firstNode;
        for (int step = 0; step < MaxSteps; step++)
        {
            // Each cell is added before it is tested, so the cell where the course ends is part of
            // Nodes.
            nodes.Add(node);
            if (hydrology.IsSea(node))
            {
                end = HomeStreamEnd.Sea;
                break;
            }

            // Only a step after the first is tested for water that is already there.
            if (step > 0 && isRiver(node))
            {
                end = HomeStreamEnd.River;
                break;
            }

            if (hydrology.IsPit(node))
            {
                // Only a pit cell is looked up as a lake.
                Lake lake = hydrology.LakeOf(node);
                if (lake.HoldsWater)
                {
                    end = HomeStreamEnd.Lake;
                    break;
                }

                // A dry pit lake is crossed along its route; the first and last cells of the
                // route are left out.
                for (int i = 1; i + 1 < lake.Route.Count; i++)
                {
                    nodes.Add(lake.Route[i]);
                }
            }

            LatticeNode? next = hydrology.Next(node);
            // A missing downstream cell ends the course as Lake, even when the pit's lake is dry.
            if (next is not LatticeNode downstream)
            {
                // No way further downstream; the course ends in the pit.
                end = HomeStreamEnd.Lake;
                break;
            }

            node = downstream;
        }

        // The course starts at the anchor and runs as a curve through the cell centres, with the
        // found water's last point before the anchor and a mirrored point past the last cell as
        // the outer controls.
        var xs = new List<double> { anchor.X };
        var zs = new List<double> { anchor.Z };
        double originX = fields.OriginX;
        double originZ = fields.OriginZ;
        var controls = new List<(double X, double Z)>
        {
            (neighbour.X, neighbour.Z),
            (anchor.X, anchor.Z),
        };
        foreach (LatticeNode cell in nodes)
        {
            // Inverse of the rounding transform: the lattice index times the spacing, minus the
            // origin, gives the cell centre in world coordinates.
            controls.Add((cell.I * spacing - originX, cell.J * spacing - originZ));
        }

        (double X, double Z) last = controls[controls.Count - 1];
        (double X, double Z) beforeLast = controls[controls.Count - 2];
        // Mirrors the second-to-last control through the last one, e.g. last (10,0) and beforeLast
        // (4,0) give (16,0). The final span then has a fourth control.
        controls.Add((2.0 * last.X - beforeLast.X, 2.0 * last.Z - beforeLast.Z));

        // Each span between controls[c] and controls[c+1] uses its two outer neighbours. There are
        // controls.Count − 3 spans, one per node, each adding SamplesPerStep points.
        for (int c = 1; c + 2 < controls.Count; c++)
        {
            for (int s = 1; s <= SamplesPerStep; s++)
            {
                // Only the first four weights are used; the other outputs are discarded.
                CoarseCell.Weights(
                    s / (double)SamplesPerStep,
                    out double w0,
                    out double w1,
                    out double w2,
                    out double w3,
                    out _,
                    out _,
                    out _,
                    out _);
                xs.Add(w0 * controls[c - 1].X + w1 * controls[c].X + w2 * controls[c + 1].X + w3 * controls[c + 2].X);
                zs.Add(w0 * controls[c - 1].Z + w1 * controls[c].Z + w2 * controls[c + 1].Z + w3 * controls[c + 2].Z);
            }
        }

        var surface = new double[xs.Count];
        // The surface starts at the anchor's height plus the stream's water depth.
        surface[0] = anchor.Height + definition.WaterDepth;
        for (int i = 1; i < xs.Count; i++)
        {
            // Maps each sample to the node of its span: samples 1–12 use nodes[0] and 13–24 use
            // nodes[1], kept within the list.
            int segment = Math.Min(nodes.Count - 1, (i - 1) / SamplesPerStep);

            // Each sample falls by at least the minimum bed drop over its length and never rises
            // above the surface of the cell it lies in.
            double drop = surface[i - 1] - definition.MinBedDrop * GenMath.Length(xs[i] - xs[i - 1], zs[i] - zs[i - 1]);
            surface[i] = Math.Min(drop, hydrology.SurfaceAt(nodes[segment]));
        }

        // One piece per pair of consecutive samples, so the count is xs.Count − 1.
        var pieces = new List<WaterCourse>(xs.Count);
        for (int i = 0; i + 1 < xs.Count; i++)
        {
            // Each piece joins two samples with their surfaces and uses the definition's fixed
            // depth and half-width at both ends. The remaining arguments are constants.
            pieces.Add(new WaterCourse(
                0,
                xs[i],
                zs[i],
                xs[i + 1],
                zs[i + 1],
                surface[i],
                surface[i + 1],
                definition.WaterDepth,
                definition.WaterDepth,
                definition.HalfWidth,
                definition.HalfWidth,
                0.0,
                false,
                true));
        }

        // Nodes also hold the dry-lake route cells inserted during the walk.
        return new HomeStream(nodes, pieces, end);
    }
}
