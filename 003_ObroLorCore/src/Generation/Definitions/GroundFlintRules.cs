/*
 * Reads the loose-flint item and its grid cell size, accepts only sizes that split the 64 m region
 * into whole cells, and derives how many cells span one region edge.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Items;
using ObroLor.Core.Data;
using ObroLor.Core.World;

/// <summary>
/// "ground_flint" — the flint that lies loose on the forest floor, found while foraging. One patch
/// occupies a <c>cell_size</c> - metre cell of the world grid.
/// </summary>
/// <remarks>
/// <c>cell_size</c> must divide the 64 m region exactly, so every region holds a whole number of cells.
/// </remarks>
/// <param name="Item">The loose item.</param>
/// <param name="CellSize">Side of one grid cell in metres; one patch per cell.</param>
public sealed record GroundFlintRules(ItemDefinitionId Item, int CellSize)
{
    /// <summary>One region edge in grid cells — how many cells a 64 m region is wide.</summary>
    public int CellsPerRegionEdge => RegionCoord.SizeInMetres / CellSize;

    /// <summary>
    /// Example: cell_size 16 passes because 64 % 16 is 0, which gives 4 cells per edge; cell_size
    /// 24 leaves a remainder of 16 and throws the cell_size field error.
    /// </summary>
    public static GroundFlintRules Read(DataObject data) =>
        new(new ItemDefinitionId(data.GetString("item")), data.GetInt("cell_size", 1, RegionCoord.SizeInMetres) is var size
            && RegionCoord.SizeInMetres % size is 0
                ? size
                : throw data.Error("cell_size", $"must divide the region size ({RegionCoord.SizeInMetres} m) exactly"));
}
