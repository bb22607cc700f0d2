/*
 * Tells a ledge from a cliff where the ground drops.
 */
namespace ObroLor.Core.Generation.Regions;

/// <summary>How sharp a drop in the ground is.</summary>
public enum EdgeClass : byte
{
    Ledge,
    Cliff,
}
