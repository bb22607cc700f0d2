/*
 * Folds the world's replicated state into one 64-bit value by feeding every field, in a fixed
 * order, through a private accumulator that chains SeededHash calls. Of walks each store in turn:
 * clock, players and roster, active, dormant and away characters, NPCs, traders, sessions,
 * inventories, ground items, terrain changes, bodies, creatures, corpses, loot, open containers,
 * knowledge and explored maps. The typed Add overloads break composite values down until
 * everything reaches the single long overload. Since each step hashes the previous value, the
 * digest depends on the order of every Add call as well as the values themselves.
 */
using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Determinism;
using ObroLor.Core.Items;
using ObroLor.Core.Npcs;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>Stable diagnostic digest over world state, independent of map enumeration order.
/// It is verification-only and never injected back into replicated state.</summary>
internal static class SimulationDigest
{
    /// <summary>
    /// The result is whatever Value holds after the last section. Copies that are compared must
    /// fold the same fields in the same order. Reordering, adding or removing any Add call changes
    /// the digest of every world.
    /// </summary>
    public static ulong Of(WorldState world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var accumulator = new Accumulator();
        accumulator.Add(world.Clock.Tick).Add(world.Clock.InGameSeconds);
        // Each collection's count is folded before its elements. A section with one item missing
        // and the next section with one extra therefore still produce different streams instead of
        // lining up.
        accumulator.Add(world.Players.Count).Add(world.Players.NextId);
        foreach (var player in world.Players.All)
        {
            // A player without a character folds -1 in place of an id. The absence still
            // contributes exactly one value, so the fields after it keep their positions.
            accumulator.Add(player.Id.Value).Add(player.DisplayName)
                .Add(player.Character is { } character ? (long)character.Value : -1)
                .Add(player.Control).Add(player.LastIntentSequence);
        }
        accumulator.Add(world.Players.RosterCount);
        // Each roster profile is folded as its High and Low halves, each cast to long.
        foreach (var entry in world.Players.Roster)
            accumulator.Add((long)entry.Profile.High).Add((long)entry.Profile.Low)
                .Add(entry.Player.Value).Add(entry.DisplayName);
        accumulator.Add(world.Characters.Count).Add((long)world.Characters.NextId);
        foreach (var character in world.Characters.All) accumulator.Add(character);
        accumulator.Add(world.DormantCharacters.Count);
        foreach (var character in world.DormantCharacters.All) accumulator.Add(character);
        accumulator.Add(world.AwayCharacters.Count);
        foreach (var body in world.AwayCharacters.All)
        {
            accumulator.Add(body.Player.Value).Add(body.Character);
            // A 0 or 1 presence flag comes before each optional part. A null inventory or body
            // thus differs from any present one, and the following fields stay aligned.
            accumulator.Add(body.Inventory is null ? 0 : 1);
            if (body.Inventory is not null) accumulator.Add(body.Inventory);
            accumulator.Add(body.Body is null ? 0 : 1);
            if (body.Body is not null) accumulator.Add(body.Body);
            accumulator.Add(body.Knowledge.Length);
            foreach (var knowledge in body.Knowledge)
                accumulator.Add(knowledge.Id.Value).Add((byte)knowledge.State).Add(knowledge.Practice);
        }
        accumulator.Add(world.Npcs.Count);
        foreach (var npc in world.Npcs.All)
            accumulator.Add((int)npc.Id.Site).Add(npc.Id.Role).Add(npc.Id.Index)
                .Add((long)npc.Character.Value).Add((int)npc.Activity).Add(npc.Waypoint);
        accumulator.Add(world.Traders.Count);
        foreach (var trader in world.Traders.All)
        {
            accumulator.Add(trader.Trader.Role).Add(trader.Trader.Index).Add(trader.Definition)
                .Add(trader.Coins).Add(trader.LastRestockDay);
            foreach (var line in trader.Stock) accumulator.Add(line.Item.Value).Add(line.Count);
        }
        accumulator.Add(world.TradeSessions.Count);
        foreach (var session in world.TradeSessions)
            accumulator.Add(session.Key.Value).Add((long)session.Value.Value);
        accumulator.Add(world.Inventories.Count);
        foreach (var inventory in world.Inventories.All)
            accumulator.Add((long)inventory.Key.Value).Add(inventory.Value);
        // The next-id counters for ground items and item instances are folded alongside the count.
        // Two worlds holding the same items but about to mint different ids still produce
        // different digests.
        accumulator.Add(world.GroundItems.Count).Add((long)world.GroundItems.NextId).Add((long)world.ItemInstances.Next);
        foreach (var item in world.GroundItems.All)
        {
            accumulator.Add((long)item.Id.Value).Add(item.Item);
            accumulator.Add(item.Position);
        }
        accumulator.Add(world.TreeChanges.Count);
        foreach (var change in world.TreeChanges.All)
        {
            accumulator.Add(change.Tree.Region.X).Add(change.Tree.Region.Z).Add(change.Tree.Slot);
            accumulator.Add(change.Progress).Add(change.Hits).Add(change.Felled ? 1 : 0).Add(change.FallDirection);
        }
        accumulator.Add(world.TakenPickups.Count);
        foreach (var key in world.TakenPickups.All)
        {
            accumulator.Add(key.Region.X).Add(key.Region.Z).Add((byte)key.Source).Add(key.Slot);
        }
        accumulator.Add(world.Bodies.Count);
        foreach (var (character, body) in world.Bodies.All)
        {
            accumulator.Add((long)character.Value).Add(body);
        }
        accumulator.Add(world.Creatures.Count);
        foreach (var wolf in world.Creatures.All)
        {
            // As with players, -1 stands for a creature with no target.
            accumulator.Add((long)wolf.Character.Value).Add((byte)wolf.Mind).Add(wolf.Suspicion)
                .Add(wolf.Target is { } target ? (long)target.Value : -1);
            accumulator.Add(wolf.FocusX).Add(wolf.FocusZ).Add(wolf.StateTicks).Add(wolf.UnsensedTicks).Add(wolf.Walks);
            accumulator.Add((byte)wolf.Phase).Add(wolf.PhaseTicks);
        }
        accumulator.Add(world.CreatureCommands.Count);
        // Only the command's runtime type name is folded. Two commands of the same type with
        // different contents contribute identical values.
        foreach (var (character, command) in world.CreatureCommands)
            accumulator.Add((long)character.Value).Add(command.GetType().Name);
        // Both counts are folded up front, before either loop runs.
        accumulator.Add(world.Corpses.Count).Add(world.DeathRecords.Count);
        foreach (var corpse in world.Corpses.All)
        {
            accumulator.Add((long)corpse.Character.Value).Add(corpse.FormerOwner.Value)
                .Add(corpse.Definition.Value).Add(corpse.Role).Add(corpse.DiedAtTick);
            accumulator.Add(corpse.Appearance).Add(corpse.Position).Add(corpse.Facing);
        }
        foreach (var record in world.DeathRecords)
        {
            accumulator.Add((long)record.Character.Value).Add(record.Player.Value)
                .Add(record.Definition.Value).Add(record.Tick).Add(record.InGameSeconds).Add(record.Position)
                .Add((byte)record.Cause).Add(record.Killer is { } killer ? (long)killer.Value : -1);
        }
        // The looted remainders; each is a list of counts, folded in position by position.
        accumulator.Add(world.LootStates.Count);
        foreach (var (key, state) in world.LootStates.All)
        {
            // Every part of the loot key is folded, followed by the remainder list's length. The
            // length keeps one list's counts from running into the next entry.
            accumulator.Add((long)key.WorldSeed).Add(key.Region.X).Add(key.Region.Z)
                .Add((byte)key.Lootable.Kind).Add((long)key.Lootable.Key)
                .Add(key.Player.Value).Add(state.Length);
            foreach (var remaining in state) accumulator.Add(remaining);
        }
        // Containers a player has open.
        accumulator.Add(world.OpenContainers.Count);
        foreach (var (player, container) in world.OpenContainers)
        {
            accumulator.Add(player.Value).Add((byte)container.Kind).Add((long)container.Id);
        }

        // Knowledge: entries per holder, folded in with state and practice.
        accumulator.Add(world.Knowledge.Count);
        foreach (var (character, entries) in world.Knowledge.All)
        {
            // The entry count per holder keeps each holder's entries separate from the next
            // holder's.
            accumulator.Add((long)character.Value).Add(entries.Count);
            foreach (var entry in entries)
                accumulator.Add(entry.Id.Value).Add((byte)entry.State).Add(entry.Practice);
        }

        // The explored map per holder.
        accumulator.Add(world.ExploredMaps.Count);
        foreach (var (character, map) in world.ExploredMaps.All)
        {
            accumulator.Add((long)character.Value).Add(map.RegionCount);
            // Per-region cells, sorted by region, so stable keys are used rather than
            // Dictionary enumeration order.
            foreach (var entry in map.Sorted())
            {
                // Cells is cast to long before folding, like the other unsigned-looking ids.
                accumulator.Add(entry.Region.X).Add(entry.Region.Z).Add((long)entry.Cells);
            }
        }
        return accumulator.Value;
    }
    
    /// <summary>Mutable accumulator for simulation state folding through SeededHash.</summary>
    private sealed class Accumulator
    {
        /// <summary>Current rolling digest value.</summary>
        public ulong Value { get; private set; }
        
        /// <summary>Adds a signed 64-bit value to the digest.</summary>
        public Accumulator Add(long value)
        {
            // Every overload ends here. The running Value goes back into SeededHash together with
            // the new value and fixed extra arguments, so each result depends on everything added
            // before it.
            Value = SeededHash.Hash(Value, value, 0, SimulationHashChannels.StateDigest);
            return this;
        }
        
        /// <summary>Adds a signed 32-bit value to the digest.</summary>
        public Accumulator Add(int value) => Add((long)value);
        
        /// <summary>Adds an unsigned 32-bit value to the digest.</summary>
        public Accumulator Add(uint value) => Add((long)value);
        
        /// <summary>Adds a double value to the digest via bit conversion.</summary>
        public Accumulator Add(double value) => Add(BitConverter.DoubleToInt64Bits(value));
        
        /// <summary>Adds a float value to the digest via bit conversion.</summary>
        public Accumulator Add(float value) => Add((long)BitConverter.SingleToInt32Bits(value));
        
        /// <summary>Adds a planar vector's coordinates to the digest.</summary>
        public Accumulator Add(PlanarVector vector) => Add(vector.X).Add(vector.Z);
        
        /// <summary>Adds a character control state to the digest.</summary>
        public Accumulator Add(CharacterControl control) =>
            Add(control.Direction).Add((byte)control.Gait).Add(control.Aim ? 1 : 0).Add(control.Facing);
        
        /// <summary>Adds a string value to the digest, character by character.</summary>
        public Accumulator Add(string? value)
        {
            // The length goes first, and null folds -1. Null and empty therefore differ, and "ab"
            // followed by "c" differs from "a" followed by "bc". For example, "ab" folds 2, then
            // 'a' and 'b' as their character codes.
            Add(value?.Length ?? -1);
            foreach (var c in value ?? string.Empty)
                Add((long)c);
            return this;
        }
        
        /// <summary>Adds an item stack's state to the digest.</summary>
        public Accumulator Add(ItemStack stack) =>
            Add(stack.Definition.Value).Add(stack.Count).Add((long)stack.Instance.Value)
                .Add((int)stack.Quality.HalfStars).Add(stack.Condition.Current).Add(stack.Condition.Max);
        
        /// <summary>Adds an action state to the digest.</summary>
        public Accumulator Add(Actions.ActionState action) =>
            Add(action.Definition.Value).Add(action.ElapsedTicks).Add(action.HitResolved ? 1 : 0)
                .Add(action.Item.Value).Add(action.Facing).Add(action.Heavy ? 1 : 0)
                .Add(action.Vigour);
        
        /// <summary>Adds a world position to the digest.</summary>
        public Accumulator Add(WorldPosition position) =>
            Add(position.Region.X).Add(position.Region.Z).Add(position.LocalX).Add(position.Y).Add(position.LocalZ);
        
        /// <summary>Adds an RGB colour to the digest.</summary>
        public Accumulator Add(Rgb colour) => Add(colour.R).Add(colour.G).Add(colour.B);
        
        /// <summary>Adds character appearance data to the digest.</summary>
        public Accumulator Add(CharacterAppearance look)
        {
            Add(look.PresetIndex).Add(look.Height).Add(look.Build).Add(look.LegRatio).Add(look.ShoulderWidth);
            Add(look.Skin).Add(look.Hair).Add(look.HairStyle).Add(look.Tunic).Add(look.Trousers);
            // Each optional colour folds a presence flag and then the default value when absent.
            // An absent apron or hat still adds both values, keeping the stream length fixed.
            return Add(look.Apron.HasValue ? 1 : 0).Add(look.Apron.GetValueOrDefault())
                .Add(look.Hat.HasValue ? 1 : 0).Add(look.Hat.GetValueOrDefault());
        }
        
        /// <summary>Adds a complete character state and its components to the digest.</summary>
        public Accumulator Add(CharacterState character)
        {
            // Nested parts such as appearance, position, control and action are expanded through
            // their own overloads, in this order.
            Add((long)character.Id.Value).Add((long)character.Owner.Value).Add(character.Appearance).Add(character.Position);
            Add(character.Velocity).Add(character.Facing);
            Add(character.Stamina).Add(character.Exhausted ? 1 : 0).Add(character.RegenDelay);
            Add((byte)character.Movement).Add(character.Control).Add(character.Action).Add(character.Aiming ? 1 : 0)
                .Add(character.Indoors ? 1 : 0);
            Add(character.Definition.Value);
            // Traversal fields are folded only while a traversal is active. Whatever an inactive
            // traversal holds has no effect on the digest.
            if (character.Traversal.IsActive)
            {
                Add((byte)character.Traversal.Kind).Add(character.Traversal.ElapsedTicks).Add(character.Traversal.Ticks)
                    .Add(character.Traversal.Start).Add(character.Traversal.End);
                Add(character.Traversal.Peak).Add((int)character.Traversal.Material)
                    .Add(character.Traversal.TripsAfter ? 1 : 0);
            }
            return Add(character.Combat.ChargeTicks).Add(character.Combat.GuardTicks)
                .Add(character.Combat.GuardBrokenTicks).Add(character.Combat.StaggerTicks).Add(character.Combat.FlinchTicks);
        }
        
        /// <summary>Adds inventory state including all slots to the digest.</summary>
        public Accumulator Add(Inventory inventory)
        {
            // The slot count comes before the slots. Each slot is then expanded through the
            // ItemStack overload.
            Add(inventory.SelectedSlot).Add(inventory.HotbarSlots).Add(inventory.OffHandSlot).Add(inventory.Weight).Add(inventory.Slots.Length);
            foreach (var stack in inventory.Slots) Add(stack);
            return this;
        }
        
        /// <summary>Adds body state including all part conditions to the digest.</summary>
        public Accumulator Add(Combat.BodyState body)
        {
            // Health and part count come first, then three values per part: cut, bruise and a
            // bandaged flag.
            Add(body.Health).Add(body.Parts.Length);
            foreach (var part in body.Parts) Add(part.Cut).Add(part.Bruise).Add(part.Bandaged ? 1 : 0);
            return this;
        }
    }
}
