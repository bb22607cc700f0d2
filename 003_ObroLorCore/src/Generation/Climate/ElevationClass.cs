/*
 * Ranks how high ground lies, stored in a byte: lowland, upland or mountain.
 */
namespace ObroLor.Core.Generation.Climate;

/// <summary>How high a place lies.</summary>
public enum ElevationClass : byte
{
    Lowland,
    Upland,
    Mountain,
}
