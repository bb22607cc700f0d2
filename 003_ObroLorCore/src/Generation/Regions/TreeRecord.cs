/*
 * A generated tree and its stable identity: the region it stands in and its slot there. Ids order
 * by region (RegionCoord's order), then slot. The record's fields are in the order
 * GenerationDigest hashes them.
 */
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Regions;

/// <summary>A tree's stable id: its region and its slot in that region.</summary>
public readonly record struct TreeId(RegionCoord Region, int Slot) : IComparable<TreeId>
{
    public int CompareTo(TreeId other)
    {
        int order = Region.CompareTo(other.Region);
        return order != 0 ? order : Slot.CompareTo(other.Slot);
    }

    public override string ToString() => $"tree {Slot} in {Region}";
}

/// <summary>
/// One generated tree: position local to its region, metres; rotation in radians; tint 0..1.
/// </summary>
public readonly record struct TreeRecord(
    TreeId Id,
    TreeSpeciesId Species,
    float LocalX,
    float LocalZ,
    float BaseHeight,
    float Height,
    float TrunkRadius,
    float CanopyRadius,
    float CanopyBase,
    float Rotation,
    float Tint);
