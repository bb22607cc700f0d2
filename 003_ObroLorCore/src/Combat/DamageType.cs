/*
 * Names the two kinds of damage a blow can do.
 */
namespace ObroLor.Core.Combat;

/// <summary>What kind of damage a blow does.</summary>
public enum DamageType : byte
{
    Cut,
    Blunt,
}
