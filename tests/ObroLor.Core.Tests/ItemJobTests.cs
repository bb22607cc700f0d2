/*
 * Drives the item features through one server fixture that all tests of the class share. Each test
 * joins its own named client, sends intents, ticks the world and asserts on the messages that come
 * back. The helpers place the survivor by teleporting to spots found in the client-side seed-42
 * generator: forage, lone trees and the trader. Other helpers loop on swings for chopping or
 * hunting. Because the fixture and the static set of struck trees outlive each test, the tests
 * rely on fresh trees and fresh clients rather than on an untouched world.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Crafting;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;
using ObroLor.Core.Npcs;
using ObroLor.Core.Simulation;
using ObroLor.Core.Trade;
using ObroLor.Core.World;

namespace ObroLor.Core.Tests;

/// <summary>The item jobs through WorldServer and the in-process connection, on the project's data.</summary>
public sealed class ItemJobTests(WorldFixture world) : IClassFixture<WorldFixture>
{
    [Fact]
    public void ChoppingATreeFellsItLaysItsWoodWearsTheToolAndTheTreeStaysFelled()
    {
        var ann = world.Join("Chopper");
        var (region, tree) = StandBeside(ann);
        int slot = Give(ann, "hatchet", 1);
        ann.Send(new SelectHotbarSlotIntent(slot));
        var progress = new List<double>();
        var got = Chop(ann, tree, progress);
        // More than two progress entries must be recorded, the last being the fall marker -1, and
        // every entry before it must come in non-decreasing order.
        Assert.True(progress.Count > 2 && progress[^1] < 0, string.Join(",", progress));
        Assert.Equal(progress.SkipLast(1).Order(), progress.SkipLast(1));
        var wood = got.OfType<GroundItemsChanged>().SelectMany(m => m.Items).Select(i => i.Item.Definition.Value).ToList();
        Assert.Contains("log", wood);
        Assert.Contains("branch", wood);
        var worn = ann.Received.OfType<InventoryUpdated>().Last().Slots[slot];
        // The condition must fall by one for each recorded entry, the fall included: five entries
        // on a hatchet with a maximum of 20 must leave 15.
        Assert.Equal(worn.Condition.Max - progress.Count, worn.Condition.Current);

        // A poor hatchet (six uses) on the next tree breaks and leaves the hand.
        ann.Send(new SelectHotbarSlotIntent(Give(ann, "hatchet", 1, halfStars: 1)));
        // StandBeside marks every tree it visits in _struck, so this goes to a different tree from
        // the first.
        got = Chop(ann, StandBeside(ann).Tree, []);
        Assert.Contains(got.OfType<ItemBroke>(), b => b.Item.Condition.IsBroken);

        // Away past the streamed view and back: the region comes in again with the tree felled.
        Assert.Equal(TeleportRefusal.None, world.Teleport(ann, new RegionCoord(region.X + 6, region.Z), 20, 20).Refusal);
        // Back beside the tree, the latest RegionEntered for its region must carry the felled
        // change, showing that the fall was kept while the region was out of view.
        world.Teleport(ann, region, tree.LocalX - 3, tree.LocalZ);
        Assert.Contains(ann.Received.OfType<RegionEntered>().Last(e => e.Region == region).TreeChanges,
            c => c.Tree == tree.Id && c.Felled);
    }

    [Fact]
    public void ForagingTakesAPickupAndADroppedItemIsPickedUpAgain()
    {
        var bo = world.Join("Forager");
        var pickup = StandAtForage(bo, "flint");
        bo.Send(new InteractIntent(InteractTarget.Of(pickup.Id)));
        var got = world.Tick(bo);
        Assert.Contains(got.OfType<PickupsTaken>(), m => m.Pickups.Contains(pickup.Id));
        // The first slot holding the item is taken, which assumes the newly joined forager held
        // none of it before.
        int slot = got.OfType<InventoryUpdated>().Single().Slots.ToList().FindIndex(s => s.Definition == pickup.Item);
        Assert.Equal(pickup.Count, got.OfType<InventoryUpdated>().Single().Slots[slot].Count);

        bo.Send(new SelectHotbarSlotIntent(slot));
        bo.Send(new DropHeldItemIntent());
        got = world.Tick(bo);
        // Dropping the held stack must make exactly one ground item and empty the slot.
        var dropped = Assert.Single(got.OfType<GroundItemsChanged>().Single().Items);
        Assert.Equal(pickup.Item, dropped.Item.Definition);
        Assert.True(got.OfType<InventoryUpdated>().Single().Slots[slot].IsEmpty);

        bo.Send(new InteractIntent(InteractTarget.Of(dropped.Id)));
        // The second interact targets the pickup that was already taken; it must produce no
        // PickupsTaken, while the dropped item returns to its old slot.
        bo.Send(new InteractIntent(InteractTarget.Of(pickup.Id)));
        got = world.Tick(bo);
        Assert.Equal(dropped.Id, Assert.Single(got.OfType<GroundItemsRemoved>().Single().Items));
        Assert.Equal(pickup.Count, got.OfType<InventoryUpdated>().Single().Slots[slot].Count);
        Assert.Empty(got.OfType<PickupsTaken>());
    }

    [Fact]
    public void InventoryMovesSplitsSelectsAndRefusesAMoveThatDoesNotFit()
    {
        var cy = world.Join("Packer");
        int logs = Give(cy, "log", 5);
        // Moves 2 of the 5 logs into slot 3 and leaves 3 behind, then selects slot 3 so that logs
        // become the held item.
        cy.Send(new MoveItemIntent(logs, 3, 2));
        cy.Send(new SelectHotbarSlotIntent(3));
        var update = world.Tick(cy).OfType<InventoryUpdated>().Single();
        Assert.Equal((3, 2), (update.Slots[logs].Count, update.Slots[3].Count));
        Assert.Equal(3, update.SelectedSlot);
        // Every inventory update carries the weight and the two carry figures as well as the
        // slots.
        Assert.Equal((40d, 25d, 50d), (update.Weight, update.CarryThreshold, update.CarryLimit));
        Assert.Equal(new ItemDefinitionId("log"), cy.Self.HeldItem);

        // Part of a stack onto another item's stack does not fit: nothing changes, nothing is sent.
        int branches = Give(cy, "branch", 3);
        cy.Send(new MoveItemIntent(branches, 3, 1));
        // The second move asks for 5 from slot 3, which holds only 2 logs; with both moves
        // refused, the tick must send no InventoryUpdated.
        cy.Send(new MoveItemIntent(3, 9, 5));
        Assert.Empty(world.Tick(cy).OfType<InventoryUpdated>());
    }

    [Fact]
    public void CombiningDiscoversATechniqueThatIsThenMadeByName()
    {
        var di = world.Join("Maker");
        di.Send(new MakeIntent("flint_hatchet"));
        // Before it has been discovered, the technique cannot be made by name.
        Assert.Equal(CraftRefusal.NotKnown, world.Tick(di).OfType<CraftResult>().Single().Refusal);
        int branch = Give(di, "branch", 1), flint = Give(di, "flint", 2);
        // Give returns the last slot of each item, so this combines the slot holding the two flint
        // with the branch slot; the inputs are used up, leaving only the hatchet.
        di.Send(new CombineIntent([flint, branch]));
        var got = world.Tick(di);
        var made = got.OfType<CraftResult>().Single();
        Assert.Equal((CraftRefusal.None, "flint_hatchet", "hatchet", true),
            (made.Refusal, made.Technique, made.Made.Definition.Value, made.Discovered));
        Assert.Contains(got.OfType<KnowledgeUpdated>().Single().Entries, e => e.Id.Value == "flint_hatchet" && e.IsKnown);
        Assert.Equal(["hatchet"], got.OfType<InventoryUpdated>().Single().Slots.Where(s => !s.IsEmpty).Select(s => s.Definition.Value));

        di.Send(new MakeIntent("flint_hatchet"));
        // The inputs were spent, so a second make by name fails for lack of them until another
        // branch and two flint are given.
        Assert.Equal(CraftRefusal.MissingInputs, world.Tick(di).OfType<CraftResult>().Single().Refusal);
        Give(di, "branch", 1);
        Give(di, "flint", 2);
        di.Send(new MakeIntent("flint_hatchet"));
        made = world.Tick(di).OfType<CraftResult>().Single();
        // Made again by name, the item is produced without being reported as a new discovery.
        Assert.Equal((CraftRefusal.None, false), (made.Refusal, made.Discovered));
    }

    [Fact]
    public void TradingWithTheTraderAtWork()
    {
        var ed = world.Join("Seller");
        var trader = StandByTrader(ed);
        ed.Send(new TradeOfferIntent(trader, [new TradeLine(new("log"), 2)], []));
        // This offer goes out before any logs are given, so the player cannot supply the two logs.
        Assert.Equal(TradeRefusal.PlayerLacksItems, world.Tick(ed).OfType<TradeResult>().Single().Refusal);

        Give(ed, "log", 3);
        ed.Send(new InteractIntent(InteractTarget.Of(trader)));
        var prices = world.Tick(ed).OfType<TraderPrices>().Single();
        var logPrices = prices.Goods.Single(g => g.Item.Value == "log").BuyPrices;
        // Buy prices are listed per unit in order, so two logs cost the first two prices added
        // together: prices 5 and 4 would give 9 coins.
        int coins = logPrices[0] + logPrices[1];
        ed.Send(new TradeOfferIntent(trader, [new TradeLine(new("log"), 2)], [new TradeLine(new("coin"), coins)]));
        var got = world.Tick(ed);
        // The result echoes the coins asked and paid; the player keeps one log of three, and the
        // trader's coins fall by the same amount.
        Assert.Equal(new TradeResult(trader, TradeRefusal.None, coins, coins), got.OfType<TradeResult>().Single());
        var slots = got.OfType<InventoryUpdated>().Single().Slots;
        Assert.Equal((1, coins), (slots.Single(s => s.Definition.Value == "log").Count, slots.Single(s => s.Definition.Value == "coin").Count));
        Assert.Equal(prices.TraderCoins - coins, got.OfType<TraderPrices>().Single().TraderCoins);

        ed.Send(new TradeOfferIntent(trader, [], [new TradeLine(new("coin"), 1)]));
        ed.Send(new TradeOfferIntent(trader, [new TradeLine(new("log"), 1)], [new TradeLine(new("coin"), 100)]));
        ed.Send(new TradeOfferIntent(trader, [], [new TradeLine(new("bandage"), 6)]));
        ed.Send(new TradeOfferIntent(trader, [new TradeLine(new("coin"), 1)], [new TradeLine(new("pelt"), 1)]));
        // The expected refusals show that a shortfall outranks balance: the bandage and 1000-coin
        // offers are unbalanced too, yet they are refused as TraderLacksGoods and
        // TraderLacksCoins.
        ed.Send(new TradeOfferIntent(trader, [new TradeLine(new("log"), 1)], [new TradeLine(new("coin"), 1000)]));
        ed.Send(new CloseTradeIntent(trader));
        got = world.Tick(ed);
        Assert.Equal([TradeRefusal.Unbalanced, TradeRefusal.Unbalanced, TradeRefusal.TraderLacksGoods, TradeRefusal.NotForSale, TradeRefusal.TraderLacksCoins],
            got.OfType<TradeResult>().Select(r => r.Refusal));
        Assert.Equal(new TradeClosed(trader, TradeCloseReason.Closed), got.OfType<TradeClosed>().Single());

        // Reopened and walked away from, the window closes itself.
        ed.Send(new InteractIntent(InteractTarget.Of(trader)));
        // The position comes from the last snapshot of the tick; the 8 m step east then has to
        // close the reopened window as OutOfReach.
        var self = world.Tick(ed).OfType<WorldSnapshot>().Last().Characters.Single(c => c.Character == ed.Character).Position;
        world.Teleport(ed, self.Region, self.LocalX + 8, self.LocalZ);
        Assert.Equal(new TradeClosed(trader, TradeCloseReason.OutOfReach), ed.Received.OfType<TradeClosed>().Last());
    }

    [Fact]
    public void TheRuinChestRollsFromTheSeedKeepsAPerPlayerLedgerAndClosesWhenWalkedAway()
    {
        var fi = world.Join("Looter");
        var gus = world.Join("Second");
        // The chest id comes from the client-side generator, so it only matches when the fixture's
        // world is the one that Seed42 generates.
        var chest = ContainerRef.Chest(Generator.Ruin.Chest.Id);
        foreach (var who in new[] { fi, gus })
        {
            who.Send(new DebugCommandRequest(DebugCommand.GoToRuin));
            who.Send(new OpenContainerIntent(chest));
        }
        // Both players opened the chest during this tick; fi's messages come from the tick and
        // gus's are drained afterwards, and both must show the same rolled coin and bandage.
        var rolled = world.Tick(fi).OfType<ContainerContents>().Single();
        Assert.True(rolled.IsOpen);
        Assert.Equal(["coin", "bandage"], rolled.Items.Select(i => i.Definition.Value));
        Assert.Equal(rolled.Items.AsEnumerable(), gus.Drain().OfType<ContainerContents>().Single().Items);

        // Taking slot 0 moves the coin into the first inventory slot and leaves an empty entry in
        // its place, so the bandage stays at index 1.
        fi.Send(new TakeFromContainerIntent(chest, 0));
        var got = world.Tick(fi);
        Assert.Equal(rolled.Items[0], got.OfType<InventoryUpdated>().Single().Slots[0]);
        Assert.True(got.OfType<ContainerContents>().Single().Items[0].IsEmpty);
        fi.Send(new TakeFromContainerIntent(chest, TakeFromContainerIntent.All));
        got = world.Tick(fi);
        Assert.Equal(rolled.Items[1], got.OfType<InventoryUpdated>().Single().Slots[1]);
        Assert.All(got.OfType<ContainerContents>().Single().Items, i => Assert.True(i.IsEmpty));

        // The other player's share is untouched, until a full pack leaves no room for it.
        Give(gus, "log", 80);
        // Eighty logs fill gus's pack, so taking everything is refused with NoRoom, the chest
        // stays open, and gus still sees the full roll untouched by fi's takes.
        gus.Send(new TakeFromContainerIntent(chest, TakeFromContainerIntent.All));
        var refused = world.Tick(gus).OfType<ContainerContents>().Single();
        Assert.Equal((ContainerRefusal.NoRoom, true), (refused.Refusal, refused.IsOpen));
        Assert.Equal(rolled.Items.AsEnumerable(), refused.Items);

        // Closed, it stays quiet; opened again and walked away from, it closes itself.
        fi.Send(new CloseContainerIntent(chest));
        // A closed chest sends no further contents messages.
        Assert.Empty(world.Tick(fi).OfType<ContainerContents>());
        fi.Send(new OpenContainerIntent(chest));
        world.Tick(fi);
        var ruin = Generator.Ruin.Chest.Position;
        // A point 30 m east of the chest; within five ticks a single closed, empty contents
        // message must arrive.
        var away = WorldPosition.FromWorldMetres(ruin.X + 30, 0, ruin.Z);
        fi.Send(new DebugTeleportRequest(away.Region, away.LocalX, away.LocalZ));
        got = world.Tick(fi, 5);
        Assert.Equal(new ContainerContents(chest, [], false), got.OfType<ContainerContents>().Single(), ContentsComparer);
    }

    [Fact]
    public void AWolfsCorpseGivesItsPeltAndAPackResetClearsItsLedger()
    {
        var hal = world.Join("Hunter");
        // Ten half-stars, twice the default that Give uses.
        hal.Send(new SelectHotbarSlotIntent(Give(hal, "hatchet", 1, halfStars: 10)));
        hal.Send(new DebugCommandRequest(DebugCommand.GoToWolves));
        var corpse = Hunt(hal);
        // Stands 0.8 m east of the corpse so it can be opened.
        var spot = WorldPosition.FromWorldMetres(corpse.Position.WorldX + 0.8, 0, corpse.Position.WorldZ);
        world.Teleport(hal, spot.Region, spot.LocalX, spot.LocalZ);

        var body = new ContainerRef(ContainerKind.Corpse, corpse.Character.Value);
        hal.Send(new OpenContainerIntent(body));
        hal.Send(new TakeFromContainerIntent(body, TakeFromContainerIntent.All));
        var got = world.Tick(hal);
        // Two contents messages come back: opening shows one pelt, and taking everything leaves
        // that slot empty.
        Assert.Equal(["1 x pelt", "empty"], got.OfType<ContainerContents>().Select(c => c.Items.Single().ToString()));
        Assert.Contains(got.OfType<InventoryUpdated>().Single().Slots, i => i.Definition.Value == "pelt");

        // The loot ledger count is noted so the reset can be shown to remove exactly one entry,
        // this corpse's.
        int ledger = world.Server.DescribeSaveTables().LootStates;
        hal.Send(new DebugCommandRequest(DebugCommand.ResetPack));
        got = world.Tick(hal);
        Assert.Contains(got.OfType<CorpseRemoved>(), r => r.Character == corpse.Character);
        Assert.Contains(got.OfType<ContainerContents>(), c => c.Container == body && !c.IsOpen);
        Assert.Equal(ledger - 1, world.Server.DescribeSaveTables().LootStates);
    }

    /// <summary>The loop the items serve: forage a branch and flint, craft the hatchet, chop, sell the logs.</summary>
    [Fact]
    public void ChopToTradeLoop()
    {
        var jo = world.Join("Woodcutter");
        // Two flint are foraged because the combine in the crafting test also used two.
        foreach (var item in new[] { "branch", "flint", "flint" })
        {
            var pickup = StandAtForage(jo, item);
            jo.Send(new InteractIntent(InteractTarget.Of(pickup.Id)));
            Assert.NotEmpty(world.Tick(jo).OfType<PickupsTaken>());
        }
        var slots = jo.Received.OfType<InventoryUpdated>().Last().Slots.ToList();
        jo.Send(new CombineIntent([slots.FindIndex(s => s.Definition.Value == "branch"), slots.FindIndex(s => s.Definition.Value == "flint")]));
        var made = world.Tick(jo).OfType<CraftResult>().Single();
        Assert.Equal("hatchet", made.Made.Definition.Value);

        // The held slot is found by equality with the made item in the latest inventory update.
        jo.Send(new SelectHotbarSlotIntent(jo.Received.OfType<InventoryUpdated>().Last().Slots.IndexOf(made.Made)));
        var tree = StandBeside(jo).Tree;
        var felled = new List<double>();
        var logs = Chop(jo, tree, felled).OfType<GroundItemsChanged>().SelectMany(m => m.Items).Where(i => i.Item.Definition.Value == "log").ToList();
        // A final -1 shows that the tree fell rather than the tool breaking.
        Assert.Equal(-1, felled[^1]);
        foreach (var log in logs)
        {
            // Each log is reached by teleporting half a metre east of it and picked up in a tick
            // of its own.
            world.Teleport(jo, log.Position.Region, log.Position.LocalX + 0.5, log.Position.LocalZ);
            jo.Send(new InteractIntent(InteractTarget.Of(log.Id)));
            world.Tick(jo);
        }
        int carried = jo.Received.OfType<InventoryUpdated>().Last().Slots.Where(s => s.Definition.Value == "log").Sum(s => s.Count);
        Assert.Equal(logs.Count, carried);

        var trader = StandByTrader(jo);
        jo.Send(new InteractIntent(InteractTarget.Of(trader)));
        // Selling n logs earns the sum of the first n buy prices: three logs at 5, 4 and 3 would
        // give 12 coins.
        int coins = world.Tick(jo).OfType<TraderPrices>().Single().Goods.Single(g => g.Item.Value == "log").BuyPrices.Take(carried).Sum();
        jo.Send(new TradeOfferIntent(trader, [new TradeLine(new("log"), carried)], [new TradeLine(new("coin"), coins)]));
        var got = world.Tick(jo);
        Assert.Equal(TradeRefusal.None, got.OfType<TradeResult>().Single().Refusal);
        Assert.Equal(coins, got.OfType<InventoryUpdated>().Single().Slots.Single(s => s.Definition.Value == "coin").Count);
    }

    // ---- helpers ----

    uint _sequence;
    /// <summary>Trees the tests of this world have already gone to, so each goes to a fresh one.</summary>
    static readonly HashSet<TreeId> _struck = [];

    /// <summary>The client's own generator for this world, as the game rebuilds the ground it streams.</summary>
    static WorldGenerator Generator => WorldFixture.Seed42.Value;

    /// <summary>
    /// Two contents messages are equal when container, open flag and refusal match and the items
    /// match one by one, in order.
    /// </summary>
    static readonly IEqualityComparer<ContainerContents> ContentsComparer = EqualityComparer<ContainerContents>.Create(
        (a, b) => a!.Container == b!.Container && a.IsOpen == b.IsOpen && a.Refusal == b.Refusal && a.Items.SequenceEqual(b.Items));

    /// <summary>Turns the survivor by aiming along <paramref name="facing"/>, standing still.</summary>
    void Face(WorldFixture.Client client, PlanarVector facing)
    {
        // Holding the aim for 30 ticks gives the body time to turn; the second intent drops the
        // aim but keeps the facing.
        client.Send(new MoveIntent(++_sequence, PlanarVector.Zero, Gait.Walk, true, facing));
        world.Tick(client, 30);
        client.Send(new MoveIntent(++_sequence, PlanarVector.Zero, Gait.Walk, false, facing));
        world.Tick(client);
    }

    /// <summary>Gives by the debug command and returns the last slot holding the item.</summary>
    int Give(WorldFixture.Client client, string item, int count, int halfStars = 5)
    {
        client.Send(new DebugGiveItemRequest(item, count, halfStars));
        // Last throws if the tick sent no inventory update; FindLastIndex gives -1 if no slot
        // holds the item, and otherwise the latest matching slot.
        var slots = world.Tick(client).OfType<InventoryUpdated>().Last().Slots;
        return slots.ToList().FindLastIndex(s => s.Definition.Value == item);
    }

    /// <summary>
    /// Swings until the tree falls or the tool breaks, noting each blow's progress on the tree
    /// (a fall as -1), and returns what came back meanwhile.
    /// </summary>
    List<ServerMessage> Chop(WorldFixture.Client client, TreeRecord tree, List<double> progress)
    {
        var got = new List<ServerMessage>();
        // At most 60 swings of 30 ticks each, stopping early once a fall is recorded or any
        // ItemBroke arrives.
        for (int swing = 0; swing < 60 && !progress.Contains(-1) && !got.OfType<ItemBroke>().Any(); swing++)
        {
            client.Send(new PrimaryActionIntent());
            var fresh = world.Tick(client, 30);
            got.AddRange(fresh);
            // Only changes to this tree are recorded; a fall is logged as -1 in place of its
            // progress.
            foreach (var change in fresh.OfType<TreesChanged>().SelectMany(m => m.Changes).Where(c => c.Tree == tree.Id))
                progress.Add(change.Felled ? -1 : change.Progress);
        }
        return got;
    }

    /// <summary>
    /// Goes at the nearest wolf, aiming at it and swinging in reach, healed now and then,
    /// until a wolf's corpse appears.
    /// </summary>
    CorpseState Hunt(WorldFixture.Client client)
    {
        var self = client.Character;
        for (int tick = 0; tick < 9000; tick++)
        {
            // Read from this tick's messages: the client's whole history grows with every tick.
            var fresh = world.Tick(client);
            // Only a wolf corpse ends the hunt; a survivor's corpse is ignored.
            if (fresh.OfType<CorpseAppeared>().FirstOrDefault(c => c.Corpse.Definition == CharacterDefinitionId.Wolf) is { } dead)
                return dead.Corpse;
            var me = fresh.OfType<WorldSnapshot>().Last().Characters.Single(c => c.Character == self).Position;
            var wolf = world.Server.DescribeCreatures().MinBy(w => Math.Pow(w.X - me.WorldX, 2) + Math.Pow(w.Z - me.WorldZ, 2))!;
            var toward = new PlanarVector((float)(wolf.X - me.WorldX), (float)(wolf.Z - me.WorldZ));
            // Runs at the nearest wolf until within 1.4 m, then stands still while still aiming at
            // it; inside 2 m it also swings.
            client.Send(new MoveIntent(++_sequence, toward.Length > 1.4 ? toward.NormalisedOrZero(0) : PlanarVector.Zero, Gait.Run, true, toward));
            if (toward.Length < 2) client.Send(new PrimaryActionIntent());
            // From tick 0 and every 60 ticks after, a heal keeps the survivor alive through the
            // fight.
            if (tick % 60 == 0) client.Send(new DebugCommandRequest(DebugCommand.Heal));
        }
        // After 9000 ticks without a wolf corpse, the test fails.
        throw new TimeoutException("no wolf fell");
    }

    /// <summary>Stands the survivor on the first generated pickup of the item near its home it can stand on.</summary>
    ForagePickup StandAtForage(WorldFixture.Client client, string item)
    {
        var home = client.Self.Position.Region;
        var generator = Generator;
        // Searches the 5 by 5 block of regions centred on home: index i maps to offsets (i % 5 -
        // 2, i / 5 - 2), so i = 7 gives (0, -1).
        foreach (var region in Enumerable.Range(0, 25).Select(i => new RegionCoord(home.X + i % 5 - 2, home.Z + i / 5 - 2)))
            foreach (var pickup in generator.Generate(region).Forage.Where(p => p.Item.Value == item))
                if (world.Teleport(client, region, pickup.LocalX + 0.5, pickup.LocalZ).Refusal == TeleportRefusal.None)
                    return pickup;
        throw new InvalidOperationException($"no {item} to stand at");
    }

    /// <summary>Stands the survivor a step from the trader, who is at work, and returns the trader.</summary>
    CharacterId StandByTrader(WorldFixture.Client client)
    {
        // The trader is the only NPC expected to report non-negative coins; Single fails unless
        // exactly one does.
        var trader = world.Server.DescribeNpcs().Single(n => n.TraderCoins >= 0);
        Assert.Equal(NpcActivity.AtWork, trader.Activity);
        // Tries spots 1.5 m away along each axis in turn and takes the first that accepts the
        // teleport.
        foreach (var (dx, dz) in new[] { (1.5, 0d), (-1.5, 0d), (0d, 1.5), (0d, -1.5) })
        {
            var spot = WorldPosition.FromWorldMetres(trader.X + dx, 0, trader.Z + dz);
            if (world.Teleport(client, spot.Region, spot.LocalX, spot.LocalZ).Refusal == TeleportRefusal.None)
                return trader.Character;
        }
        throw new InvalidOperationException("nowhere to stand by the trader");
    }

    /// <summary>Stands the survivor west of a lone generated tree near it, not gone to before, facing it.</summary>
    (RegionCoord Region, TreeRecord Tree) StandBeside(WorldFixture.Client client)
    {
        var home = client.Self.Position.Region;
        var generator = Generator;
        // The same 5 by 5 region search as StandAtForage.
        foreach (var region in Enumerable.Range(0, 25).Select(i => new RegionCoord(home.X + i % 5 - 2, home.Z + i / 5 - 2)))
        {
            var trees = generator.Generate(region).Data.Trees;
            foreach (var tree in trees)
            {
                // Add runs first, so a tree rejected here for a neighbour within 4 m on both axes,
                // or for a refused teleport 0.7 m west of its trunk, is still marked as struck.
                if (!_struck.Add(tree.Id) || trees.Any(o => o.Id != tree.Id && Math.Abs(o.LocalX - tree.LocalX) < 4 && Math.Abs(o.LocalZ - tree.LocalZ) < 4)
                    || world.Teleport(client, region, tree.LocalX - tree.TrunkRadius - 0.7, tree.LocalZ).Refusal != TeleportRefusal.None)
                    continue;
                // Standing west of the tree, facing +X points at its trunk.
                Face(client, new PlanarVector(1, 0));
                return (region, tree);
            }
        }
        throw new InvalidOperationException("no lone tree to stand beside");
    }
}
