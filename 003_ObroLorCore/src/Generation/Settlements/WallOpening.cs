/*
 * Says whether a wall has no opening, a door or a window.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>What opening a wall has.</summary>
public enum WallOpening
{
    None,
    Door,
    Window,
}
