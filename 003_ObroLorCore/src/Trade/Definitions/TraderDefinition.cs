/*
 * Builds a TraderDefinition from one authored trader clause. Every scalar field is read with its
 * range, and each goods entry is read through TradeGoodDefinition.Read. The list is then checked
 * as a whole. The cross-entry rules (no item twice, and never the currency) can only be tested
 * once all entries exist, so the record is built first and dropped if a check throws. FindGood
 * then looks an item up in the checked list.
 */
using System.Collections.Generic;
using ObroLor.Core.Data;
using ObroLor.Core.Items;

namespace ObroLor.Core.Trade.Definitions;

/// <summary>
/// One kind of trader, as authored: what he trades in, and how his purse and stock behave.
/// </summary>
/// <remarks>
/// Each good may be listed only once, and the trader's currency may not be listed as a good.
/// </remarks>
/// <param name="Id">Name of this kind of trader.</param>
/// <param name="Currency">The trader's item currency.</param>
/// <param name="TradeReach">Coin the trader reaches for per step of the player's standing.</param>
/// <param name="BuyFraction">Fraction of the base price the trader starts at when buying from the
/// player.</param>
/// <param name="SellMarkup">Factor above base the trader starts from when selling to the
/// player.</param>
/// <param name="StartingCoins">Coins on hand at the start of a run.</param>
/// <param name="CoinTarget">Coin level the trader's purse settles toward.</param>
/// <param name="CoinDrift">Fraction of the gap to <see cref="CoinTarget"/> the coin closes each game
/// day.</param>
/// <param name="RestockHour">Hour of the in-world day stock renews at, in <c>[0, 24)</c>.</param>
/// <param name="SoldQualityHalfStars">The quality, in half stars, of the goods this trader
/// sells.</param>
/// <param name="Goods">What the trader trades in, one entry per item: see
/// <see cref="TradeGoodDefinition"/>.</param>
public sealed record TraderDefinition(
    string Id,
    ItemDefinitionId Currency,
    double TradeReach,
    double BuyFraction,
    double SellMarkup,
    int StartingCoins,
    int CoinTarget,
    double CoinDrift,
    double RestockHour,
    int SoldQualityHalfStars,
    IReadOnlyList<TradeGoodDefinition> Goods)
{
    /// <summary>
    /// Reads one trader clause.
    /// </summary>
    /// <exception cref="OfflineDataException">A figure is missing, malformed, or out of range.</exception>
    public static TraderDefinition Read(DataObject data)
    {
        // Arguments are evaluated in source order, so the first bad field in this list is the one
        // reported. The restock hour's upper bound of 23.999 keeps it inside the documented [0,
        // 24).
        TraderDefinition trader = new(
            data.GetString("id"),
            new ItemDefinitionId(data.GetString("currency")),
            data.GetDouble("trade_reach", 0.5, 20.0),
            data.GetDouble("buy_fraction", 0.0, 1.0),
            data.GetDouble("sell_markup", 1.0, 100.0),
            data.GetInt("starting_coins", 0, 10000000),
            data.GetInt("coin_target", 0, 10000000),
            data.GetDouble("coin_drift", 0.0, 1.0),
            data.GetDouble("restock_hour", 0.0, 23.999),
            data.GetInt("sold_quality_half_stars", 1, ItemQuality.MaxHalfStars),
            data.GetObjectArray("goods", TradeGoodDefinition.Read, 1));

        HashSet<ItemDefinitionId> seen = new();
        // On each index the duplicate test runs before the currency test. A repeated ordinary item
        // is reported at its second index: goods a, b, a fail at goods[2]. The currency is caught
        // at its first listing.
        for (int i = 0; i < trader.Goods.Count; i++)
        {
            if (!seen.Add(trader.Goods[i].Item))
            {
                throw data.Error($"goods[{i}].item", $"\"{trader.Goods[i].Item}\" is listed twice");
            }

            // The currency is kept apart from the goods.
            if (trader.Goods[i].Item == trader.Currency)
            {
                throw data.Error($"goods[{i}].item",
                    "the currency is not a good; the trader's coins are kept apart");
            }
        }

        return trader;
    }

    /// <summary>
    /// The good this trader deals in <paramref name="item"/> as, or null when he is not trading in it
    /// at all.
    /// </summary>
    public TradeGoodDefinition? FindGood(ItemDefinitionId item)
    {
        // This is a linear scan returning the first match. After Read has rejected duplicates
        // there is at most one match, and the currency never matches.
        foreach (TradeGoodDefinition good in Goods)
        {
            if (good.Item == item)
            {
                return good;
            }
        }

        return null;
    }
}
