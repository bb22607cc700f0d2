/*
 * Holds one trader's shelves and coin purse as an immutable record. CountOf reads a shelf line,
 * and WithChange returns a copy with one line's count shifted, leaving the original untouched.
 */
using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Items;

namespace ObroLor.Core.Trade;

/// <summary>
/// One of the orders' people as the book knows her: what she stocks and what
/// she has to spare.
/// </summary>
public sealed record TraderState(
    NpcId Trader,
    string Definition,
    ImmutableArray<TraderStock> Stock,
    int Coins,
    long LastRestockDay)
{
    /// <summary>What is on her shelf of <paramref name="item"/> right now.</summary>
    public int CountOf(ItemDefinitionId item)
    {
        // Lines are scanned in order and the first line matching the item decides the count.
        foreach (var stock in Stock)
            if (stock.Item == item)
                return stock.Count;
        // An item with no shelf line counts as zero.
        return 0;
    }

    /// <summary>The shelves after <paramref name="delta"/> of <paramref name="item"/> in or out.</summary>
    public TraderState WithChange(ItemDefinitionId item, int delta)
    {
        var builder = Stock.ToBuilder();
        for (var index = 0; index < builder.Count; index++)
        {
            if (builder[index].Item != item)
                continue;
            // The delta is added as given: a count of 5 with a delta of -2 becomes 3.
            builder[index] = builder[index] with { Count = builder[index].Count + delta };
            return this with { Stock = builder.ToImmutable() };
        }
        // An item with no shelf line gets no new line; the same state comes back.
        return this;
    }
}

/// <summary>A line of a trader's book: his count of an item definition.</summary>
public readonly record struct TraderStock(ItemDefinitionId Item, int Count);
