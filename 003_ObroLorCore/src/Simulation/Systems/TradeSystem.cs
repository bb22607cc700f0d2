/*
 * Runs the trade loop once per tick in a fixed order. It restocks due traders, handles this tick's
 * open, close and offer commands, closes windows whose access check now fails, then sends prices.
 * Open windows live in world.TradeSessions, which holds one trader per player. _opened and
 * _changed carry the players who opened a window and the traders whose stock or coins changed from
 * the earlier steps to SendPrices, so quotes go out only for those. CheckAccess is the shared gate
 * for opening, offering and keeping a window open.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;
using ObroLor.Core.Npcs;
using ObroLor.Core.Npcs.Definitions;
using ObroLor.Core.Players;
using ObroLor.Core.Trade;
using ObroLor.Core.Trade.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// The trader loop: restock once a day at the authored hour, let a player open
/// a trade window, take offers, close windows that have no reason to stay
/// open, and send prices when a window opens or the trader's stock changes.
/// </summary>
internal sealed class TradeSystem : ISimulationSystem
{
    // Extra reach allowed before an open window closes, so a trader at the
    // edge of reach does not flap the window open and shut.
    private const double CloseMargin = 0.5;

    /// <summary>
    /// NPC ids of traders whose stock or coins changed this tick; the set holds each id once.
    /// </summary>
    private readonly SortedSet<NpcId> _changed = new();
    private readonly List<PlayerId> _opened = new();
    /// <summary>
    /// Closures are gathered first and applied after the loop, because deciding them iterates
    /// TradeSessions.
    /// </summary>
    private readonly List<(PlayerId Player, CharacterId Trader, TradeCloseReason Reason)> _closing = new();
    /// <summary>
    /// Restocked states are collected here and written after the loop over world.Traders.
    /// </summary>
    private readonly List<TraderState> _restocked = new();

    public string Name => "trade";

    public void Run(WorldState world, float tickSeconds)
    {
        // Both are cleared every tick so that prices reflect only this tick's openings and
        // changes.
        _changed.Clear();
        _opened.Clear();

        Restock(world);

        foreach (var command in world.Commands)
        {
            switch (command.Message)
            {
                // Any interaction aimed at a character is treated as an attempt to open trade, and
                // CheckAccess refuses characters that are not traders.
                case InteractIntent {
                    Target: { Kind: InteractTargetKind.Character } target }:
                    Open(world, command.Player, target.Character);
                    break;
                // A close counts only when it names the trader of the player's open window; a
                // mismatched close is ignored without a reply.
                case CloseTradeIntent close when world.TradeSessions.TryGetValue(command.Player, out var open)
                    && open == close.Trader:
                    world.TradeSessions.Remove(command.Player);
                    world.Events.PlayerMessages.Add(
                        (command.Player, new TradeClosed(open, TradeCloseReason.Closed)));
                    break;
                case TradeOfferIntent offer:
                    Offer(world, command.Player, offer);
                    break;
            }
        }

        // The stale check runs after the commands, so a window opened this tick is rechecked
        // straight away with the margin.
        CloseStaleWindows(world);
        SendPrices(world);
    }

    /// <summary>
    /// Why a player may not trade with a character right now, or
    /// <see cref="TradeRefusal.None"/> when they may.
    /// </summary>
    public static TradeRefusal CheckAccess(
        WorldState world,
        PlayerId player,
        CharacterId trader,
        double extraReach,
        out NpcState npc,
        out TraderState state,
        out TraderDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(world);
        // The out values stay null on the early refusals; callers read them only when the result
        // is None.
        state = null!;
        definition = null!;
        // The order of checks decides the refusal: no NPC, trader state or trade definition gives
        // NotATrader, and a missing body gives TraderDead if a corpse exists, otherwise
        // NotATrader.
        if (!world.Npcs.TryGetByCharacter(trader, out npc) || !world.Traders.TryGet(npc.Id, out var traderState)
            || world.Definitions.Trade.Find(traderState.Definition) is not { } found)
        {
            return TradeRefusal.NotATrader;
        }

        if (!world.Characters.TryGet(trader, out var body))
        {
            return world.Corpses.TryGet(trader, out _) ? TradeRefusal.TraderDead : TradeRefusal.NotATrader;
        }

        state = traderState;
        definition = found;
        // The trader must be at work and outdoors.
        if (npc.Activity != NpcActivity.AtWork || body.Indoors)
        {
            return TradeRefusal.TraderAway;
        }

        // A player without a controlled character counts as out of reach.
        if (!world.TryGetControlledCharacter(player, out var self))
        {
            return TradeRefusal.OutOfReach;
        }

        var (deltaX, deltaZ) = WorldPosition.HorizontalDelta(body.Position, self.Position);
        var allowed = found.TradeReach + extraReach;
        // Squared horizontal distance is compared with squared reach, so height is ignored. For
        // example, reach 2 plus margin 0.5 allows up to 2.5, which is 6.25 squared.
        return (deltaX * deltaX) + (deltaZ * deltaZ) <= allowed * allowed
            ? TradeRefusal.None
            : TradeRefusal.OutOfReach;
    }

    private void Open(WorldState world, PlayerId player, CharacterId trader)
    {
        var refusal = CheckAccess(world, player, trader, 0, out var npc, out var state, out var definition);
        if (refusal != TradeRefusal.None)
        {
            world.Events.PlayerMessages.Add((player, new TradeResult(trader, refusal, 0, 0)));
            return;
        }

        // Opening overwrites any earlier window this player had, without a TradeClosed message.
        world.TradeSessions[player] = trader;
        _opened.Add(player);
    }

    private void Offer(WorldState world, PlayerId player, TradeOfferIntent offer)
    {
        var refusal = CheckAccess(world, player, offer.Trader, 0, out var npc, out var state, out var definition);
        if (refusal != TradeRefusal.None
            || !world.TryGetControlledCharacter(player, out var body)
            || !world.Inventories.TryGet(body.Id, out var inventory))
        {
            // If access passed but the player has no body or no inventory, the reply is
            // OutOfReach; otherwise it carries the access refusal itself.
            world.Events.PlayerMessages.Add((player, new TradeResult(offer.Trader, refusal == TradeRefusal.None ? TradeRefusal.OutOfReach : refusal, 0, 0)));
            return;
        }

        // Evaluate gets the survivor carry limit and the item instance allocator. When it accepts,
        // the inventory and trader state it returns are written back below.
        var outcome = TradeRules.Evaluate(
            definition,
            state,
            inventory,
            offer.Give,
            offer.Take,
            world.Definitions.Items,
            world.Definitions.Survivor.Carry.Limit,
            world.ItemInstances.Allocate);
        if (outcome.IsAccepted)
        {
            world.Inventories.Set(body.Id, outcome.Inventory!);
            world.Events.InventoriesChanged.Add(body.Id);
            world.Traders.Set(outcome.Trader!);
            // Marking the trader sends fresh prices this tick to every player with a window open
            // on it, not only the buyer.
            _changed.Add(npc.Id);
        }

        // Every offer gets a result, accepted or refused, carrying the values Evaluate reported.
        world.Events.PlayerMessages.Add(
            (player, new TradeResult(offer.Trader, outcome.Refusal, outcome.GiveValue, outcome.TakeValue)));
    }

    private void Restock(WorldState world)
    {
        var clock = world.Clock;
        _restocked.Clear();
        foreach (var state in world.Traders.All)
        {
            // A restock is due once per day: the day must be later than the last restock and the
            // hour at least RestockHour. Several missed days still produce a single restock.
            if (world.Definitions.Trade.Find(state.Definition) is not { } definition
                || clock.Day <= state.LastRestockDay
                || clock.HourOfDay < definition.RestockHour)
            {
                continue;
            }

            var next = state;
            foreach (var good in definition.Goods)
            {
                // Only goods the trader sells restock, and only once sold out.
                if (good.Sells && next.CountOf(good.Item) == 0)
                {
                    // Applies the authored Restock change for a sold-out good.
                    next = next.WithChange(good.Item, good.Restock);
                }
            }

            // Coins move a fraction of the way toward the target each day.
            var drift = (int)System.Math.Round(
                (definition.CoinTarget - state.Coins) * definition.CoinDrift,
                System.MidpointRounding.AwayFromZero);
            _restocked.Add(
                next with
                {
                    Coins = state.Coins + drift,
                    LastRestockDay = clock.Day,
                });
        }

        foreach (var state in _restocked)
        {
            world.Traders.Set(state);
            _changed.Add(state.Trader);
        }
    }

    private void CloseStaleWindows(WorldState world)
    {
        _closing.Clear();
        foreach (var (player, trader) in world.TradeSessions)
        {
            var refusal = CheckAccess(
                world,
                player,
                trader,
                CloseMargin,
                out _,
                out _,
                out _);
            // Trader-side refusals close a window as TraderAway; reach failures, or a player with
            // no controlled character, close it as OutOfReach.
            var reason = refusal switch
            {
                TradeRefusal.None => (TradeCloseReason?)null,
                TradeRefusal.NotATrader or TradeRefusal.TraderAway or TradeRefusal.TraderDead => TradeCloseReason.TraderAway,
                _ => TradeCloseReason.OutOfReach,
            };
            if (reason is { } closed)
            {
                _closing.Add((player, trader, closed));
            }
        }

        foreach (var (player, trader, reason) in _closing)
        {
            world.TradeSessions.Remove(player);
            world.Events.PlayerMessages.Add((player, new TradeClosed(trader, reason)));
        }
    }

    private void SendPrices(WorldState world)
    {
        foreach (var (player, trader) in world.TradeSessions)
        {
            // A quote needs the trader's NPC, state and definition; a session missing any of these
            // gets no message.
            if (!world.Npcs.TryGetByCharacter(trader, out var npc)
                || !world.Traders.TryGet(npc.Id, out var state)
                || world.Definitions.Trade.Find(state.Definition) is not { } definition)
            {
                continue;
            }

            if (_opened.Contains(player) || _changed.Contains(npc.Id))
            {
                // Prices go out when the window opens or the trader's stock changed.
                world.Events.PlayerMessages.Add(
                    (player,
                        new TraderPrices(trader, state.Coins, TraderPricing.Quote(definition, state, world.Definitions.Items))));
            }
        }
    }
}
