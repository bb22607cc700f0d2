/*
 * Names where a building component goes: floor, wall or roof.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>Where a part of a building goes.</summary>
public enum ComponentSlot
{
    Floor,
    Wall,
    Roof,
}
