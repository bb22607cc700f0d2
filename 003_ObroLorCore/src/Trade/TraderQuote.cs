using System.Collections.Immutable;
using ObroLor.Core.Items;

namespace ObroLor.Core.Trade;

/// <summary>
/// One line of a trader's book as the interface draws it: what they trade,
/// how much of it they have, and the two price runs ([SYSTEMS.Trading]).
/// </summary>
public readonly record struct TraderQuote(
    ItemDefinitionId Item,
    int Stock,
    bool Buys,
    bool Sells,
    ImmutableArray<int> BuyPrices,
    ImmutableArray<int> SellPrices);
