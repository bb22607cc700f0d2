/*
 * Names one 64m x 64m region by its integer grid position. Regions order by Z, then X: the save
 * codec writes region lists delta-encoded with dz before dx and requires them in ascending order.
 */
namespace ObroLor.Core.World;

/// <summary>
/// A region's position on the world grid; region (X, Z) spans world metres
/// [X * 64, X * 64 + 64) by [Z * 64, Z * 64 + 64).
/// </summary>
public readonly record struct RegionCoord(long X, long Z) : IComparable<RegionCoord>
{
    /// <summary>Metres per region edge.</summary>
    public const int SizeInMetres = WorldGrid.RegionSize;

    /// <summary>The world x of this region's west edge, metres.</summary>
    public double MinWorldX => X * (double)SizeInMetres;

    /// <summary>The world z of this region's south edge, metres.</summary>
    public double MinWorldZ => Z * (double)SizeInMetres;

    public int CompareTo(RegionCoord other)
    {
        int order = Z.CompareTo(other.Z);
        return order != 0 ? order : X.CompareTo(other.X);
    }

    public override string ToString() => $"region ({X}, {Z})";
}
