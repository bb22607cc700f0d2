/*
 * Turns a dead character's inventory into ground items. DropInventory counts the occupied slots
 * and places each one on an even circle around the body through Spawn. Spawn takes each item's
 * height from the region's terrain frame and records a change event. The inventory is then
 * deleted.
 */
using System;
using ObroLor.Core.Characters;
using ObroLor.Core.Items;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>
/// Drops a survivor's belongings onto the ground where they died.
/// </summary>
internal static class GroundItemSpawning
{
    /// <summary>Places one stack of items on the ground and reports it.</summary>
    public static GroundItem Spawn(WorldState world, ItemStack item, IMovementTerrain frame, double x, double z)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(frame);

        var dropped = world.GroundItems.Spawn(
            item,
            WorldPosition.FromOffset(frame.Origin, x, frame.HeightAt(x, z), z));
        world.Events.GroundItemsChanged.Add(dropped);
        return dropped;
    }

    /// <summary>Scatters a character's carried items around its body and removes its inventory.</summary>
    public static void DropInventory(WorldState world, CharacterState character)
    {
        ArgumentNullException.ThrowIfNull(world);

        if (!world.Inventories.TryGet(character.Id, out var inventory))
        {
            return;
        }

        // Items sit on a circle whose radius is half the survivor pickup reach.
        var reach = world.Definitions.Survivor.Carry.PickupReach * 0.5;
        var occupied = 0;
        foreach (var slot in inventory.Slots)
        {
            occupied += slot.IsEmpty ? 0 : 1;
        }

        var frame = world.Terrain.FrameAt(character.Position.Region);
        var index = 0;
        foreach (var slot in inventory.Slots)
        {
            if (slot.IsEmpty)
            {
                continue;
            }

            // Spacing uses the occupied count rather than the slot count, and index advances only
            // for spawned stacks. Three filled slots among many empty ones therefore land at
            // angles 0, τ/3 and 2τ/3, with no gaps.
            var angle = Math.Tau * index / Math.Max(occupied, 1);
            Spawn(
                world,
                slot,
                frame,
                character.Position.LocalX + (Math.Cos(angle) * reach),
                character.Position.LocalZ + (Math.Sin(angle) * reach));
            index++;
        }

        // Runs only after every stack is spawned. A character with no inventory returned early
        // above, so nothing is removed for it.
        world.Inventories.Remove(character.Id);
    }
}
