/*
 * Names where forage comes from; values start at 1, so the default zero is no named source.
 */
namespace ObroLor.Core.Generation.Forage;

/// <summary>Where a piece of forage comes from.</summary>
public enum ForageSource : byte
{
    FallenBranch = 1,
    BankFlint,
    GroundFlint,
}
