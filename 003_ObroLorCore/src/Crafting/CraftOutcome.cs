/*
 * Result of a craft: on refusal the inventory is null and Made is empty.
 */
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;

namespace ObroLor.Core.Crafting;

public readonly record struct CraftOutcome(CraftRefusal Refusal, Inventory Inventory, ItemStack Made, KnowledgeEntry Knowledge)
{
    /// <summary>
    /// True when the craft took.
    /// </summary>
    public bool IsMade => Refusal == CraftRefusal.None;

    /// <summary>
    /// Refusals carry the knowledge entry unchanged.
    /// </summary>
    public static CraftOutcome Refused(CraftRefusal refusal, KnowledgeEntry knowledge) => new(refusal, null!, ItemStack.Empty, knowledge);
}
