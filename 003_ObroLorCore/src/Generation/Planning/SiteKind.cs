/*
 * Lists the kinds of site that world planning can place.
 */
namespace ObroLor.Core.Generation.Planning;

/// <summary>What a planned site is.</summary>
public enum SiteKind
{
    Village,
    Ruin,
    WolfTerritory,
    Meadow,
    Pond,
    Outcrop,
}
