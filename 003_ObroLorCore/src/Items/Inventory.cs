/*
 * An immutable snapshot of a character's slots, with the hotbar size, the held slot, an optional
 * off-hand slot and the total weight. InventoryRules builds every new one, so each change produces
 * a new instance rather than altering this one.
 */
namespace ObroLor.Core.Items;

using System.Collections.Immutable;

/// <summary>
/// A character's slots. They stay in whatever order they are given: an inventory is where
/// things are put, not a list of like things, so nothing about this type sorts anything.
/// </summary>
public sealed class Inventory
{
    /// <summary>
    /// The off-hand is not a slot at all for a character that was not given one.
    /// </summary>
    public const int NoOffHand = -1;

    /// <summary>
    /// Keeps the rules the rest relies on: the hotbar holds from one slot up to all of them, the
    /// held slot lies inside the hotbar, and an off-hand, if any, lies past the hotbar and within
    /// the slots. The weight is stored as given and not checked.
    /// </summary>
    internal Inventory(ImmutableArray<ItemStack> slots, int hotbarSlots, int selectedSlot, double weight, int offHandSlot = NoOffHand)
    {
        if (hotbarSlots < 1 || hotbarSlots > slots.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(hotbarSlots), hotbarSlots, "The hotbar must be within the slots.");
        }

        if (selectedSlot < 0 || selectedSlot >= hotbarSlots)
        {
            throw new ArgumentOutOfRangeException(nameof(selectedSlot), selectedSlot, "The held slot must be a hotbar slot.");
        }

        if (offHandSlot != NoOffHand && (offHandSlot < hotbarSlots || offHandSlot >= slots.Length))
        {
            throw new ArgumentOutOfRangeException(nameof(offHandSlot), offHandSlot, "The off-hand slot must be after the hotbar.");
        }

        Slots = slots;
        HotbarSlots = hotbarSlots;
        OffHandSlot = offHandSlot;
        SelectedSlot = selectedSlot;
        Weight = weight;
    }

    /// <summary>
    /// <b>The slot count is a property of the body.</b>
    /// </summary>
    public ImmutableArray<ItemStack> Slots { get; }

    /// <summary>
    /// The first slots are the hotbar. Nothing treats them specially here: what actually
    /// happens with an item is decided by what the item <i>is</i>, not by where it is.
    /// </summary>
    public int HotbarSlots { get; }

    /// <summary>
    /// The slot after the hotbar that serves as the off-hand, or <see cref="NoOffHand"/>
    /// for a character without one.
    /// </summary>
    public int OffHandSlot { get; }

    /// <summary>
    /// The item in the off-hand, or empty for a character without one.
    /// </summary>
    public ItemStack OffHand => OffHandSlot == NoOffHand ? ItemStack.Empty : Slots[OffHandSlot];

    public int SelectedSlot { get; }

    /// <summary>
    /// The weight of everything in the slots, recomputed whenever they change.
    /// </summary>
    public double Weight { get; }

    /// <summary>
    /// Never out of range, because the constructor keeps the selected slot inside the hotbar.
    /// </summary>
    public ItemStack Held => Slots[SelectedSlot];

    public bool IsEmpty
    {
        get
        {
            // This would also be true for a zero-length array, but the constructor cannot produce
            // one because the hotbar needs at least one slot.
            foreach (var slot in Slots)
            {
                if (!slot.IsEmpty)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
