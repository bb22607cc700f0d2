/*
 * Computes trader prices from a good's worth and from the units held or in stock, one unit at a
 * time. BuyPrice and SellPrice price a single unit. SaleValue and PurchaseCost add those prices up
 * unit by unit as the count shifts. Quote lists the same per-unit steps for every good, so a
 * displayed schedule matches what those totals charge. Every price passes through WholeCoins, so
 * no unit ever costs or fetches less than one coin.
 */
using System;
using System.Collections.Immutable;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Trade.Definitions;

namespace ObroLor.Core.Trade;

/// <summary>
/// The sums trades are done in, named and testable on their own.
/// </summary>
public static class TraderPricing
{
	/// <summary>How many buy prices a quote lists per good, and the most sell prices it lists.</summary>
	public const int QuoteLength = 40;

	/// <summary>
	/// What <paramref name="trader"/> pays for one unit of <paramref name="good"/> when it already holds <paramref name="held"/>.
	///
	/// The good is worth <paramref name="value"/>; <c>buy_fraction</c> of that is paid while the trader holds no more than it
	/// wants; every unit held past that knocks another <c>drop_per_unit</c> off, never below <c>min_buy_share</c>; and the
	/// result is rounded to whole coins, at least one.
	/// </summary>
	public static int BuyPrice(TraderDefinition trader, TradeGoodDefinition good, double value, int held)
	{
		ArgumentNullException.ThrowIfNull(trader);
		ArgumentNullException.ThrowIfNull(good);

		// With drop_per_unit 0.05, wanted 10 and held 14, the scale is 1 - 0.05*4 = 0.8; with
		// value 20 and buy_fraction 0.5 the price is 8. At or below wanted the scale is 1, and
		// min_buy_share is the floor.
		double scale = Math.Max(1.0 - (good.DropPerUnit * Math.Max(0, held - good.Wanted)), good.MinBuyShare);

		return WholeCoins(value * trader.BuyFraction * scale);
	}

	/// <summary>
	/// What <paramref name="trader"/> charges for one unit of <paramref name="good"/> out of <paramref name="stock"/> in its
	/// bag.
	///
	/// <c>sell_markup</c> over the good's worth, raised by <c>rise_per_unit</c> for every unit the stock falls short of
	/// <c>stock_target</c> and capped at <c>max_sell_share</c>. Rounded to whole coins, at least one.
	/// </summary>
	public static int SellPrice(TraderDefinition trader, TradeGoodDefinition good, double value, int stock)
	{
		ArgumentNullException.ThrowIfNull(trader);
		ArgumentNullException.ThrowIfNull(good);

		// With rise_per_unit 0.1, stock_target 10 and stock 7, the scale is 1.3 unless
		// max_sell_share is lower; with value 20 and sell_markup 1.2 that gives 31.2, rounded to
		// 31. Stock at or above the target leaves the scale at 1.
		double scale = Math.Min(1.0 + (good.RisePerUnit * Math.Max(0, good.StockTarget - stock)), good.MaxSellShare);

		return WholeCoins(value * trader.SellMarkup * scale);
	}

	/// <summary>
	/// What <paramref name="count"/> units sold one after another - each at the price it fetches after the one before it - come
	/// to.
	/// </summary>
	public static long SaleValue(TraderDefinition trader, TradeGoodDefinition good, double value, int held, int count)
	{
		long total = 0;

		for (int index = 0; index < count; index++)
		{
			// Each unit sold raises held by one before the next is priced; a count of zero or less
			// returns 0.
			total += BuyPrice(trader, good, value, held + index);
		}

		return total;
	}

	/// <summary>
	/// What <paramref name="count"/> units bought one after another - each at the price it comes to once the bag holds one less
	/// than before - come to.
	/// </summary>
	public static long PurchaseCost(TraderDefinition trader, TradeGoodDefinition good, double value, int stock, int count)
	{
		long total = 0;

		for (int index = 0; index < count; index++)
		{
			// Each unit bought is priced against a stock one lower than the unit before it.
			total += SellPrice(trader, good, value, stock - index);
		}

		return total;
	}

	/// <summary>
	/// The buy/sell schedule of every good the trader deals in.
	///
	/// For each good, <see cref="QuoteLength"/> buy prices - one per further unit held, starting from the current stock - while
	/// the shop <see cref="TradeGoodDefinition.Buys"/> it, and one sell price per unit in stock, up to
	/// <see cref="QuoteLength"/>, while it <see cref="TradeGoodDefinition.Sells"/> it.
	/// </summary>
	public static ImmutableArray<TraderQuote> Quote(
		TraderDefinition trader,
		TraderState state,
		ItemDefinitions items)
	{
		ArgumentNullException.ThrowIfNull(trader);
		ArgumentNullException.ThrowIfNull(state);
		ArgumentNullException.ThrowIfNull(items);

		ImmutableArray<TraderQuote>.Builder quotes = ImmutableArray.CreateBuilder<TraderQuote>(trader.Goods.Count);

		foreach (TradeGoodDefinition good in trader.Goods)
		{
			double value = items.Get(good.Item).Value;
			int stock = state.CountOf(good.Item);

			ImmutableArray<int> buy = ImmutableArray<int>.Empty;
			ImmutableArray<int> sell = ImmutableArray<int>.Empty;

			if (good.Buys)
			{
				ImmutableArray<int>.Builder prices = ImmutableArray.CreateBuilder<int>(QuoteLength);

				for (int offset = 0; offset < QuoteLength; offset++)
				{
					// Entry i is the price of the (i+1)th unit sold from now, the same step
					// SaleValue takes.
					prices.Add(BuyPrice(trader, good, value, stock + offset));
				}

				// MoveToImmutable needs the builder filled exactly to its capacity, and the loop
				// adds QuoteLength entries.
				buy = prices.MoveToImmutable();
			}

			if (good.Sells)
			{
				// The sell list never holds more units than the trader has; with no stock it is
				// empty.
				int count = Math.Min(stock, QuoteLength);
				ImmutableArray<int>.Builder prices = ImmutableArray.CreateBuilder<int>(count);

				for (int offset = 0; offset < count; offset++)
				{
					prices.Add(SellPrice(trader, good, value, stock - offset));
				}

				sell = prices.MoveToImmutable();
			}

			quotes.Add(new TraderQuote(good.Item, stock, good.Buys, good.Sells, buy, sell));
		}

		return quotes.MoveToImmutable();
	}

	/// <summary>Whole coins, at least one.</summary>
	private static int WholeCoins(double coins)
	{
		// Halves round away from zero, so 2.5 becomes 3. Anything below one, such as 0.4, is then
		// lifted to one coin.
		return Math.Max(1, (int)Math.Round(coins, MidpointRounding.AwayFromZero));
	}
}
