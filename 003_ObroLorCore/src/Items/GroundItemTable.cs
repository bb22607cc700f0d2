/*
 * Holds ground stacks in a list sorted by ascending identity, plus a map from each region to the
 * sorted identities lying in it. Spawn takes the next identity from the counter and appends, so
 * the list stays sorted without any sort. Loading must call RestoreNextId on the empty table
 * before any Restore, and Restore only accepts identities above the last one and below the
 * counter. Every change to a stack goes through Index and Unindex so the region map and the list
 * agree, and every lookup binary searches the list by identity.
 */
namespace ObroLor.Core.Items;

using System.Diagnostics.CodeAnalysis;
using ObroLor.Core.World;

/// <summary>
/// Stacks on the ground. Like everything else, they are kept in identity order and in a
/// per-region index, so saving and drawing never depend on the order things arrived.
/// </summary>
public sealed class GroundItemTable
{
    /// <summary>
    /// Sorted by ascending identity at all times, which IndexOf's binary search depends on.
    /// </summary>
    private readonly List<GroundItem> _items = [];
    /// <summary>
    /// Maps a region to the identities lying in it; a region with no stacks has no entry at all.
    /// </summary>
    private readonly Dictionary<RegionCoord, SortedSet<GroundItemId>> _byRegion = [];

    /// <summary>
    /// The next stack to be given an identity.
    /// </summary>
    public ulong NextId { get; private set; } = 1;

    public int Count => _items.Count;

    public IReadOnlyList<GroundItem> All => _items;

    /// <summary>
    /// Drops a stack on the ground.
    /// </summary>
    public GroundItem Spawn(ItemStack item, WorldPosition position)
    {
        if (item.IsEmpty)
        {
            throw new System.ArgumentException("An empty stack cannot lie on the ground.", nameof(item));
        }

        // The counter only grows, so each new identity is above every one already in the list and
        // appending keeps the list sorted.
        var dropped = new GroundItem(new GroundItemId(NextId++), item, position);
        _items.Add(dropped);
        Index(dropped);

        return dropped;
    }

    /// <summary>
    /// Puts back the next identity, loaded from a save.
    /// </summary>
    internal void RestoreNextId(ulong nextId)
    {
        // A counter set after stacks exist could hand out an identity below or equal to one
        // already in the list.
        if (_items.Count > 0 || nextId < 1)
        {
            throw new System.InvalidOperationException("Only an empty table's counter can be restored, to at least 1.");
        }

        NextId = nextId;
    }

    /// <summary>
    /// Adds a stack loaded from a save, with its identity already allocated.
    /// </summary>
    internal void Restore(GroundItem item)
    {
        // Zero is never allocated, anything at or past the counter would later collide with a
        // spawned stack, and each restored identity must be above the last so the list stays
        // sorted.
        if (item.Item.IsEmpty
            || item.Id.Value == 0
            || item.Id.Value >= NextId
            || (_items.Count > 0 && _items[^1].Id.CompareTo(item.Id) >= 0))
        {
            throw new System.InvalidOperationException(
                $"{item.Id} cannot be restored: empty, out of order or past the counter.");
        }

        _items.Add(item);
        Index(item);
    }

    /// <summary>
    /// The stacks in a region, in identity order.
    /// </summary>
    public IEnumerable<GroundItem> InRegion(RegionCoord region)
    {
        if (!_byRegion.TryGetValue(region, out var ids))
        {
            yield break;
        }

        foreach (var id in ids)
        {
            yield return _items[IndexOf(id)];
        }
    }

    public bool TryGet(GroundItemId id, out GroundItem item)
    {
        var index = IndexOf(id);
        item = index >= 0 ? _items[index] : default;
        return index >= 0;
    }

    /// <summary>
    /// Replaces a stack, for when picking some up leaves the rest behind.
    /// </summary>
    public void Set(GroundItem item)
    {
        var index = IndexOf(item.Id);
        if (index < 0)
        {
            throw new KeyNotFoundException($"{item.Id} does not exist.");
        }

        // The old entry is unindexed first because the replacement may lie in a different region.
        Unindex(_items[index]);
        _items[index] = item;
        Index(item);
    }

    public bool Remove(GroundItemId id)
    {
        var index = IndexOf(id);
        if (index < 0)
        {
            return false;
        }

        Unindex(_items[index]);
        _items.RemoveAt(index);
        return true;
    }

    private void Index(GroundItem item)
    {
        if (!_byRegion.TryGetValue(item.Position.Region, out var ids))
        {
            ids = [];
            _byRegion[item.Position.Region] = ids;
        }

        ids.Add(item.Id);
    }

    private void Unindex(GroundItem item)
    {
        if (_byRegion.TryGetValue(item.Position.Region, out var ids)
            && ids.Remove(item.Id)
            && ids.Count == 0)
        {
            _byRegion.Remove(item.Position.Region);
        }
    }

    private int IndexOf(GroundItemId id)
    {
        var low = 0;
        var high = _items.Count - 1;

        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            var comparison = _items[middle].Id.CompareTo(id);
            if (comparison == 0)
            {
                return middle;
            }

            if (comparison < 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        // A miss returns the bitwise complement of the insertion point, which is always negative;
        // callers here only test for below zero.
        return ~low;
    }
}
