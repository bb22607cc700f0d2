/*
 * Lists why a traversal was refused, from nothing in reach to the character being busy.
 */
namespace ObroLor.Core.Simulation.Movement;

/// <summary>Why a traversal was refused.</summary>
public enum TraversalRefusal : byte
{
    None,
    NothingInReach,
    TooHigh,
    TooWide,
    NoRoom,
    CannotClimb,
    TooHeavy,
    TooTired,
    Busy,
}
