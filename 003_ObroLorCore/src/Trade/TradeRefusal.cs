/*
 * Lists every reason a trade can be refused; None is zero, so a default value means no refusal.
 */
namespace ObroLor.Core.Trade;

/// <summary>Why a trade was refused.</summary>
public enum TradeRefusal
{
    None = 0,
    NotATrader,
    TraderAway,
    OutOfReach,
    EmptyOffer,
    InvalidOffer,
    NotWanted,
    NotForSale,
    PlayerLacksItems,
    TraderLacksGoods,
    TraderLacksCoins,
    Unbalanced,
    CannotCarry,
    TraderDead,
}
