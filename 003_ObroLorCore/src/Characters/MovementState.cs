/*
 * Lists what a character's limbs are doing, stored in a byte; Wade and Swim cover the water.
 */
namespace ObroLor.Core.Characters;

/// <summary>What a character is doing with its limbs (not where it is looking).</summary>
public enum MovementState : byte
{
    Idle,
    Walk,
    Run,
    /// <summary>In the water and walking.</summary>
    Wade,
    Sprint,
    Swim,
}
