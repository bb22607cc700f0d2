/*
 * Tracks explored ground as one 64-bit mask per region, each bit an 8 metre square in an 8 by 8
 * block. World coordinates go to cells through CellOf, and cells go to a region and bit through
 * Locate. Mark ORs new bits into a region's mask, creating the entry on first use. Sorted, Copy
 * and CellCount read the masks without changing them.
 */
using System.Runtime.InteropServices;
using ObroLor.Core.World;

namespace ObroLor.Core.Exploration;

/// <summary>
/// Where a player has been, as a mask rather than as memory of every step:
/// each region's territory is carved into <see cref="CellSize"/> metre
/// squares, and one bit a square records whether the player has been there.
///
/// A region is one 64-bit mask, however much of it was seen.
/// </summary>
public sealed class ExploredMap
{
    /// <summary>Metres of ground per bit.</summary>
    public const int CellSize = 8;

    /// <summary>Cells along one region's side. Sixty four bits a region.</summary>
    public const int CellsPerRegionSide = 8;

    /// <summary>Every cell of a region explored.</summary>
    public const ulong AllCells = ulong.MaxValue;

    private readonly Dictionary<RegionCoord, ulong> _regions = [];

    /// <summary>How many regions have been seen in at all.</summary>
    public int RegionCount => _regions.Count;

    /// <remarks>
    /// Read-only: only <see cref="Mark"/> adds to the map.
    /// </remarks>
    public IReadOnlyDictionary<RegionCoord, ulong> Regions => _regions;

    /// <summary>How many cells have been seen, over all regions.</summary>
    public long CellCount
    {
        get
        {
            long total = 0;
            // Each set bit is one explored cell, so the bit counts add up to the cells seen.
            foreach (var bits in _regions.Values) total += (long)ulong.PopCount(bits);
            return total;
        }
    }

    /// <summary>
    /// The world cell a coordinate lies in. Cells are laid over the world's
    /// horizontal axes and nothing else: exploration is ground for now.
    /// </summary>
    public static long CellOf(double worldMetres)
    {
        // Floor rather than truncation, so −0.5 metres lands in cell −1 and not cell 0.
        return (long)Math.Floor(worldMetres / CellSize);
    }

    /// <summary>
    /// The region a cell lies in, and its bit there: row by row along the
    /// region's z axis.
    /// </summary>
    public static (RegionCoord Region, int Bit) Locate(long cellX, long cellZ)
    {
        var rx = Math.DivRem(cellX, CellsPerRegionSide, out var lx);
        var rz = Math.DivRem(cellZ, CellsPerRegionSide, out var lz);
        // DivRem truncates toward zero, so a negative cell gets a negative remainder: cell −1
        // gives region 0 and local −1, corrected to region −1 and local 7, while cell −8 divides
        // evenly into region −1, local 0.
        if (lx < 0) (lx, rx) = (lx + CellsPerRegionSide, rx - 1);
        if (lz < 0) (lz, rz) = (lz + CellsPerRegionSide, rz - 1);
        // Bit = row × 8 + column: local (3, 2) is bit 19.
        return (new RegionCoord(rx, rz), (int)(lz * CellsPerRegionSide + lx));
    }

    /// <summary>A region's seen cells, as a mask. Zero where none.</summary>
    public ulong CellsOf(RegionCoord region)
    {
        return _regions.TryGetValue(region, out var bits) ? bits : 0UL;
    }

    public bool IsExplored(long cellX, long cellZ)
    {
        var (region, bit) = Locate(cellX, cellZ);
        return (CellsOf(region) & (1UL << bit)) != 0;
    }

    /// <summary>Whether the cell a coordinate lies in is explored.</summary>
    public bool IsExploredAt(double worldX, double worldZ)
    {
        return IsExplored(CellOf(worldX), CellOf(worldZ));
    }

    /// <summary>
    /// Marks cells seen, returning those that were not already.
    /// </summary>
    public ulong Mark(RegionCoord region, ulong cells)
    {
        // Returning early means marking nothing never adds an empty region entry.
        if (cells == 0) return 0;
        // One probe, for both the lookup and the insertion.
        ref var bits = ref CollectionsMarshal.GetValueRefOrAddDefault(_regions, region, out _);
        // Only bits not set before are reported: mask 0011 marked with 0110 reports 0100 and
        // leaves 0111.
        var added = cells & ~bits;
        bits |= cells;
        return added;
    }

    /// <summary>
    /// The regions' masks, sorted by region, so the same map always lists
    /// in the same order whatever order the territory was marked in.
    /// </summary>
    public List<RegionCells> Sorted()
    {
        var masks = new List<RegionCells>(_regions.Count);
        foreach (var (region, bits) in _regions) masks.Add(new RegionCells(region, bits));
        // Order comes from RegionCoord's own comparison, not from dictionary order.
        masks.Sort(static (a, b) => a.Region.CompareTo(b.Region));
        return masks;
    }

    /// <summary>Forgets everything explored.</summary>
    public void Clear()
    {
        _regions.Clear();
    }

    /// <summary>A snapshot of this map, stored independently of it.</summary>
    public ExploredMap Copy()
    {
        var copy = new ExploredMap();
        // Masks are plain values, so the copy shares nothing with this map.
        foreach (var (region, bits) in _regions) copy._regions[region] = bits;
        return copy;
    }
}

/// <summary>One region's explored cells, as one bit a cell: row by row along
/// the region's z axis, the layout <see cref="ExploredMap.Locate"/> uses.</summary>
/// <param name="Region">The region being explored.</param>
/// <param name="Cells">One bit a <see cref="ExploredMap.CellSize"/> metre square: set where the player has been.</param>
public readonly record struct RegionCells(RegionCoord Region, ulong Cells);
