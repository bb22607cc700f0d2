/*
 * Applies one use's wear to the first inventory slot whose stack carries a given instance. The
 * amount comes from that stack's definition for the kind of use, the stack's own condition does
 * the subtracting, and InventoryRules.WithSlots rebuilds the inventory around the replaced slot
 * array. The result is a WearOutcome carrying the new inventory, the worn stack, and flags for
 * whether anything changed or broke.
 */
using System.Collections.Immutable;
using ObroLor.Core.Items.Definitions;

namespace ObroLor.Core.Items;

/// <summary>
/// Wearing one EQUIPMENT item on use (doc/design/items.md §5.5, §7): finds the slot whose still-present item has that
/// instance, reads its definition's <see cref="DurabilityDefinition"/> for the wear this <see cref="WearKind"/> of use
/// costs, and applies it to THAT stack's own <see cref="ItemCondition"/> via <see cref="InventoryRules.WithSlots"/> —
/// an in-place replacement keeping the stack, instance, and slot. Wearing past zero empties the slot, though: a broken
/// piece of gear must not keep contributing the speed/strike/guard it once gave.
/// </summary>
public static class ItemWearRules
{
    /// <summary>
    /// Wears the instance <paramref name="instance"/> names by one use of <paramref name="kind"/>'s amount, found by
    /// scanning <paramref name="inventory"/>'s slots — the caller need not know which one holds it.
    /// </summary>
    public static WearOutcome Wear(Inventory inventory, ItemInstanceId instance, WearKind kind, ItemDefinitions items)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(items);
        // Without this check, None would match the first material stack, since material stacks
        // carry None as well.
        if (instance.IsNone)
        {
            return WearOutcome.Unchanged(inventory);
        }

        for (var i = 0; i < inventory.Slots.Length; i++)
        {
            var stack = inventory.Slots[i];
            // The scan stops at the first match, so any later slot holding the same instance is
            // left untouched.
            if (stack.IsEmpty || stack.Instance != instance)
            {
                continue;
            }

            // `definition.Durability` and `definition.Durability.WearOf(kind)` are both optional — a definition
            // without a durability store, or without wear this kind of use consumes, is simply unchanged.
            if (items.Find(stack.Definition)?.Durability?.WearOf(kind) is not { } wear || wear <= 0 ||
                !stack.Condition.HasDurability)
            {
                return WearOutcome.Unchanged(inventory);
            }

            var worn = stack with { Condition = stack.Condition.Worn(wear) };
            // Broken-ness is read from the worn condition, so the outcome's Item still carries the
            // broken stack while its slot is replaced by Empty.
            var broke = worn.Condition.IsBroken;
            // SetItem returns a new immutable array, so the caller's original inventory keeps its
            // old slots.
            return new WearOutcome(
                InventoryRules.WithSlots(inventory, inventory.Slots.SetItem(i, broke ? ItemStack.Empty : worn), items),
                worn,
                true,
                broke);
        }

        // Reached only when no non-empty slot carries the instance.
        return WearOutcome.Unchanged(inventory);
    }
}

/// <summary>The result of one <see cref="ItemWearRules.Wear"/> (doc/design/items.md §5.5).</summary>
/// <param name="Inventory">The holder's inventory afterwards — the input unchanged if the instance was not found.</param>
/// <param name="Item">The worn stack, with its reduced condition — <see cref="ItemStack.Empty"/> if unchanged.</param>
/// <param name="Changed">True only if an equipment stack carrying the instance was found and worn.</param>
/// <param name="Broke">True only if this wear broke the item — its slot is then emptied.</param>
public readonly record struct WearOutcome(Inventory Inventory, ItemStack Item, bool Changed, bool Broke)
{
    /// <summary>
    /// Returns the same inventory reference that was passed in, with Item set to Empty and both
    /// flags false.
    /// </summary>
    public static WearOutcome Unchanged(Inventory inventory) => new(inventory, ItemStack.Empty, false, false);
}
