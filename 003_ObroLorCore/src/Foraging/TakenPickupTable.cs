/*
 * Records taken generated pickups in a sorted set, so taking a pickup twice changes nothing and
 * one region's takings can be read as a range of the set.
 */
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.World;

namespace ObroLor.Core.Foraging;

/// <summary>
/// The generated pickups a player has taken.
///
/// Kept as a sorted set of stable identifiers, so a pickup once taken stays
/// gone when its ground is generated again, and a region's takings can be
/// read in identifier order.
/// </summary>
public sealed class TakenPickupTable
{
    private readonly SortedSet<GeneratedPickupId> _taken = [];

    public int Count => _taken.Count;

    public IEnumerable<GeneratedPickupId> All => _taken;

    public bool IsTaken(GeneratedPickupId id)
    {
        return _taken.Contains(id);
    }

    /// <summary>The takings in one region, in identifier order.</summary>
    public IEnumerable<GeneratedPickupId> InRegion(RegionCoord region)
    {
        // The bounds pair this region with the lowest and highest source and index, so the view
        // covers the region's ids when they sort by region first; the view is live, not a copy.
        return _taken.GetViewBetween(
            new GeneratedPickupId(region, default, int.MinValue),
            new GeneratedPickupId(region, (ForageSource)byte.MaxValue, int.MaxValue));
    }

    /// <returns>False when the pickup was taken already.</returns>
    public bool Take(GeneratedPickupId id)
    {
        return _taken.Add(id);
    }
}
