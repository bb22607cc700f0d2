/*
 * Names what an interaction can target, from ground items to edges.
 */
namespace ObroLor.Core.Networking;

/// <summary>What an interaction is aimed at.</summary>
public enum InteractTargetKind
{
    GroundItem,
    Character,
    Pickup,
    Edge,
}
