/*
 * Precomputes each stencil row's half-width in cells for one reveal radius, then ORs the covered
 * cells around a centre cell into an ExploredMap. The constructor does the square-root work once
 * per radius. Reveal only walks rows, cuts each row into runs that stay within one region's
 * eight-cell row, merges the runs per region into one 64-bit mask, and calls Mark once per region.
 * It returns the count of newly set cells and, when given a list, each region's newly set bits.
 */
using ObroLor.Core.World;

namespace ObroLor.Core.Exploration;

/// <summary>
/// The server's reveal() sweep: the map cells a step about a radius-R circle covers, as
/// bitsets. With r the radius in cells (R / 8), row dz keeps the cells within
/// Floor(sqrt(r² - dz²)) of the centre column.
/// </summary>
public sealed class RevealStencil
{
    private readonly int[] _halfWidths;

    /// <summary>
    /// Builds the stencil for a radius in metres. Radius 0 is a valid stencil, covering
    /// exactly the player's own cell.
    /// </summary>
    public RevealStencil(double radiusMetres)
    {
        if (!double.IsFinite(radiusMetres) || radiusMetres < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(radiusMetres), radiusMetres,
                "The reveal radius must be a finite distance of 0 or more.");
        }
        RadiusMetres = radiusMetres;
        // Metres to cells: 20 m gives 2.5 cells and Reach 2, with half-widths 1, 2, 2, 2, 1 for
        // rows dz -2 to 2, so CellCount is 3 + 5 + 5 + 5 + 3 = 21.
        double radius = radiusMetres / ExploredMap.CellSize;
        Reach = (int)Math.Floor(radius);

        var halfWidths = new int[(2 * Reach) + 1];
        for (int dz = -Reach; dz <= Reach; dz++)
        {
            // The 1e-9 stops an exact root from flooring one short through rounding: at 40 m (5
            // cells), row 3 is sqrt(16), which must give 4. Radius 0 gives a single row of
            // half-width 0.
            halfWidths[dz + Reach] = (int)Math.Floor(
                Math.Sqrt((radius * radius) - ((double)dz * dz)) + 1e-9);
        }
        _halfWidths = halfWidths;
    }

    /// <summary>The radius this stencil reveals, in metres.</summary>
    public double RadiusMetres { get; }

    /// <summary>How many cells the stencil can cover in each direction — Floor(R / 8).</summary>
    public int Reach { get; }

    /// <summary>How many cells the stencil covers: every row's span, summed.</summary>
    public int CellCount
    {
        get
        {
            int total = 0;
            foreach (int half in _halfWidths)
            {
                total += (2 * half) + 1;
            }
            return total;
        }
    }

    /// <summary>
    /// Sweeps the stencil about <paramref name="cellX"/>, <paramref name="cellZ"/>, OR-ing the
    /// covered cells into the map. The cells are gathered per 64-cell region first, so only
    /// the cells this step touches are set; they OR into whatever the region already explored.
    /// </summary>
    /// <returns>How many cells were newly set.</returns>
    public int Reveal(
        ExploredMap map, long cellX, long cellZ, List<RegionCells>? revealed)
    {
        ArgumentNullException.ThrowIfNull(map);

        // Region slots live on the stack and are found by linear search, so each distinct region
        // the sweep touches gets one slot and one Mark call. A span of 2 * Reach + 1 cells touches
        // at most (2 * Reach + 7) / 8 + 1 regions along each axis.
        int slots = (((2 * Reach) + 7) / 8) + 1;
        Span<long> regionXs = stackalloc long[slots * slots];
        Span<long> regionZs = stackalloc long[slots * slots];
        Span<ulong> masks = stackalloc ulong[slots * slots];
        int regionCount = 0;

        for (int dz = -Reach; dz <= Reach; dz++)
        {
            int half = _halfWidths[dz + Reach];
            long rowZ = cellZ + dz;
            long xStart = cellX - half;
            long xEnd = cellX + half;

            // Split the inclusive row at region boundaries, eight cells apart; the scan runs
            // across as many regions as it takes.
            for (long x = xStart; x <= xEnd;)
            {
                var (region, bit) = ExploredMap.Locate(x, rowZ);
                // The code takes bit % 8 as the cell's column in its region's eight-cell row, so a
                // run may take at most 8 - column cells before the next region starts; column 5
                // with 10 cells left gives width 3.
                int column = bit % ExploredMap.CellsPerRegionSide;
                int width = (int)Math.Min(ExploredMap.CellsPerRegionSide - column, xEnd - x + 1);
                // Width ones shifted up to the bit of the run's first cell: width 3 at bit 21 sets
                // bits 21 to 23.
                ulong segment = ((1UL << width) - 1UL) << bit;

                int index = 0;
                while (index < regionCount && (regionXs[index] != region.X || regionZs[index] != region.Z))
                {
                    index++;
                }
                if (index == regionCount)
                {
                    regionXs[regionCount] = region.X;
                    regionZs[regionCount] = region.Z;
                    masks[regionCount] = 0UL;
                    regionCount++;
                }
                masks[index] |= segment;

                x += width;
            }
        }

        int newCells = 0;
        for (int index = 0; index < regionCount; index++)
        {
            RegionCoord region = new(regionXs[index], regionZs[index]);
            ulong added = map.Mark(region, masks[index]);
            // The bits Mark returns are taken as the newly set cells; a region with none adds
            // nothing to the count or the list.
            if (added == 0)
            {
                continue;
            }
            newCells += (int)ulong.PopCount(added);
            revealed?.Add(new RegionCells(region, added));
        }
        return newCells;
    }
}
