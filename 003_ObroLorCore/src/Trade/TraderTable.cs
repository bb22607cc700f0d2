/*
 * Keeps each trader's current state keyed by NpcId in a sorted dictionary, so enumeration always
 * follows id order; Set replaces by id and TryGet looks one up.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Characters;

namespace ObroLor.Core.Trade;

/// <summary>
/// Every trader the book knows, by who she is ([SYSTEMS.Trading]).
/// </summary>
public sealed class TraderTable
{
    /// <summary>
    /// Sorted by NpcId's default comparer, which fixes the order All yields.
    /// </summary>
    private readonly SortedDictionary<NpcId, TraderState> _traders = new();

    public int Count => _traders.Count;

    /// <summary>They in id order, so the saved shape does not wander.</summary>
    public IEnumerable<TraderState> All => _traders.Values;

    /// <summary>Sets her down on the table, replacing whatever was there.</summary>
    public void Set(TraderState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The indexer adds or overwrites, so setting the same trader twice keeps only the last
        // state.
        _traders[state.Trader] = state;
    }

    /// <summary>Into <paramref name="state"/> and true when the table knows this trader.</summary>
    public bool TryGet(NpcId trader, out TraderState state) =>
        _traders.TryGetValue(trader, out state!);
}
