/*
 * Records the result of one trade. Refused carries only the reason, with no states and zero
 * values, and Accepted carries the new inventory and trader with both values. IsAccepted depends
 * on Refusal alone, so the documented nulls and zeros hold for outcomes built through these two
 * factories.
 */
using ObroLor.Core.Items;

namespace ObroLor.Core.Trade;

/// <summary>
/// What one trade did, or why not.
/// </summary>
/// <param name="Refusal">Why the trade did not happen, or <see cref="TradeRefusal.None"/> when it did.</param>
/// <param name="Inventory">The player's inventory afterwards; <see langword="null"/> when <see cref="IsAccepted"/> is false.</param>
/// <param name="Trader">The trader afterwards; <see langword="null"/> when <see cref="IsAccepted"/> is false.</param>
/// <param name="GiveValue">What the player's offering was worth; zero when refused.</param>
/// <param name="TakeValue">What was asked for; zero when refused.</param>
public sealed record TradeOutcome(
	TradeRefusal Refusal,
	Inventory? Inventory,
	TraderState? Trader,
	long GiveValue,
	long TakeValue)
{
	/// <summary>True when the trade happened.</summary>
	public bool IsAccepted => Refusal == TradeRefusal.None;

	/// <summary>A trade that did not happen.</summary>
	public static TradeOutcome Refused(TradeRefusal reason)
	{
		return new TradeOutcome(reason, null, null, 0, 0);
	}

	/// <summary>A trade that happened.</summary>
	public static TradeOutcome Accepted(Inventory inventory, TraderState trader, long giveValue, long takeValue)
	{
		// Refusal is always None here, so an outcome from Accepted always reports IsAccepted as
		// true.
		return new TradeOutcome(TradeRefusal.None, inventory, trader, giveValue, takeValue);
	}
}
