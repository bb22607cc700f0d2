/*
 * Names the footprint shapes a structure can have: box, circle or rail.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>The shape of a structure's footprint.</summary>
public enum FootprintKind
{
    Box,
    Circle,
    Rail,
}
