/*
 * A generated pickup and its identity. The id is its position in generation: region, source and
 * slot, ordered in that sequence, so all of a region's pickups sit together in a sorted set and
 * TakenPickupTable can bound a view with (region, 0, int.MinValue)..(region, 255, int.MaxValue).
 */
using ObroLor.Core.Items;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Forage;

/// <summary>A generated pickup's stable id.</summary>
public readonly record struct GeneratedPickupId(RegionCoord Region, ForageSource Source, int Slot)
    : IComparable<GeneratedPickupId>
{
    public int CompareTo(GeneratedPickupId other)
    {
        int order = Region.CompareTo(other.Region);
        if (order != 0)
        {
            return order;
        }

        order = ((byte)Source).CompareTo((byte)other.Source);
        return order != 0 ? order : Slot.CompareTo(other.Slot);
    }

    public override string ToString() => $"pickup {Source} {Slot} in {Region}";
}

/// <summary>
/// One generated pickup lying in its region: what it is, how many, and where (local metres).
/// </summary>
public readonly record struct ForagePickup(
    GeneratedPickupId Id,
    ItemDefinitionId Item,
    int Count,
    float LocalX,
    float LocalZ,
    float BaseHeight,
    float Rotation)
{
    /// <summary>Where the pickup lies in the world.</summary>
    public WorldPosition Position => WorldPosition.Create(Id.Region, LocalX, BaseHeight, LocalZ);
}
