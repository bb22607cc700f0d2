/*
 * Maps each loot key to that player's per-line withdrawal counts for one container, held in a
 * sorted dictionary so that enumeration follows LootKey order. Callers read counts with TakenBy,
 * replace them whole with Set, and use RemoveLootable to drop every player's counts for one
 * container at once. An absent key reads as an empty array, which LootRules.Remaining treats as
 * nothing taken.
 */
using System.Collections.Immutable;

namespace ObroLor.Core.Loot;

/// <summary>
/// How much of each container's loot has been taken, by whom.
///
/// Kept as counts rather than a flag per item, because that is the whole of what is true about a
/// container: its contents are a function of the key, and what a player has done to it so far is
/// only ever a number of withdrawals. The one thing that could not be derived is that, and it is
/// the thing that cannot change again for a given key — there is no roll that would give the
/// items back. That is what makes this the one loot state that is authoritative rather than
/// rebuilt.
///
/// One entry per line as an immutable array because this lives inside the world state and the
/// world state is replaced wholesale under adopt. Nobody edits it in place.
/// </summary>
public sealed class LootStateTable
{
    /// <summary>
    /// Number of keys with a recorded entry, not the number of items taken.
    /// </summary>
    public int Count => _taken.Count;

    /// <summary>
    /// Exposes the dictionary itself rather than a copy, in LootKey order, so it reflects any later
    /// Set or removal.
    /// </summary>
    public IEnumerable<KeyValuePair<LootKey, ImmutableArray<int>>> All => _taken;

    /// <summary>Empty for a key that has never been taken from, which is every key until the first
    /// taker.</summary>
    public ImmutableArray<int> TakenBy(LootKey key) => _taken.TryGetValue(key, out ImmutableArray<int> taken)
        ? taken
        : ImmutableArray<int>.Empty;

    /// <summary>
    /// Replaces any earlier array for the key instead of adding to it, so the caller passes the
    /// full per-line totals; storing an empty array still leaves the key present and counted.
    /// </summary>
    public void Set(LootKey key, ImmutableArray<int> taken) => _taken[key] = taken;

    /// <summary>
    /// Forgets every trace of a lootable — its recorded pick from every player, not just one.
    ///
    /// This exists for container removal. The dig it is here for is permanent, and that is a
    /// statement about the world's own state rather than about how long the node exists: a site
    /// that has been stranded in the generator's output outlives every node that was ever standing
    /// on it, and removing that last node is not the moment those counts became unreachable, it
    /// is the first chance to say so. Leaving them behind would leave a record of what someone
    /// took from something, keyed by an id now nothing has, indefinitely, which is exactly the
    /// unbounded growth this was given a home to avoid.
    ///
    /// Keyed by <see cref="LootKey.Lootable"/> rather than by position, because position is what
    /// has moved and the pick travels with its lootable.
    /// </summary>
    public void RemoveLootable(LootableId lootable)
    {
        // Keys are collected first and removed afterwards, because removing from a
        // SortedDictionary while enumerating its Keys throws.
        List<LootKey> matching = new List<LootKey>();

        // Scans every key, since the ordering puts seed and region before lootable and one
        // lootable cannot be looked up directly.
        foreach (LootKey key in _taken.Keys)
        {
            if (key.Lootable == lootable)
            {
                matching.Add(key);
            }
        }

        foreach (LootKey key in matching)
        {
            // Removes every player's entry for the lootable across all seeds and regions, and a
            // lootable with no entries leaves the table unchanged.
            _taken.Remove(key);
        }
    }

    /// <summary>
    /// Ordered by LootKey.CompareTo, whereas a plain Dictionary does not guarantee any enumeration
    /// order.
    /// </summary>
    private readonly SortedDictionary<LootKey, ImmutableArray<int>> _taken = new SortedDictionary<LootKey, ImmutableArray<int>>();
}
