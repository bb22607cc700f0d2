/*
 * Holds a count of one item definition with optional instance identity, quality and condition.
 * Stack builds a count of identical materials with no instance and no rating, and Individual
 * builds a single piece with Count 1. WithCount collapses any non-positive count to the default
 * Empty value, which is also what the wear rules write back into a slot when a piece breaks.
 * Condition sits outside the positional parameters as an init property, so it is set through an
 * object initializer or a with expression, never through the constructor.
 */
using ObroLor.Core.Items.Definitions;

namespace ObroLor.Core.Items;

/// <summary>
/// A count of one item — possibly an individually-crafted item, carrying its own instance, quality, and condition
/// (doc/design/items.md §5.2).
/// </summary>
/// <remarks>
/// This is the `item:n` form flattened: `item` is the <see cref="Definition"/> id the grammar in doc/design/items.md
/// §2 already uses, and `n` is <see cref="Count"/>. <see cref="Instance"/> is <see cref="ItemInstanceId.None"/> for a
/// stack of identical materials, which is the common case; it is non-`none` only for a piece of equipment that has
/// individual identity. <see cref="Quality"/> is <see cref="ItemQuality.Unrated"/> unless the item carries a rating
/// (doc/design/items.md §5.8).
///
/// This is a plain value type (doc/design/values.md §2.3).
/// </remarks>
public readonly record struct ItemStack(
    ItemDefinitionId Definition,
    int Count,
    ItemInstanceId Instance,
    ItemQuality Quality)
{
    /// <summary>The empty stack — nothing, no instance, nothing to withdraw up to.</summary>
    public static ItemStack Empty => default;

    /// <summary>
    /// This stack's own condition — its remaining <see cref="ItemCondition.Durability"/> (doc/design/items.md §5.5).
    /// </summary>
    /// <remarks>
    /// Only meaningful on an <see cref="IsIndividual"/> stack: identical materials have no per-stack condition.
    /// Defaults to the default <see cref="ItemCondition"/>.
    /// </remarks>
    public ItemCondition Condition { get; init; }

    /// <summary>
    /// Negative counts are empty too, so a stack built directly with a count of zero or less
    /// behaves as empty even though it is not equal to Empty.
    /// </summary>
    public bool IsEmpty => Count <= 0;

    /// <summary>
    /// Identity comes only from the instance id, whatever Count or Quality hold, so a material
    /// stack built by Stack is never individual.
    /// </summary>
    public bool IsIndividual => !Instance.IsNone;

    /// <summary>Identical materials: `n` of `definition`, with no instance identity — the common case.</summary>
    public static ItemStack Stack(ItemDefinitionId definition, int count) =>
        new(definition, count, ItemInstanceId.None, ItemQuality.Unrated);

    /// <summary>
    /// A single piece of equipment with its own instance identity (doc/design/items.md §5.2) and `quality`
    /// (doc/design/items.md §5.8), optionally with a <paramref name="condition"/> (doc/design/items.md §5.5).
    /// `Count` is always `1`.
    /// </summary>
    public static ItemStack Individual(
        ItemDefinitionId definition,
        ItemInstanceId instance,
        ItemQuality quality,
        ItemCondition condition = default) =>
        new(definition, 1, instance, quality) { Condition = condition };

    /// <summary>
    /// The same stack with a different <see cref="Count"/> — or <see cref="Empty"/> once that count is no longer
    /// positive, so callers never carry around a stack of zero.
    /// </summary>
    public ItemStack WithCount(int count) => count > 0 ? this with { Count = count } : Empty;

    /// <summary>
    /// Material stacks print as "5 x definition" using the definition id's own text, while
    /// individual stacks show instance and quality, adding condition only when it tracks
    /// durability.
    /// </summary>
    public override string ToString() => IsEmpty
        ? "empty"
        : IsIndividual
            ? $"{Definition} ({Instance}, {Quality}{(Condition.HasDurability ? $", {Condition}" : string.Empty)})"
            : $"{Count} x {Definition}";
}
