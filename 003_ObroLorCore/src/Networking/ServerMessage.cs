namespace ObroLor.Core.Networking;

using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Items;
using ObroLor.Core.Trees;
using ObroLor.Core.Trade;
using ObroLor.Core.World;

/// <summary>
/// A message from the server to a client.
/// </summary>
public abstract record ServerMessage;

/// <summary>
/// Descriptions of trader goods, and the trader's coin stock.
/// </summary>
public sealed record TraderPrices(
    CharacterId Trader,
    int TraderCoins,
    ImmutableArray<TraderQuote> Goods) : ServerMessage;

/// <summary>
/// A trade with <see cref="Trader"/> has closed, for <see cref="Reason"/>.
/// </summary>
public sealed record TradeClosed(
    CharacterId Trader,
    TradeCloseReason Reason) : ServerMessage;

/// <summary>
/// The outcome of one offer: the refusal, if any, and the value of what was
/// given and what was taken.
/// </summary>
public sealed record TradeResult(
    CharacterId Trader,
    TradeRefusal Refusal,
    long GiveValue,
    long TakeValue) : ServerMessage;

/// <summary>
/// Offer these terms to <see cref="Trader"/>: give <see cref="Give"/>, take
/// <see cref="Take"/>.
/// </summary>
public sealed record TradeOfferIntent(
    CharacterId Trader,
    ImmutableArray<TradeLine> Give,
    ImmutableArray<TradeLine> Take) : ClientMessage;

/// <summary>
/// Choose one of this client's own hotbar slots.
/// </summary>
public sealed record SelectHotbarSlotIntent(int Slot) : ClientMessage;

/// <summary>
/// Sent to a client when its character enters a region. Carries what is in
/// that region: the tree changes, the pickups already taken, the items lying
/// on the ground, and the corpses.
/// </summary>
public sealed record RegionEntered(
    RegionCoord Region,
    ImmutableArray<TreeChange> TreeChanges,
    ImmutableArray<GeneratedPickupId> TakenPickups,
    ImmutableArray<GroundItem> GroundItems,
    ImmutableArray<CorpseState> Corpses) : ServerMessage;

/// <summary>
/// Sent to a client when its character leaves region(s).
/// </summary>
public sealed record RegionsLeft(
    ImmutableArray<RegionCoord> Regions) : ServerMessage;
