/*
 * The sampling of one region's grids (heights, surfaces, water levels, rock), taken from WorldGrid
 * so the two never disagree: 65 samples per edge over 64 cells of 1m. SurfaceMap reads the same
 * samples as surface cells.
 */
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Regions;

/// <summary>One region's sample grid.</summary>
public static class RegionGrid
{
    /// <summary>Samples per region edge (65); every grid array holds its square.</summary>
    public const int SampleCount = WorldGrid.SamplesPerRegionEdge;
}

/// <summary>A region's surface map: one surface per sample, indexed 0..CellsPerEdge on each axis.</summary>
public static class SurfaceMap
{
    /// <summary>Cells per region edge; the map has one more sample than this per edge.</summary>
    public const int CellsPerEdge = WorldGrid.CellsPerRegion;

    /// <summary>Metres per surface cell.</summary>
    public const double CellSize = WorldGrid.CellSize;
}
