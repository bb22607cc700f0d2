/*
 * Measures gaps between plot, house, fixture, street and square footprints, and pushes points
 * clear of them. Every footprint is either an oriented box or a capsule (a segment grown by a
 * radius), and a circle is a capsule of zero length. Each measurement first maps world points into
 * the shape's local frame with ToLocal, where u runs along the length axis and v across it, and
 * maps any result back with ToWorld. GapTo reduces a capsule to its centre segment and asks the
 * other shape for DistanceToSegment. Boxes are measured edge by edge, with Liang-Barsky clipping
 * catching segments that cut straight through a box.
 */
namespace ObroLor.Core.Generation.Settlements;

using System;

using ObroLor.Core.Generation.Planning;

/// <summary>
/// An oriented footprint for gap and overlap tests between structures of different shapes.
/// Plots are boxes; houses are axis-aligned rectangles; the well and street fixtures are capsules.
/// The meeting square is a <see cref="Circle"/> - a capsule of zero half-length - so every shape
/// meets squares and streets the same way, rather than each kind needing its own clearance rules.
/// </summary>
/// <param name="AxisX">
/// Unit X of the shape's length axis. Widths lie along the perpendicular.
/// </param>
/// <param name="IsBox">
/// A box is a rectangle; otherwise a capsule, stadium-shaped.
/// </param>
/// <param name="X">
/// Centre on world X.
/// </param>
/// <param name="AxisZ">
/// Unit Z of the length axis.
/// </param>
/// <param name="HalfLength">
/// Half along the axis.
/// </param>
/// <param name="HalfWidth">
/// Half across it. Used only by boxes.
/// </param>
/// <param name="Radius">
/// Rounding radius. Used only by capsules.
/// </param>
/// <remarks>
/// Distances are measured to the footprint itself, not to its corners, so a two-metre gap
/// between a plot and a house is a two-metre gap between the buildings.
/// </remarks>
public readonly record struct StructureShape(
    bool IsBox,
    double X,
    double Z,
    double AxisX,
    double AxisZ,
    double HalfLength,
    double HalfWidth,
    double Radius
)
{
    /// <summary>
    /// Below this length two capsule endpoints count as one point, so the axis has no direction;
    /// PushOut also uses it to detect a point lying on the axis.
    /// </summary>
    const double Coincident = 1e-9;

    /// <summary>
    /// An oriented box, the footprint of a plot.
    /// </summary>
    public static StructureShape Box(
        double x,
        double z,
        double axisX,
        double axisZ,
        double halfLength,
        double halfWidth
    ) => new(true, x, z, axisX, axisZ, halfLength, halfWidth, 0);

    /// <summary>
    /// An axis-aligned rectangle between two corners, the footprint of a house.
    /// </summary>
    public static StructureShape Rectangle(double minX, double minZ, double maxX, double maxZ) =>
        Box(
            (minX + maxX) * 0.5,
            (minZ + maxZ) * 0.5,
            1,
            0,
            (maxX - minX) * 0.5,
            (maxZ - minZ) * 0.5
        );

    /// <summary>
    /// A capsule joining two points, the footprint of a fixture and of a street.
    /// </summary>
    public static StructureShape Capsule(double ax, double az, double bx, double bz, double radius)
    {
        // For Capsule(0, 0, 3, 4, 1) the length is 5, the axis is (0.6, 0.8), the centre is (1.5,
        // 2) and HalfLength is 2.5.
        double dx = bx - ax;
        double dz = bz - az;
        double length = Math.Sqrt(dx * dx + dz * dz);
        // When the endpoints coincide the axis falls back to +X and HalfLength is 0, so the result
        // is a circle of the given radius.
        double ux = length > Coincident ? dx / length : 1.0;
        double uz = length > Coincident ? dz / length : 0.0;
        return new(
            false,
            (ax + bx) * 0.5,
            (az + bz) * 0.5,
            ux,
            uz,
            length * 0.5,
            0,
            radius
        );
    }

    /// <summary>
    /// A circle, the footprint of the meeting square. Every shape clears it the way it clears a
    /// well, with no special case for squares.
    /// </summary>
    public static StructureShape Circle(double x, double z, double radius) =>
        new(false, x, z, 1, 0, 0, 0, radius);

    /// <summary>
    /// The largest distance from the centre to any point of the footprint, used to reject
    /// distant pairs before measuring them exactly.
    /// </summary>
    public double BoundingRadius => IsBox ? Math.Sqrt(HalfLength * HalfLength + HalfWidth * HalfWidth) : HalfLength + Radius;

    /// <summary>
    /// The distance from a world point to the footprint, zero when the point is inside it.
    /// </summary>
    public double Distance(double x, double z)
    {
        (double u, double v) = ToLocal(x, z);
        // For a box, du and dv are how far the point lies beyond each half-extent. Outside, the
        // result is the length of their positive parts. Inside, both are negative and the larger
        // gives minus the depth to the nearest side, so an inside point returns a negative value.
        // With HalfLength 2, HalfWidth 1: local (3, 3) gives du 1, dv 2, result √5; local (0.5, 0)
        // gives du -1.5, dv -1, result -1.
        if (IsBox)
        {
            double du = Math.Abs(u) - HalfLength;
            double dv = Math.Abs(v) - HalfWidth;
            double outside = Math.Sqrt(Math.Max(du, 0) * Math.Max(du, 0) + Math.Max(dv, 0) * Math.Max(dv, 0));
            return outside + Math.Min(Math.Max(du, dv), 0);
        }
        // For a capsule, clamping u to the axis finds the nearest point on the centre segment, and
        // Radius is taken off that distance, so points within the rounding come out negative.
        double clampedU = GenMath.Clamp(u, -HalfLength, HalfLength);
        return Math.Sqrt((u - clampedU) * (u - clampedU) + v * v) - Radius;
    }

    /// <summary>
    /// The distance from this footprint to the straight line between two world points, zero when
    /// they touch.
    /// </summary>
    /// <param name="ax">
    /// The first world X.
    /// </param>
    /// <param name="az">
    /// The first world Z.
    /// </param>
    /// <param name="bx">
    /// The second world X.
    /// </param>
    /// <param name="bz">
    /// The second world Z.
    /// </param>
    public double DistanceToSegment(double ax, double az, double bx, double bz)
    {
        (double au, double av) = ToLocal(ax, az);
        (double bu, double bv) = ToLocal(bx, bz);

        // In the local frame a capsule's centre segment always runs from (-HalfLength, 0) to
        // (HalfLength, 0), so it can be written without converting back to world.
        if (!IsBox)
        {
            // Against any shape, a capsule is the shrunken centre segment grown by its radius.
            return Math.Max(SegmentDistance(-HalfLength, 0, HalfLength, 0, au, av, bu, bv) - Radius, 0);
        }

        // A segment crossing the rectangle distances zero at the first clipped point, so cutting
        // through a house is found without measuring its four sides.
        if (SegmentCrossesRectangle(au, av, bu, bv, HalfLength, HalfWidth))
        {
            return 0;
        }

        // The segment is already in this box's local frame, the same frame Edge works in, so no
        // conversion is needed. A segment lying wholly inside was caught by the clipping test, so
        // what remains is the nearest edge.
        double nearest = double.MaxValue;
        for (int edge = 0; edge < 4; edge++)
        {
            (double x1, double z1, double x2, double z2) = Edge(edge);
            nearest = Math.Min(nearest, SegmentDistance(x1, z1, x2, z2, au, av, bu, bv));
        }

        return nearest;
    }

    /// <summary>
    /// The cheap gap used to prune pairs before measuring them exactly, never negative and never
    /// greater than the true gap.
    /// </summary>
    /// <param name="other">
    /// The structure to measure against.
    /// </param>
    public double CoarseGapTo(StructureShape other) =>
        GenMath.Length(other.X - X, other.Z - Z) - BoundingRadius - other.BoundingRadius;

    /// <summary>
    /// The distance between two footprints, zero when they touch or overlap.
    /// </summary>
    /// <param name="other">
    /// The structure to measure against.
    /// </param>
    public double GapTo(StructureShape other)
    {
        // A capsule is measured as its centre segment against the other shape, less its own
        // radius. When the other is also a capsule, its DistanceToSegment has already taken off
        // the other radius, so both radii are removed.
        if (!IsBox)
        {
            (double ax, double az, double bx, double bz) = Segment();
            return Math.Max(other.DistanceToSegment(ax, az, bx, bz) - Radius, 0);
        }

        // A box against a capsule is swapped so that the capsule branch above does the work.
        if (!other.IsBox)
        {
            return other.GapTo(this);
        }

        // A box whose centre lies inside the other overlaps it.
        if (Distance(other.X, other.Z) <= 0 || other.Distance(X, Z) <= 0)
        {
            return 0;
        }

        // If the centres are outside each other, any overlap makes some edge of this box touch or
        // cross the other, and DistanceToSegment reports that as zero. The smallest edge distance
        // is therefore the gap. Edges are turned to world points because the other shape measures
        // in its own frame.
        double gap = double.MaxValue;
        for (int edge = 0; edge < 4; edge++)
        {
            (double x1, double z1, double x2, double z2) = Edge(edge);
            (double ax, double az) = ToWorld(x1, z1);
            (double bx, double bz) = ToWorld(x2, z2);
            gap = Math.Min(gap, other.DistanceToSegment(ax, az, bx, bz));
        }

        return gap;
    }

    /// <summary>
    /// Moves the point off this footprint by enough to keep at least <paramref name="radius" />
    /// clear of it.
    /// </summary>
    /// <param name="x">
    /// The world X, adjusted in place.
    /// </param>
    /// <param name="z">
    /// The world Z, adjusted in place.
    /// </param>
    /// <param name="radius">
    /// The point's own footprint radius.
    /// </param>
    /// <returns>
    /// Whether the point had to move at all.
    /// </returns>
    public bool PushOut(ref double x, ref double z, double radius)
    {
        (double u, double v) = ToLocal(x, z);
        double outU;
        double outV;

        // Moving to the nearest point of the footprint and then out by the radius gives the
        // shortest move that clears it. With HalfLength 2, HalfWidth 1 and radius 1, local (2.5,
        // 0) moves to (3, 0), and inside point (1.8, 0.2) has overU -0.2 and overV -0.8, so it
        // moves out across the end to (3, 0.2).
        if (IsBox)
        {
            double overU = Math.Abs(u) - HalfLength;
            double overV = Math.Abs(v) - HalfWidth;

            if (overU > 0 || overV > 0)
            {
                // Outside the rectangle: head for its nearest point, since that is the shortest
                // way free, and push along the line from there to here.
                double clampedU = GenMath.Clamp(u, -HalfLength, HalfLength);
                double clampedV = GenMath.Clamp(v, -HalfWidth, HalfWidth);
                double gapU = u - clampedU;
                double gapV = v - clampedV;
                double distance = Math.Sqrt(gapU * gapU + gapV * gapV);
                if (distance >= radius)
                {
                    return false;
                }

                // At least one of overU and overV is positive here, so the gap to the clamped
                // point is never zero and the division is defined.
                outU = clampedU + gapU / distance * radius;
                outV = clampedV + gapV / distance * radius;
            }
            else if (overU > overV)
            {
                // Inside, nearer an end of the length: push out across that end.
                outU = (u >= 0 ? 1 : -1) * (HalfLength + radius);
                outV = v;
            }
            else
            {
                // Inside, nearer a side: the same, across the width.
                outU = u;
                outV = (v >= 0 ? 1 : -1) * (HalfWidth + radius);
            }
        }
        else
        {
            double clampedU = GenMath.Clamp(u, -HalfLength, HalfLength);
            double dU = u - clampedU;
            double distance = Math.Sqrt(dU * dU + v * v);
            // The point must stay its own radius clear of the rounded surface, so it is held
            // radius + Radius from the centre segment.
            double keep = radius + Radius;
            if (distance >= keep)
            {
                return false;
            }

            // On the segment itself there is no nearer bank, so step sideways.
            if (distance < Coincident)
            {
                // This fixes the push direction to +v and sets distance to 1, so the line below
                // places the point exactly keep to that side of the axis.
                dU = 0;
                v = 1;
                distance = 1;
            }

            outU = clampedU + dU / distance * keep;
            outV = v / distance * keep;
        }

        (x, z) = ToWorld(outU, outV);
        return true;
    }

    /// <summary>
    /// The world-aligned box that contains the footprint, used to index structures into the
    /// grid.
    /// </summary>
    public (double MinX, double MinZ, double MaxX, double MaxZ) Bounds()
    {
        // A box's extent on each world axis is the sum of its two half-axes projected onto that
        // axis. With axis (0.6, 0.8), HalfLength 5 and HalfWidth 1: halfX = 3 + 0.8 = 3.8 and
        // halfZ = 4 + 0.6 = 4.6. A capsule adds its radius on both axes.
        double halfX;
        double halfZ;
        if (IsBox)
        {
            halfX = Math.Abs(AxisX) * HalfLength + Math.Abs(AxisZ) * HalfWidth;
            halfZ = Math.Abs(AxisZ) * HalfLength + Math.Abs(AxisX) * HalfWidth;
        }
        else
        {
            halfX = Math.Abs(AxisX) * HalfLength + Radius;
            halfZ = Math.Abs(AxisZ) * HalfLength + Radius;
        }

        return (X - halfX, Z - halfZ, X + halfX, Z + halfZ);
    }

    /// <summary>
    /// The footprint grown outward by <paramref name="margin" />, used to give fixtures and roads
    /// room to each other.
    /// </summary>
    /// <param name="margin">
    /// How far the footprint grows.
    /// </param>
    public StructureShape Inflated(double margin) =>
        IsBox ? this with { HalfLength = HalfLength + margin, HalfWidth = HalfWidth + margin } : this with { Radius = Radius + margin };

    /// <summary>
    /// The length axis as its two endpoints.
    /// </summary>
    public (double Ax, double Az, double Bx, double Bz) Segment() => (X - AxisX * HalfLength, Z - AxisZ * HalfLength, X + AxisX * HalfLength, Z + AxisZ * HalfLength);

    /// <summary>
    /// The shortest distance between two segments, zero when they cross.
    /// </summary>
    public static double SegmentDistance(
        double p1x,
        double p1z,
        double q1x,
        double q1z,
        double p2x,
        double p2z,
        double q2x,
        double q2z
    )
    {
        // Crossing is tested strictly, so touching or collinear segments fall through to the
        // endpoint checks. Those checks still return zero when an endpoint lies on the other
        // segment.
        if (SegmentsCross(p1x, p1z, q1x, q1z, p2x, p2z, q2x, q2z))
        {
            return 0;
        }

        // Otherwise the minimum is at one segment's end pointing into the other.
        return Math.Min(
            Math.Min(PointSegmentDistance(p1x, p1z, p2x, p2z, q2x, q2z), PointSegmentDistance(q1x, q1z, p2x, p2z, q2x, q2z)),
            Math.Min(PointSegmentDistance(p2x, p2z, p1x, p1z, q1x, q1z), PointSegmentDistance(q2x, q2z, p1x, p1z, q1x, q1z))
        );
    }

    /// <summary>
    /// The distance from a point to a segment.
    /// </summary>
    /// <param name="px">
    /// The point's X.
    /// </param>
    /// <param name="pz">
    /// The point's Z.
    /// </param>
    /// <param name="ax">
    /// The segment's first X.
    /// </param>
    /// <param name="az">
    /// The segment's first Z.
    /// </param>
    /// <param name="bx">
    /// The segment's second X.
    /// </param>
    /// <param name="bz">
    /// The segment's second Z.
    /// </param>
    public static double PointSegmentDistance(double px, double pz, double ax, double az, double bx, double bz)
    {
        double dx = bx - ax;
        double dz = bz - az;
        double lengthSquared = dx * dx + dz * dz;
        // t is the projection of the point onto the segment, clamped to [0, 1]; a zero-length
        // segment uses its first point. For point (1, 1) and segment (0, 0)–(2, 0), t is 0.5, the
        // foot is (1, 0) and the distance is 1.
        double t = lengthSquared > 0 ? GenMath.Clamp01(((px - ax) * dx + (pz - az) * dz) / lengthSquared) : 0;
        return GenMath.Length(px - (ax + dx * t), pz - (az + dz * t));
    }

    /// <summary>
    /// Two segments cross only when each one's endpoints lie strictly on opposite sides of the
    /// other's line, judged by the signs of Cross.
    /// </summary>
    static bool SegmentsCross(
        double p1x,
        double p1z,
        double q1x,
        double q1z,
        double p2x,
        double p2z,
        double q2x,
        double q2z
    )
    {
        double d1 = Cross(p2x, p2z, q2x, q2z, p1x, p1z);
        double d2 = Cross(p2x, p2z, q2x, q2z, q1x, q1z);
        double d3 = Cross(p1x, p1z, q1x, q1z, p2x, p2z);
        double d4 = Cross(p1x, p1z, q1x, q1z, q2x, q2z);
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }

    /// <summary>
    /// Twice the signed area of triangle a, b, c: positive when c lies to the left of a→b, negative
    /// to the right, zero when the three are collinear.
    /// </summary>
    static double Cross(double ax, double az, double bx, double bz, double cx, double cz) =>
        (bx - ax) * (cz - az) - (bz - az) * (cx - ax);

    /// <summary>
    /// Whether the segment passes through an axis-aligned rectangle centred on the origin.
    /// </summary>
    static bool SegmentCrossesRectangle(
        double au,
        double av,
        double bu,
        double bv,
        double hu,
        double hv
    )
    {
        // Liang-Barsky clipping against the four half-planes.
        double t0 = 0;
        // [t0, t1] is the part of the segment, by its parameter, still inside every boundary
        // clipped so far. The segment meets the rectangle while that interval stays non-empty.
        double t1 = 1;
        double dU = bu - au;
        double dV = bv - av;
        // The four calls test the boundaries u ≥ -hu, u ≤ hu, v ≥ -hv and v ≤ hv in turn, and &&
        // stops at the first one that empties the interval.
        return Clip(-dU, au + hu, ref t0, ref t1) && Clip(dU, hu - au, ref t0, ref t1) && Clip(-dV, av + hv, ref t0, ref t1) && Clip(dV, hv - av, ref t0, ref t1);
    }

    static bool Clip(double p, double q, ref double t0, ref double t1)
    {
        // A segment parallel to this boundary is inside it throughout when q ≥ 0, and outside
        // throughout otherwise.
        if (p == 0)
        {
            return q >= 0;
        }

        double t = q / p;
        // When p < 0 the segment enters across this boundary, so t raises the start of the
        // interval; when p > 0 it leaves, so t lowers the end. Each case first rejects when t
        // passes the opposite bound, which would leave an empty interval.
        if (p < 0)
        {
            if (t > t1)
            {
                return false;
            }

            t0 = Math.Max(t0, t);
        }
        else
        {
            if (t < t0)
            {
                return false;
            }

            t1 = Math.Min(t1, t);
        }

        return true;
    }

    // The four edges, counter-clockwise around the local origin.
    (double X1, double Z1, double X2, double Z2) Edge(int index)
    {
        // Edge is only called from box branches, since a capsule has a HalfWidth of 0.
        return index switch
        {
            0 => (-HalfLength, -HalfWidth, HalfLength, -HalfWidth),
            1 => (HalfLength, -HalfWidth, HalfLength, HalfWidth),
            2 => (HalfLength, HalfWidth, -HalfLength, HalfWidth),
            _ => (-HalfLength, HalfWidth, -HalfLength, -HalfWidth)
        };
    }

    // World to local: the world displacement onto the rotated axes.
    (double U, double V) ToLocal(double x, double z)
    {
        double dx = x - X;
        double dz = z - Z;
        // u is the displacement along the unit axis and v is along its left perpendicular (-AxisZ,
        // AxisX). With axis (0, 1), a world offset of (0, 2) gives u 2 and v 0. ToWorld applies
        // the transpose, which inverts this because the axis is unit.
        return (dx * AxisX + dz * AxisZ, dz * AxisX - dx * AxisZ);
    }

    // Local back to world.
    (double X, double Z) ToWorld(double u, double v) =>
        (X + u * AxisX - v * AxisZ, Z + u * AxisZ + v * AxisX);
}
