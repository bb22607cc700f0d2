/*
 * Lists the ways a character gets over or through an obstacle, stored in a byte. None is the
 * default zero value, so a fresh field reads as no traversal.
 */
namespace ObroLor.Core.Characters;

/// <summary>One way of getting over or past something the foot path could not: vaulting it,
/// climbing it, or pushing through it.</summary>
public enum TraversalKind : byte
{
    None,

    /// <summary>Going over something low enough to clear without climbing.</summary>
    Vault,

    /// <summary>Up something too high to vault.</summary>
    Climb,

    /// <summary>Pushing through (rather than stepping around) thick ground or bank cover.</summary>
    Trip,
}
