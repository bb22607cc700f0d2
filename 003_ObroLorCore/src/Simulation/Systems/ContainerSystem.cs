/*
 * Handles players opening, taking from and closing containers: the one chest placed in the
 * generated ruin, and bodies of characters. Run applies the tick's commands in order. It then
 * closes anyone who has left reach or whose container no longer resolves, and finally sends fresh
 * contents to every viewer of each container changed this tick. TryResolve turns a ContainerRef
 * into a Source, ContentsFor narrows that to what one player still sees, and InReach judges
 * distance. world.OpenContainers, shared by all paths, holds at most one open container per
 * player. Rolled loot itself never changes; a per-player ledger of taken counts does, while a body
 * with its own inventory is debited directly.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Items;
using ObroLor.Core.Loot;
using ObroLor.Core.Loot.Definitions;
using ObroLor.Core.Networking;
using ObroLor.Core.Players;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Answers open, take and close requests against containers. Every verdict — reach,
/// capacity, refusal — runs inside the simulation so the shell never duplicates a
/// game rule, and every change goes out as a fresh snapshot per viewer, because the contents
/// still left depend on who took from them.
/// </summary>
internal sealed class ContainerSystem : ISimulationSystem
{
    /// <remarks>
    /// Allowance beyond the survivor's pickup reach.
    /// </remarks>
    private const double ReachMargin = 0.6;

    /// <remarks>
    /// Further allowance for taking from and keeping open a container, so a small step back
    /// after opening it does not close it at once.
    /// </remarks>
    private const double CloseMargin = 0.5;

    public string Name => "container";

    /// <summary>
    /// Containers whose contents changed this tick. Reset on entry.
    /// </summary>
    private readonly SortedSet<ContainerRef> _changed = [];

    /// <summary>
    /// Reused for players walked out of range; reset on entry.
    /// </summary>
    private readonly List<PlayerId> _closing = [];
    /// <summary>
    /// Commands are handled in arrival order, so an open followed by a take in the same tick
    /// succeeds, while a take that arrives before its open is dropped.
    /// </summary>
    public void Run(WorldState world, float tickSeconds)
    {
        _changed.Clear();
        foreach (var command in world.Commands)
        {
            switch (command.Message)
            {
                case OpenContainerIntent open:
                    Open(world, command.Player, open.Container);
                    break;

                case TakeFromContainerIntent take:
                    Take(world, command.Player, take);
                    break;

                case CloseContainerIntent close:
                    // An explicit close counts only when it names the container actually open; a
                    // close naming an earlier container leaves the current one open. No snapshot
                    // is sent for an explicit close.
                    if (world.OpenContainers.TryGetValue(command.Player, out var opened)
                        && opened == close.Container)
                    {
                        world.OpenContainers.Remove(command.Player);
                    }
                    break;
            }
        }

        // Anyone walked out of range is closed before the changed contents are sent below, so
        // nobody is sent contents of a container they can no longer reach.
        CloseStale(world);

        // Each viewer gets contents built for them, since what remains differs per player.
        foreach (var container in _changed)
        {
            foreach (var (player, viewed) in world.OpenContainers)
            {
                // Each viewer's container is resolved again here, and one that no longer resolves
                // is sent to nobody; CloseStale has already removed such viewers.
                if (viewed == container && TryResolve(world, container, out var source))
                {
                    world.Events.PlayerMessages.Add((player,
                        new ContainerContents(container, ContentsFor(world, source, player), true)));
                }
            }
        }
    }

    /// <summary>
    /// A container resolved to where it stands and what it holds.
    /// </summary>
    internal readonly record struct Source(
        WorldPosition Position,
        LootableId? Lootable,
        RegionCoord Region,
        ImmutableArray<ItemStack> Contents,
        CharacterId? Inventory)
    {
        public double X => Position.WorldX;

        public double Z => Position.WorldZ;
    }

    /// <summary>
    /// Resolves a claimed container to something present, or refuses.
    /// Reach is judged separately.
    /// </summary>
    internal static bool TryResolve(WorldState world, ContainerRef container, out Source source)
    {
        source = default;
        // Only the chest placed in the generated ruin exists. A chest id that differs from its
        // packed id, or a chest object with no loot definition, is refused.
        if (container.Kind == ContainerKind.Chest)
        {
            var placed = world.Generated.Ruin.Chest;
            if (container.Id != ContainerRef.Pack(placed.Id) || world.Definitions.Loot.Find(
                placed.Object) is not { } definition)
            {
                return false;
            }

            // Contents are rolled from the world seed and this lootable id, so every call
            // reproduces the same full list; what a player has taken is subtracted later by
            // ContentsFor.
            var lootable = new LootableId(LootableKind.Chest, container.Id);
            source = new Source(
                WorldPosition.FromWorldMetres(placed.Position.X, 0, placed.Position.Z),
                lootable,
                WorldPosition.FromWorldMetres(placed.Position.X, 0, placed.Position.Z).Region,
                LootRules.Contents(world.Seed, lootable, definition),
                null);
            return true;
        }

        var id = new CharacterId(container.Id);
        // Any kind other than chest or corpse falls through to here and is refused, as is a corpse
        // id not present in world.Corpses.
        if (container.Kind != ContainerKind.Corpse || !world.Corpses.TryGet(id, out var corpse))
        {
            return false;
        }

        // A body with an inventory of its own is looted from that inventory, so there is no
        // rolled loot for it.
        if (world.Inventories.TryGet(id, out _))
        {
            source = new Source(corpse.Position, null, corpse.Position.Region, [], id);
            return true;
        }

        // Otherwise only a pack wolf's body rolls loot; anything else is refused.
        if (corpse.Definition != world.Definitions.WolfPack.Character
            || world.Definitions.Loot.Find(world.Definitions.WolfPack.LootTable) is not { } table)
        {
            return false;
        }

        var corpseLootable = new LootableId(LootableKind.Corpse, container.Id);
        source = new Source(corpse.Position, corpseLootable, corpse.Position.Region,
            LootRules.Contents(world.Seed, corpseLootable, table), null);
        return true;
    }

    /// <summary>
    /// What is still in the container for this player.
    /// </summary>
    internal static ImmutableArray<ItemStack> ContentsFor(WorldState world, Source source,
        PlayerId player)
    {
        // Rolled loot is the fixed roll minus this player's own taken counts, keyed by seed,
        // region, lootable and player, so two players opening the same chest each see the full
        // roll until they take from it.
        if (source.Lootable is { } lootable)
        {
            return LootRules.Remaining(source.Contents, world.LootStates.TakenBy(new LootKey(
                world.Seed, source.Region, lootable, player)));
        }

        // A body's inventory is shared, so every viewer sees its current slots; a missing
        // inventory yields an empty list.
        return source.Inventory is { } id && world.Inventories.TryGet(id, out var inventory)
            ? inventory.Slots : [];
    }

    private static bool InReach(WorldState world, PlayerId player, Source source, double extra,
        out CharacterState character)
    {
        if (!world.TryGetControlledCharacter(player, out character))
        {
            return false;
        }

        // Distances are compared squared to avoid a square root. Example with a pickup reach of
        // 1.5 and extra 0.5: reach is 2.6, squared 6.76; dx 2 and dz 1.5 give 6.25, which is in
        // reach.
        var reach = world.Definitions.Survivor.Carry.PickupReach + ReachMargin + extra;
        var (dx, dz) = WorldPosition.HorizontalDelta(source.Position, character.Position);
        return dx * dx + dz * dz <= reach * reach;
    }

    private static void Open(WorldState world, PlayerId player, ContainerRef container)
    {
        if (!TryResolve(world, container, out var source)
            || !InReach(world, player, source, 0, out _))
        {
            return;
        }

        // Opening replaces whatever the player had open before. The first snapshot goes straight
        // to the opener rather than through _changed, since nothing changed for other viewers.
        world.OpenContainers[player] = container;
        world.Events.PlayerMessages.Add((player,
            new ContainerContents(container, ContentsFor(world, source, player), true)));
    }

    private void Take(WorldState world, PlayerId player, TakeFromContainerIntent take)
    {
        // The container must be the one open, must still resolve and must lie within the looser
        // close distance, and the survivor must have an inventory; any failure drops the request
        // without an answer.
        if (!world.OpenContainers.TryGetValue(player, out var open) || open != take.Container
            || !TryResolve(world, take.Container, out var source)
            || !InReach(world, player, source, CloseMargin, out var character)
            || !world.Inventories.TryGet(character.Id, out var inventory))
        {
            return;
        }

        // Line numbers index this per-player list, the same list the player was last shown; -1
        // means every stack.
        var available = ContentsFor(world, source, player);
        // A line, when given, must name one of the stacks the player is shown.
        if (take.Line is not -1 && (take.Line < 0 || take.Line >= available.Length))
        {
            return;
        }

        var definition = world.Definitions.Survivor.Carry;
        var taken = new int[available.Length];
        var moved = false;

        // inventory is replaced after each stack, so later stacks see the room earlier ones used.
        // taken[line] may be less than the stack's count when space runs out, and stays 0 for
        // skipped or empty lines.
        for (var line = 0; line < available.Length; line++)
        {
            if (take.Line is not -1 && take.Line != line)
            {
                continue;
            }

            if (!available[line].IsEmpty)
            {
                (inventory, taken[line]) =
                    InventoryRules.Add(inventory, available[line], world.Definitions.Items,
                        definition.Limit);
                moved |= taken[line] > 0;
            }
        }

        if (!moved)
        {
            // There was something to take but no room for it; say so rather than leaving the
            // press unexplained. Nothing to say when there was nothing to take.
            var worth = take.Line is -1 ? available.Any(static slot => !slot.IsEmpty)
                : !available[take.Line].IsEmpty;
            if (worth)
            {
                // The refusal snapshot carries the unchanged contents and leaves the container
                // open.
                world.Events.PlayerMessages.Add((player, new ContainerContents(
                    take.Container, available, true, ContainerRefusal.NoRoom)));
            }

            return;
        }

        world.Inventories.Set(character.Id, inventory);
        world.Events.InventoriesChanged.Add(character.Id);
        // The ledger holds running totals per line, so this take is added to whatever the player
        // took before.
        if (source.Lootable is { } lootable)
        {
            var key = new LootKey(world.Seed, source.Region, lootable, player);
            var earlier = world.LootStates.TakenBy(key);
            var totals = new int[taken.Length];
            for (var index = 0; index < totals.Length; index++)
            {
                // Example: earlier [2, 0] and taken this time [1, 3, 0] give [3, 3, 0].
                totals[index] = (index < earlier.Length ? earlier[index] : 0) + taken[index];
            }

            world.LootStates.Set(key, ImmutableCollectionsMarshal.AsImmutableArray(totals.ToArray()));
        }
        else
        {
            // A body with its own inventory is paid out of what it still holds, so it needs
            // no separate ledger of what was taken.
            if (source.Inventory is { } owner && world.Inventories.TryGet(owner, out var body))
            {
                var left = body.Slots.ToBuilder();
                for (var line = 0; line < taken.Length; line++)
                {
                    // For a body, available is its own slot list, so each taken count lines up
                    // with the slot it came from; a slot of 5 with 3 taken keeps 2.
                    left[line] = left[line].WithCount(left[line].Count - taken[line]);
                }

                world.Inventories.Set(owner, InventoryRules.WithSlots(body, left.ToImmutable(),
                    world.Definitions.Items));
            }
        }

        // Every viewer of this container, the taker included, gets a fresh snapshot at the end of
        // Run.
        _changed.Add(take.Container);
    }

    /// <summary>
    /// Anyone who opened something and has since walked out of range, or whose claim no longer
    /// names anything, is closed explicitly and told so with an empty, closed snapshot.
    /// </summary>
    private void CloseStale(WorldState world)
    {
        // Players are collected first and removed afterwards, because the dictionary cannot change
        // while it is being enumerated.
        _closing.Clear();
        foreach (var (player, container) in world.OpenContainers)
        {
            // Uses the same CloseMargin as Take, so anything that can still be taken from stays
            // open.
            if (!TryResolve(world, container, out var source)
                || !InReach(world, player, source, CloseMargin, out _))
            {
                _closing.Add(player);
            }
        }

        foreach (var player in _closing)
        {
            var container = world.OpenContainers[player];
            world.OpenContainers.Remove(player);
            world.Events.PlayerMessages.Add((player,
                new ContainerContents(container, [], false)));
        }
    }
}
