/*
 * Handles each queued player command that touches an inventory: hotbar selection, slot moves,
 * dropping the held stack, picking up a ground item, scavenging a generated region pickup, or a
 * debug grant. Each handler returns the same Inventory instance when it rejects or changes
 * nothing, and a new one otherwise. Run writes the row and raises InventoriesChanged only when the
 * reference differs. Pickups and drops also update the shared ground-item, taken-pickup and
 * item-instance registries and raise their events in the same pass.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Networking;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Systems
{
    /// <summary>
    /// Applies selection, movement and drops for controlled survivors.
    ///
    /// It rejects illegal transfers, records what changed, and writes the
    /// authoritative inventory row.
    /// </summary>
    internal sealed class InventorySystem : ISimulationSystem
    {
        /// <summary>
        /// Upper bound on a debug grant's requested count, which also bounds the loop that
        /// allocates individual item instances.
        /// </summary>
        private const int MaxDebugGiveCount = 1000;

        /// <inheritdoc />
        public string Name => "inventory";

        /// <inheritdoc />
        public void Run(WorldState world, float tickSeconds)
        {
            foreach (var command in world.Commands)
            {
                // Commands from a player with no controlled character, or whose character has no
                // inventory row, are skipped. The row is fetched again for every command, so a
                // later command in the same tick sees what an earlier one wrote.
                if (!world.TryGetControlledCharacter(command.Player, out var character) ||
                    !world.Inventories.TryGet(character.Id, out var inventory))
                    continue;

                // Every rejected branch, and any message type not matched here, yields the
                // original inventory reference.
                var advanced = command.Message switch
                {
                    SelectHotbarSlotIntent select =>
                        InventoryRules.TrySelect(inventory, select.Slot, out var next) ? next : inventory,
                    MoveItemIntent move =>
                        InventoryRules.TryMove(
                            inventory, move.FromSlot, move.ToSlot, move.Count, world.Definitions.Items, out var next) ? next : inventory,
                    DropHeldItemIntent =>
                        DropHeld(world, character, inventory),
                    InteractIntent { Target.Kind: InteractTargetKind.GroundItem } pickup =>
                        PickUp(world, character, inventory, pickup.Target.GroundItem),
                    InteractIntent { Target.Kind: InteractTargetKind.Pickup } pickup =>
                        TakePickup(world, character, inventory, pickup.Target.Pickup),
                    DebugGiveItemRequest give =>
                        DebugGive(world, inventory, give),
                    _ => inventory
                };

                // Reference comparison is the change test: a rejected operation never raises an
                // event, while any rebuilt inventory does, even one equal to the old row.
                if (!ReferenceEquals(advanced, inventory))
                {
                    world.Inventories.Set(character.Id, advanced);
                    world.Events.InventoriesChanged.Add(character.Id);
                }
            }
        }

        private static Inventory DropHeld(WorldState world,
                                          CharacterState character,
                                          Inventory inventory)
        {
            var (next, dropped) = InventoryRules.TakeSlot(
                inventory,
                inventory.SelectedSlot,
                world.Definitions.Items);
            // An empty selected slot spawns nothing and leaves the inventory untouched.
            if (dropped.IsEmpty)
                return inventory;

            // The drop point is half the pickup reach ahead along the character's facing, in the
            // region's local coordinates; with reach 2.0 and facing (1, 0) it lands 1.0 along
            // local X.
            double dropDistance = world.Definitions.Survivor.Carry.PickupReach * 0.5;
            GroundItemSpawning.Spawn(
                world,
                dropped,
                world.Terrain.FrameAt(character.Position.Region),
                character.Position.LocalX + character.Facing.X * dropDistance,
                character.Position.LocalZ + character.Facing.Z * dropDistance);
            return next;
        }

        private static Inventory PickUp(WorldState world,
                                        CharacterState character,
                                        Inventory inventory,
                                        GroundItemId requested)
        {
            var carry = world.Definitions.Survivor.Carry;
            double reach = carry.PickupReach;
            // Distance is horizontal only and is compared squared, so no square root is taken; a
            // vanished item or one beyond reach is refused.
            if (!world.GroundItems.TryGet(requested, out var ground) ||
                DistanceSquared(ground.Position, character.Position) > reach * reach)
                return inventory;

            var (next, accepted) = InventoryRules.Add(inventory, ground.Item, world.Definitions.Items, carry.Limit);
            if (accepted == 0) return inventory;

            // A partial fit leaves the rest on the ground: from a stack of 10 with 6 accepted, 4
            // remain as a changed ground item. A full fit removes the ground item.
            if (accepted < ground.Item.Count)
            {
                var remaining = ground with { Item = ground.Item.WithCount(ground.Item.Count - accepted) };
                world.GroundItems.Set(remaining);
                world.Events.GroundItemsChanged.Add(remaining);
            }
            else
            {
                world.GroundItems.Remove(ground.Id);
                world.Events.GroundItemsRemoved.Add(ground);
            }

            return next;
        }

        /// <summary>Scavenges a region's GENERATED pickup into the actor's inventory.
        /// A pickup that does not fit whole is refused.</summary>
        private static Inventory TakePickup(WorldState world,
                                            CharacterState character,
                                            Inventory inventory,
                                            GeneratedPickupId requested)
        {
            var carry = world.Definitions.Survivor.Carry;
            // Only pickups in the character's own region or one at streaming distance 1 are looked
            // up, and a pickup already marked taken is refused before any distance check.
            if (StreamingState.Distance(requested.Region, character.Position.Region) > 1L ||
                !world.Regions.Get(requested.Region).TryGetPickup(requested, out var pickup) ||
                world.TakenPickups.IsTaken(pickup.Id) ||
                DistanceSquared(pickup.Position, character.Position) >
                carry.PickupReach * carry.PickupReach)
                return inventory;

            var (next, accepted) = InventoryRules.Add(
                inventory,
                ItemStack.Stack(pickup.Item, pickup.Count),
                world.Definitions.Items,
                carry.Limit);
            // Unlike ground items, a partial fit is refused outright: next is discarded and the
            // pickup stays untaken.
            if (accepted < pickup.Count) return inventory;

            world.TakenPickups.Take(pickup.Id);
            world.Events.PickupsTaken.Add(pickup.Id);
            return next;
        }

        private static double DistanceSquared(WorldPosition a, WorldPosition b)
        {
            var (dx, dz) = WorldPosition.HorizontalDelta(a, b);
            return dx * dx + dz * dz;
        }

        private static Inventory DebugGive(WorldState world,
                                           Inventory inventory,
                                           DebugGiveItemRequest request)
        {
            var item = new ItemDefinitionId(request.Item);
            var definition = world.Definitions.Items.Find(item);
            // An unknown item id or a count below one grants nothing.
            if (definition is null || request.Count < 1) return inventory;

            int count = Math.Min(request.Count, MaxDebugGiveCount);
            // A stackable item is added as one stack with no carry limit, and any amount the slots
            // cannot accept is discarded.
            if (!definition.IsIndividual)
                return InventoryRules.Add(inventory, ItemStack.Stack(item, count),
                    world.Definitions.Items, double.PositiveInfinity).Inventory;

            var quality = ItemQuality.FromHalfStars(request.QualityHalfStars);
            // Individual items are created one at a time, each with a freshly allocated instance
            // id. The loop stops as soon as no empty slot remains, so instance ids are allocated
            // only while a slot is free.
            for (int i = 0; i < count && HasEmptySlot(inventory); ++i)
                inventory = InventoryRules.Add(
                    inventory,
                    definition.CreateIndividual(world.ItemInstances.Allocate(), quality),
                    world.Definitions.Items,
                    double.PositiveInfinity).Inventory;
            return inventory;
        }

        private static bool HasEmptySlot(Inventory inventory)
        {
            foreach (var slot in inventory.Slots)
                if (slot.IsEmpty)
                    return true;
            return false;
        }
    }
}
