/*
 * Every operation that changes an inventory builds a new one through Rebuild, which recomputes the
 * weight from the item definitions. When nothing changes or a move is refused, the old instance
 * comes back untouched. Add caps what is put away by the weight limit, merges into matching stacks
 * and then fills empty slots, never touching the off-hand. TryMove can place things in the
 * off-hand but refuses any result that leaves an item not marked for it there. CountOf and
 * TryRemove work across all slots by definition, and TrySelect only changes the held slot.
 */
namespace ObroLor.Core.Items;

using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Items.Definitions;

/// <summary>
/// Stacking, splitting and weight. An inventory is where items are put, and it does not
/// have an opinion about which slot anything belongs in: that is the whole point of not
/// having a categorised one elsewhere either.
/// </summary>
public static class InventoryRules
{
    public static Inventory Empty(CarryDefinition carry)
    {
        ArgumentNullException.ThrowIfNull(carry);

        // The off-hand is one extra slot after the carried ones, so with 10 carried slots there
        // are 11 and the off-hand is index 10. Every slot starts empty, the first hotbar slot is
        // held and the weight is zero.
        return new Inventory(
            ImmutableArray.Create<ItemStack>(new ItemStack[carry.Slots + (carry.OffHand ? 1 : 0)]),
            carry.HotbarSlots,
            0,
            0,
            carry.OffHand ? carry.Slots : Inventory.NoOffHand);
    }

    /// <summary>
    /// The weight of some slots: each item's weight times how many it is. An item worn out
    /// weighs the same as a whole one - what it lacks is the sharpness, the edge, the
    /// fletching it is missing, not the bulk of it.
    /// </summary>
    public static double WeightOf(ImmutableArray<ItemStack> slots, ItemDefinitions items)
    {
        ArgumentNullException.ThrowIfNull(items);

        double weight = 0;

        foreach (var stack in slots)
        {
            if (!stack.IsEmpty)
            {
                // Count multiplies the per-item weight regardless of condition, so three items of
                // weight 1.5 add 4.5.
                weight += items.Get(stack.Definition).Weight * stack.Count;
            }
        }

        return weight;
    }

    /// <summary>
    /// Puts a stack away, stacking into what is already there and then filling the empty
    /// slots. Returns how many were put away.
    /// </summary>
    public static (Inventory Inventory, int Added) Add(
        Inventory inventory,
        ItemStack stack,
        ItemDefinitions items,
        double weightLimit)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(items);

        if (stack.IsEmpty)
        {
            return (inventory, 0);
        }

        var definition = items.Get(stack.Definition);
        var count = stack.Count;

        if (definition.Weight > 0)
        {
            // This is how many more fit under the limit, with a small tolerance so floating-point
            // error does not lose one: with a limit of 10, a current weight of 6 and an item
            // weighing 2, that is floor(2 + 1e-9) = 2. Over the limit the result is negative and
            // clamps to zero, and weightless items are not capped.
            var byWeight = (int)Math.Floor(((weightLimit - inventory.Weight) / definition.Weight) + 1e-9);
            count = Math.Min(count, Math.Max(byWeight, 0));
        }

        var slots = inventory.Slots.ToBuilder();
        var remaining = count;

        // Individual items never merge, so only stackable ones take this first pass into partial
        // stacks of the same definition.
        if (!stack.IsIndividual)
        {
            for (var slot = 0; slot < slots.Count && remaining > 0; slot++)
            {
                var existing = slots[slot];
                if (slot != inventory.OffHandSlot
                    && !existing.IsEmpty
                    && !existing.IsIndividual
                    && existing.Definition == stack.Definition
                    && existing.Count < definition.StackSize)
                {
                    var add = Math.Min(remaining, definition.StackSize - existing.Count);
                    slots[slot] = existing.WithCount(existing.Count + add);
                    remaining -= add;
                }
            }
        }

        for (var slot = 0; slot < slots.Count && remaining > 0; slot++)
        {
            if (slot != inventory.OffHandSlot && slots[slot].IsEmpty)
            {
                // An individual item takes one slot each, so putting away three of them needs
                // three empty slots.
                var onSlot = Math.Min(remaining, stack.IsIndividual ? 1 : definition.StackSize);
                slots[slot] = stack.WithCount(onSlot);
                remaining -= onSlot;
            }
        }

        // Whatever did not fit by weight or by slot space stays with the caller, who can compare
        // Added with the stack's count.
        var added = count - remaining;
        return added == 0
            ? (inventory, 0)
            : (Rebuild(inventory, slots.ToImmutable(), inventory.SelectedSlot, items), added);
    }

    /// <summary>
    /// Moves from one slot to another. Moving with <paramref name="count"/> 0 means all of
    /// the stack, which is what dragging one normally means; otherwise it is a split,
    /// and only the same stackable item fits with something already there.
    /// </summary>
    public static bool TryMove(Inventory inventory, int from, int to, int count, ItemDefinitions items, out Inventory result)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(items);

        result = inventory;

        var n = inventory.Slots.Length;
        if (from < 0 || from >= n || to < 0 || to >= n || from == to)
        {
            return false;
        }

        var moving = inventory.Slots[from];
        var target = inventory.Slots[to];
        if (moving.IsEmpty || count < 0 || count > moving.Count)
        {
            return false;
        }

        // Zero means the whole stack, and a count equal to the stack's does the same.
        var amount = count == 0 ? moving.Count : count;
        var slots = inventory.Slots.ToBuilder();

        // There are three cases: an empty target takes the amount, a matching stackable target
        // takes as much as its room allows, and anything else swaps, but only when the whole stack
        // is moving.
        if (target.IsEmpty)
        {
            slots[to] = moving.WithCount(amount);
            slots[from] = moving.WithCount(moving.Count - amount);
        }
        else if (!moving.IsIndividual && !target.IsIndividual && target.Definition == moving.Definition)
        {
            var room = items.Get(target.Definition).StackSize - target.Count;
            // A partial merge is allowed: moving 10 onto a stack of 15 with a stack size of 20
            // moves 5 and leaves 5 behind.
            var onto = Math.Min(amount, room);
            if (onto <= 0)
            {
                return false;
            }

            slots[to] = target.WithCount(target.Count + onto);
            slots[from] = moving.WithCount(moving.Count - onto);
        }
        else if (amount == moving.Count)
        {
            slots[to] = moving;
            slots[from] = target;
        }
        else
        {
            return false;
        }

        // This is checked on the finished slots, so a swap that would push an unsuitable item into
        // the off-hand is refused as well as a direct move into it. A refusal leaves the result as
        // the original.
        if (inventory.OffHandSlot != Inventory.NoOffHand && !slots[inventory.OffHandSlot].IsEmpty
            && !items.Get(slots[inventory.OffHandSlot].Definition).OffHand)
        {
            return false;
        }

        result = Rebuild(inventory, slots.ToImmutable(), inventory.SelectedSlot, items);
        return true;
    }

    public static bool TrySelect(Inventory inventory, int slot, out Inventory result)
    {
        ArgumentNullException.ThrowIfNull(inventory);

        result = inventory;

        if (slot < 0 || slot >= inventory.HotbarSlots)
        {
            return false;
        }

        if (slot != inventory.SelectedSlot)
        {
            // Slots and weight carry over unchanged and only the held slot differs; reselecting
            // the same slot keeps the same instance.
            result = new Inventory(inventory.Slots, inventory.HotbarSlots, slot, inventory.Weight, inventory.OffHandSlot);
        }

        return true;
    }

    /// <summary>
    /// How many of an item a character is holding, across every slot.
    /// </summary>
    public static int CountOf(Inventory inventory, ItemDefinitionId item)
    {
        ArgumentNullException.ThrowIfNull(inventory);

        var count = 0;
        foreach (var stack in inventory.Slots)
        {
            if (!stack.IsEmpty && stack.Definition == item)
            {
                count += stack.Count;
            }
        }

        return count;
    }

    /// <summary>
    /// Takes an amount of an item out of a character's slots, from the last slot back, so
    /// the hotbar slots are the last to be emptied.
    /// </summary>
    public static bool TryRemove(Inventory inventory, ItemDefinitionId item, int count, ItemDefinitions items, out Inventory result)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(items);

        result = inventory;

        // The total is checked first so a removal never half happens, and a negative count is
        // refused.
        if (count < 0 || CountOf(inventory, item) < count)
        {
            return false;
        }

        var slots = inventory.Slots.ToBuilder();
        var remaining = count;
        // The off-hand, which Empty places last, is drained before any other slot.
        for (var slot = slots.Count - 1; slot >= 0 && remaining > 0; slot--)
        {
            var stack = slots[slot];
            if (!stack.IsEmpty && stack.Definition == item)
            {
                var take = Math.Min(remaining, stack.Count);
                slots[slot] = stack.WithCount(stack.Count - take);
                remaining -= take;
            }
        }

        result = count == 0 ? inventory : Rebuild(inventory, slots.ToImmutable(), inventory.SelectedSlot, items);
        return true;
    }

    /// <summary>
    /// Empties a slot, handing back what was in it.
    /// </summary>
    public static (Inventory Inventory, ItemStack Taken) TakeSlot(Inventory inventory, int slot, ItemDefinitions items)
    {
        ArgumentNullException.ThrowIfNull(inventory);

        // The slot index is not range-checked here, so a bad one fails in the array indexer.
        var taken = inventory.Slots[slot];
        if (taken.IsEmpty)
        {
            return (inventory, ItemStack.Empty);
        }

        return (Rebuild(inventory, inventory.Slots.SetItem(slot, ItemStack.Empty), inventory.SelectedSlot, items), taken);
    }

    /// <summary>
    /// Replaces all the slots, for moving between a character and whatever they are
    /// touching. Weight and all are recomputed, so no caller can forget to.
    /// </summary>
    public static Inventory WithSlots(Inventory inventory, ImmutableArray<ItemStack> slots, ItemDefinitions items)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(items);

        // The count must match so that the hotbar and off-hand positions stay valid for the new
        // slots.
        if (slots.Length != inventory.Slots.Length)
        {
            throw new ArgumentException("An inventory keeps its number of slots.", nameof(slots));
        }

        return Rebuild(inventory, slots, inventory.SelectedSlot, items);
    }

    /// <summary>
    /// This is the single place weight is recomputed; the hotbar size and the off-hand slot always
    /// carry over from the previous inventory.
    /// </summary>
    private static Inventory Rebuild(Inventory previous, ImmutableArray<ItemStack> slots, int selected, ItemDefinitions items) =>
        new(slots, previous.HotbarSlots, selected, WeightOf(slots, items), previous.OffHandSlot);
}
