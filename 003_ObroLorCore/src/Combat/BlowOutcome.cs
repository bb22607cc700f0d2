/*
 * Lists how a blow that was struck ended: landed, blocked or parried.
 */
namespace ObroLor.Core.Combat;

/// <summary>How a struck blow ended.</summary>
public enum BlowOutcome : byte
{
    Landed,
    Blocked,
    Parried,
}
