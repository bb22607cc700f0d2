/*
 * Judges a barter offer against one trader and returns an accepted or refused outcome. Evaluate
 * merges each side per item, prices both sides, checks both parties' holdings and the balance,
 * then fits the player's gains under the carry limit before building the trader's new shelves and
 * coins. AddAll applies the taken goods to an inventory, and TryMerge validates and sums the offer
 * lines. The checks run in a fixed order, so the first one that fails names the refusal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Trade.Definitions;

namespace ObroLor.Core.Trade;

/// <summary>
/// Deciding a trade with a trader through her book alone
/// ([SYSTEMS.Trading], [SYSTEMS.OutfittingMenu], [SYSTEMS.TradeMenu]): the
/// offer, who she is and what she holds, what the player holds and can
/// carry, and the catalogue's worths priced through
/// <see cref="TraderPricing.SaleValue"/> and
/// <see cref="TraderPricing.PurchaseCost"/>.
/// </summary>
public static class TradeRules
{
    /// <summary>
    /// The most of any one line of an offer, and of any one item summed over
    /// the lines of one side.
    /// </summary>
    public const int MaxLineCount = 10_000;

    /// <summary>
    /// What this offer comes to. The offer must balance: the value of what
    /// the player gives up — at each good's sale price — must reach what she
    /// gets — at each good's purchase price; the trader's currency counts at
    /// face value. An empty side is legal and costs nothing.
    /// </summary>
    /// <remarks>
    /// <paramref name="allocate"/> hands out the instance ids of individual
    /// items taken. They are drawn in item-definition order, so the result
    /// does not depend on hash order, and only once the trade is accepted.
    /// </remarks>
    public static TradeOutcome Evaluate(
        TraderDefinition trader,
        TraderState state,
        Inventory inventory,
        ImmutableArray<TradeLine> give,
        ImmutableArray<TradeLine> take,
        ItemDefinitions items,
        double carryLimit,
        Func<ItemInstanceId> allocate)
    {
        ArgumentNullException.ThrowIfNull(trader);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(allocate);

        // The give lines merge into stake and the take lines into keep; a bad line on either side
        // refuses the whole offer.
        if (!TryMerge(give, items, out var stake) || !TryMerge(take, items, out var keep))
            return TradeOutcome.Refused(TradeRefusal.InvalidOffer);
        if (stake.Count == 0 && keep.Count == 0)
            return TradeOutcome.Refused(TradeRefusal.EmptyOffer);

        long paid = 0, cost = 0;
        foreach (var (item, count) in stake)
        {
            // Currency counts at face value: giving 50 coins adds 50 to paid.
            if (item == trader.Currency)
            {
                paid += count;
                continue;
            }
            var good = trader.FindGood(item);
            // One good the trader does not buy refuses the whole offer, even if the rest would
            // balance.
            if (good is null || !good.Buys)
                return TradeOutcome.Refused(TradeRefusal.NotWanted);
            // The price depends on the trader's current shelf count of the item as well as on the
            // count offered.
            paid += TraderPricing.SaleValue(trader, good, items.Get(item).Value,
                state.CountOf(item), count);
        }
        foreach (var (item, count) in keep)
        {
            if (item == trader.Currency)
            {
                cost += count;
                continue;
            }
            var good = trader.FindGood(item);
            if (good is null || !good.Sells)
                return TradeOutcome.Refused(TradeRefusal.NotForSale);
            cost += TraderPricing.PurchaseCost(trader, good, items.Get(item).Value,
                state.CountOf(item), count);
        }

        // Counts are already summed per item, so two give lines of 3 arrows need 6 in the
        // inventory.
        foreach (var (item, count) in stake)
            if (InventoryRules.CountOf(inventory, item) < count)
                return TradeOutcome.Refused(TradeRefusal.PlayerLacksItems);
        foreach (var (item, count) in keep)
        {
            // Currency is checked against the coin purse and goods against the shelf.
            var held = item == trader.Currency ? state.Coins : state.CountOf(item);
            if (held < count)
                return TradeOutcome.Refused(item == trader.Currency
                    ? TradeRefusal.TraderLacksCoins
                    : TradeRefusal.TraderLacksGoods);
        }
        // Equal totals are enough: goods worth 80 plus 20 coins pay 100 and meet a cost of 100.
        if (paid < cost)
            return TradeOutcome.Refused(TradeRefusal.Unbalanced);

        // The carry limit is judged once the giving is done; a dry run with
        // throwaway ids leaves the real allocator untouched on refusal.
        var gone = inventory;
        // The player's holdings were checked above, so each removal's success flag is not
        // consulted here.
        foreach (var (item, count) in stake)
            InventoryRules.TryRemove(gone, item, count, items, out gone);
        // Throwaway ids count down from ulong.MaxValue, so each one in the dry run is distinct.
        var placeholder = ulong.MaxValue;
        if (AddAll(gone, keep, items, carryLimit,
            () => new ItemInstanceId(placeholder--), trader) is null)
            return TradeOutcome.Refused(TradeRefusal.CannotCarry);
        // The second pass uses the same inputs that passed the dry run, so the null-forgiving
        // operator relies on that pass having succeeded.
        var result = AddAll(gone, keep, items, carryLimit, allocate, trader)!;

        // Goods the player gives go onto the shelves and goods she takes come off; currency moves
        // the purse instead.
        var shelves = state;
        var coins = state.Coins;
        foreach (var (item, count) in stake)
        {
            if (item == trader.Currency)
                coins += count;
            else
                shelves = shelves.WithChange(item, count);
        }
        foreach (var (item, count) in keep)
        {
            if (item == trader.Currency)
                coins -= count;
            else
                shelves = shelves.WithChange(item, -count);
        }
        // The outcome carries both totals alongside the new inventory and trader state.
        return TradeOutcome.Accepted(result, shelves with { Coins = coins }, paid, cost);
    }

    /// <summary>
    /// What the player takes, added to her inventory: individuals one by one
    /// at the trader's sold quality, each with a drawn id, and stackables as
    /// one amount. Null when the carry limit does not fit the whole.
    /// </summary>
    private static Inventory? AddAll(
        Inventory inventory,
        SortedDictionary<ItemDefinitionId, int> taken,
        ItemDefinitions items,
        double carryLimit,
        Func<ItemInstanceId> allocate,
        TraderDefinition trader)
    {
        // Every individual item taken gets the same quality, the trader's sold quality.
        var quality = ItemQuality.FromHalfStars(trader.SoldQualityHalfStars);
        foreach (var (item, count) in taken)
        {
            var definition = items.Get(item);
            // Individuals are added one unit at a time, so allocate is called once per unit, in
            // item-definition order.
            if (definition.IsIndividual)
                for (var repeat = 0; repeat < count; repeat++)
                {
                    var (added, stored) = InventoryRules.Add(inventory,
                        definition.CreateIndividual(allocate(), quality), items, carryLimit);
                    // If any single unit fails to fit, the whole addition fails.
                    if (stored != 1)
                        return null;
                    inventory = added;
                }
            else
            {
                // Stackables go in as one stack; a partial store counts as failure.
                var (added, stored) = InventoryRules.Add(inventory,
                    ItemStack.Stack(item, count), items, carryLimit);
                if (stored != count)
                    return null;
                inventory = added;
            }
        }
        return inventory;
    }

    /// <summary>
    /// The offer summed per item, in item order. False for a line below one
    /// or above <see cref="MaxLineCount"/>, an unknown definition, or a sum
    /// above <see cref="MaxLineCount"/>.
    /// </summary>
    private static bool TryMerge(
        ImmutableArray<TradeLine> lines,
        ItemDefinitions items,
        out SortedDictionary<ItemDefinitionId, int> merged)
    {
        // The dictionary is created before any check, so it is non-null even when false is
        // returned.
        merged = new SortedDictionary<ItemDefinitionId, int>();
        // A default array is treated as an empty side.
        if (lines.IsDefault)
            return true;
        foreach (var line in lines)
        {
            if (line.Count < 1
                || line.Count > MaxLineCount
                || items.Find(line.Item) is null)
                return false;
            // Repeated items are summed: lines of 6,000 and 5,000 for one item make 11,000, which
            // exceeds the limit and fails.
            var sum = merged.GetValueOrDefault(line.Item) + line.Count;
            if (sum > MaxLineCount)
                return false;
            merged[line.Item] = sum;
        }
        return true;
    }
}
