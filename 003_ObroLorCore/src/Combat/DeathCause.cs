/*
 * Names the causes a character's death can be recorded with.
 */
namespace ObroLor.Core.Combat;

/// <summary>What a character died of.</summary>
public enum DeathCause : byte
{
    Wounds,
    Bleeding,
    Debug,
}
