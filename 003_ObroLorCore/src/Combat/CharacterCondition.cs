/*
 * Ranks a character's overall hurt, from Unhurt up to Dying.
 */
namespace ObroLor.Core.Combat;

/// <summary>How badly hurt a character is as a whole.</summary>
public enum CharacterCondition : byte
{
    Unhurt,
    Hurt,
    BadlyHurt,
    Dying,
}
