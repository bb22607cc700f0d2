/*
 * The grid buildings, yards and the ruin are laid out on: 1.5m cells (the pitch the settlement
 * generator lays walls, doors and yards on), cell 0 starting at world metre 0.
 */
namespace ObroLor.Core.World;

/// <summary>The construction grid: cells of <see cref="CellSize"/> metres from the world origin.</summary>
public static class ConstructionGrid
{
    /// <summary>Metres per construction cell.</summary>
    public const double CellSize = 1.5;

    /// <summary>The cell that holds a world coordinate.</summary>
    public static long CellOf(double metres) => (long)Math.Floor(metres / CellSize);

    /// <summary>The world coordinate of a cell's low edge.</summary>
    public static double MinOf(long cell) => cell * CellSize;
}
