/*
 * Fixes the ground's measurements as constants, deriving the sample count from the cell count so
 * the two stay in step.
 */
namespace ObroLor.Core.World;

/// <summary>
/// The open-world's ground, measured. A region is 64m x 64m.
/// 65x65 height samples form a 64x64 grid of 1m cells.
/// </summary>
public static class WorldGrid
{
    public const int RegionSize = 64;                       // metres per region edge
    public const double CellSize = 1.0;                     // metres per cell
    /// <summary>
    /// Not computed from RegionSize, so changing one means changing both.
    /// </summary>
    public const int CellsPerRegion = 64;                   // cells per edge = RegionSize / CellSize
    public const int SamplesPerRegionEdge = CellsPerRegion + 1;   // 65 height samples per edge

}
