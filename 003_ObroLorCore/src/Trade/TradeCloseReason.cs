/*
 * Names why a trade closed: closed, out of reach, or trader away.
 */
namespace ObroLor.Core.Trade;

/// <summary>Why a trade was closed.</summary>
public enum TradeCloseReason
{
    Closed,
    OutOfReach,
    TraderAway,
}
