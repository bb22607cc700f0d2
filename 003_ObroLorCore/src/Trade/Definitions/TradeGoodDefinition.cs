/*
 * Turns one authored goods entry into a TradeGoodDefinition. The buys and sells flags are read
 * first because they decide which other fields are looked up at all. Fields for a side the good
 * does not trade on are never read from the data, so they may be absent, and the record gets fixed
 * neutral values instead. Each figure is range-checked by the DataObject getter that reads it.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Items;

namespace ObroLor.Core.Trade.Definitions;

/// <summary>
/// One item a trader readily deals in, as authored.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Buys"/> says the trader will take this item from the player, <see cref="Sells"/> says
/// he will hand it over; a good must do at least one of the two, and doing both is the everyday case.
/// </para>
/// <para>
/// The buy ladder (<see cref="Wanted"/>, <see cref="DropPerUnit"/>, <see cref="MinBuyShare"/>) is only
/// read for a good that is bought, and the sell side (<see cref="StockTarget"/>,
/// <see cref="RisePerUnit"/>, <see cref="MaxSellShare"/>, <see cref="Restock"/>) only for a good that
/// is sold. A side the good does not trade on keeps neutral figures: no stock counts and a share of 1.
/// </para>
/// </remarks>
/// <param name="Item">The item, by type.</param>
/// <param name="Buys">Whether the trader will pay for it.</param>
/// <param name="Sells">Whether the trader will hand it over.</param>
/// <param name="StartingStock">Units of it on the shelf at the start of a run.</param>
/// <param name="Wanted">Units the trader wants to hold, the stock the buy price is read against.</param>
/// <param name="DropPerUnit">How much is taken off the buy price per unit of stock, as a fraction of
/// the price. Zero gives a fixed price.</param>
/// <param name="MinBuyShare">The floor the buy ladder reaches.</param>
/// <param name="StockTarget">The stock level the trader aims for on the selling side.</param>
/// <param name="RisePerUnit">How much the sell price rises per unit the player buys.</param>
/// <param name="MaxSellShare">The ceiling the sell price rise reaches, as a share of the base
/// price.</param>
/// <param name="Restock">Units per day this good is topped up by. Zero means the shelf is not
/// replenished at all.</param>
public sealed record TradeGoodDefinition(
    ItemDefinitionId Item,
    bool Buys,
    bool Sells,
    int StartingStock,
    int Wanted,
    double DropPerUnit,
    double MinBuyShare,
    int StockTarget,
    double RisePerUnit,
    double MaxSellShare,
    int Restock)
{
    /// <summary>
    /// Reads one <c>goods</c> entry.
    /// </summary>
    /// <exception cref="OfflineDataException">The entry sells nothing, or a figure is out of range.</exception>
    public static TradeGoodDefinition Read(DataObject data)
    {
        ItemDefinitionId item = new(data.GetString("item"));
        bool buys = data.GetBool("buys");
        bool sells = data.GetBool("sells");
        // Checked before any figure is read, so an entry with both flags false reports this error
        // against the sells field even if its numbers are also bad.
        if (!buys && !sells)
        {
            throw data.Error("sells", "a good must be bought, sold or both");
        }

        // Read for every entry whatever the flags, unlike the side-specific figures below, and
        // held within 0 and 100000.
        int startingStock = data.GetInt("starting_stock", 0, 100000);

        // The buy ladder is only read when the good is bought; otherwise it keeps the no-discount
        // defaults.
        int wanted = 0;
        double dropPerUnit = 0.0;
        double minBuyShare = 1.0;
        if (buys)
        {
            wanted = data.GetInt("wanted", 0, 100000);
            dropPerUnit = data.GetDouble("drop_per_unit", 0.0, 1.0);
            minBuyShare = data.GetDouble("min_buy_share", 0.0, 1.0);
        }

        // These are the sell-side neutral values for a good the trader never sells: a max share of
        // 1 allows no rise above base, and a restock of 0 leaves the shelf unreplenished.
        int stockTarget = 0;
        double risePerUnit = 0.0;
        double maxSellShare = 1.0;
        int restock = 0;
        if (sells)
        {
            stockTarget = data.GetInt("stock_target", 0, 100000);
            risePerUnit = data.GetDouble("rise_per_unit", 0.0, 10.0);
            // The lower bound of 1.0 keeps the ceiling at or above the base price, so the rise can
            // never cap the sell price below base; for example, 1.5 caps it at half again the
            // base.
            maxSellShare = data.GetDouble("max_sell_share", 1.0, 100.0);
            restock = data.GetInt("restock", 0, 100000);
        }

        return new TradeGoodDefinition(item, buys, sells, startingStock, wanted, dropPerUnit,
            minBuyShare, stockTarget, risePerUnit, maxSellShare, restock);
    }
}
