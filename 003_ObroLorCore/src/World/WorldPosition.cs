/*
 * A point in the open world: the region it lies in and single-precision offsets inside it, so
 * precision stays the same however far from the origin a survivor walks. Every factory that
 * takes metres renormalises the point into the region that holds it.
 */
namespace ObroLor.Core.World;

/// <summary>
/// A position in the world: its region, local x and z in [0, 64) metres, and height y in metres.
/// </summary>
public readonly record struct WorldPosition(RegionCoord Region, float LocalX, float Y, float LocalZ)
{
    /// <summary>World x in metres.</summary>
    public double WorldX => Region.MinWorldX + LocalX;

    /// <summary>World z in metres.</summary>
    public double WorldZ => Region.MinWorldZ + LocalZ;

    /// <summary>A position from a region and local coordinates already inside it.</summary>
    public static WorldPosition Create(RegionCoord region, float localX, float y, float localZ) =>
        new(region, localX, y, localZ);

    /// <summary>
    /// The point <paramref name="x"/>, <paramref name="z"/> metres from the south-west corner of
    /// <paramref name="origin"/>, moved into the region that holds it.
    /// </summary>
    public static WorldPosition FromOffset(RegionCoord origin, double x, double y, double z)
    {
        (long regionX, float localX) = Split(origin.X, x);
        (long regionZ, float localZ) = Split(origin.Z, z);
        return new WorldPosition(new RegionCoord(regionX, regionZ), localX, (float)y, localZ);
    }

    /// <summary>The point at world metres x, y, z.</summary>
    public static WorldPosition FromWorldMetres(double x, double y, double z) => FromOffset(default, x, y, z);

    /// <summary>This position's x and z in metres from the south-west corner of <paramref name="origin"/>.</summary>
    public (double X, double Z) OffsetFrom(RegionCoord origin) =>
        (((Region.X - origin.X) * (double)RegionCoord.SizeInMetres) + LocalX,
         ((Region.Z - origin.Z) * (double)RegionCoord.SizeInMetres) + LocalZ);

    /// <summary>The horizontal step from <paramref name="a"/> to <paramref name="b"/> (b - a), metres.</summary>
    public static (double X, double Z) HorizontalDelta(WorldPosition a, WorldPosition b)
    {
        var (bx, bz) = b.OffsetFrom(a.Region);
        return (bx - a.LocalX, bz - a.LocalZ);
    }

    /// <summary>The horizontal distance between two positions, metres.</summary>
    public static double HorizontalDistance(WorldPosition a, WorldPosition b)
    {
        var (dx, dz) = HorizontalDelta(a, b);
        return Math.Sqrt((dx * dx) + (dz * dz));
    }

    private static (long Region, float Local) Split(long origin, double offset)
    {
        double size = RegionCoord.SizeInMetres;
        double steps = Math.Floor(offset / size);
        float local = (float)(offset - (steps * size));
        // Rounding to float can land a value just under 64 on 64 itself; that point belongs to
        // the next region.
        if (local >= RegionCoord.SizeInMetres)
        {
            steps += 1;
            local = 0f;
        }
        else if (local < 0f)
        {
            local = 0f;
        }

        return (origin + (long)steps, local);
    }

    public override string ToString() => $"{Region} ({LocalX:0.##}, {Y:0.##}, {LocalZ:0.##})";
}
