/*
 * Names the four sides of a cell by axis and end.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>One side of a cell.</summary>
public enum CellSide
{
    MinX,
    MaxX,
    MinZ,
    MaxZ,
}
