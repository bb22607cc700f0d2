/*
 * Ranks one body part's injury, from None up to Severe.
 */
namespace ObroLor.Core.Combat;

/// <summary>How badly one body part is hurt.</summary>
public enum InjuryLevel : byte
{
    None,
    Light,
    Serious,
    Severe,
}
