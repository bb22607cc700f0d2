/*
 * Holds one generated region's data together with its forage pickups and resolves a pickup id to
 * its pickup. TryGetPickup first rejects ids from other regions by comparing coordinates, then
 * binary-searches the pickup array. The constructor stores that array as given, so the caller must
 * pass it sorted ascending by Id.
 */
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation;

/// <summary>
/// One generated region — the record a <see cref="GeneratedPickupId"/> is looked up in:
/// its typed, generated <see cref="RegionData"/> and its pickup catalogue, already in id
/// order.
/// </summary>
public sealed class GeneratedRegion
{
    /// <summary>
    /// The order here must be the one Id.CompareTo defines; in an array out of that order,
    /// TryGetPickup can miss pickups that are present.
    /// </summary>
    private readonly ForagePickup[] _forage;

    /// <summary>Creates a generated region from already-checked Data and a sorted catalogue.</summary>
    public GeneratedRegion(RegionData data, ForagePickup[] forage)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(forage);

        Data = data;
        _forage = forage;
    }

    /// <summary>The region this record is of (its Data's coordinates).</summary>
    public RegionCoord Coord => Data.Coord;

    /// <summary>The generated Data — the payload every typed reader reads.</summary>
    public RegionData Data { get; }

    /// <summary>
    /// Every pickup the region generated, in catalogue order.
    /// </summary>
    public IReadOnlyList<ForagePickup> Forage => _forage;

    /// <summary>
    /// Finds the pickup an id names — a binary search over the id-ordered catalogue —
    /// false if the id names another region or nothing this one generated.
    /// </summary>
    public bool TryGetPickup(GeneratedPickupId id, out ForagePickup pickup)
    {
        // The out parameter is set before any return, so a failed lookup always leaves pickup at
        // its default.
        pickup = default;
        if (id.Region != Coord)
        {
            return false;
        }

        int low = 0;
        // An empty catalogue gives high = -1, so the loop never runs and the lookup returns false.
        int high = _forage.Length - 1;
        while (low <= high)
        {
            // Taking mid as low plus half the gap avoids the overflow that low + high could reach.
            int mid = low + ((high - low) / 2);
            int order = _forage[mid].Id.CompareTo(id);
            if (order == 0)
            {
                pickup = _forage[mid];
                return true;
            }

            if (order < 0)
            {
                // With five pickups and the target at index 3, mid 2 compares lower and low
                // becomes 3, then mid 3 matches.
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return false;
    }
}
