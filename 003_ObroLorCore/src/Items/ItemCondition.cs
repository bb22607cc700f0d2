/*
 * Records how much use an item has left against its starting amount. A Max of zero or less means
 * the item does not wear, and then every query reports it whole and unbroken.
 */
namespace ObroLor.Core.Items;

/// <summary>
/// How worn an item is. An item whose definition has no durability carries no wear.
/// </summary>
/// <param name="Current">How much use is left.</param>
/// <param name="Max">What <see cref="Current"/> starts from when an item is made.</param>
public readonly record struct ItemCondition(
    int Current,
    int Max)
{
    /// <summary>
    /// Nothing is wrong with an item that cannot wear.
    /// </summary>
    public static ItemCondition None => default;

    /// <summary>
    /// Whether there is any wear at all.
    /// </summary>
    public bool HasDurability => Max > 0;

    /// <summary>
    /// How much of itself an item has left, from 0 to 1. An item with no durability has all
    /// of itself, so everything that cares about quality can rely on one number.
    /// </summary>
    public double Fraction => !HasDurability ? 1 : Math.Clamp((double)Current / Max, 0, 1);

    /// <summary>
    /// Whether using it has run out, which is a fact rather than a rule: what breaking
    /// means, and whether any item gets lost with it, is not decided here.
    /// </summary>
    public bool IsBroken => HasDurability && Current <= 0;

    /// <summary>
    /// What an item of this definition is when it is first made.
    /// </summary>
    public static ItemCondition Full(int max) => max <= 0 ? None : new ItemCondition(max, max);

    /// <summary>
    /// After taking some use. An item with no wear is unchanged, and wear stops at zero:
    /// using a broken item is a fact this type does not forbid and a caller handles.
    /// </summary>
    public ItemCondition Worn(int amount)
    {
        // Zero or negative use never repairs, so wear only moves toward zero.
        if (!HasDurability || amount <= 0)
        {
            return this;
        }

        // Wear is clamped at zero: 10 of 30 worn by 15 becomes 0 of 30, which then reads as broken
        // with a fraction of 0.
        return this with { Current = Math.Max(0, Current - amount) };
    }

    public override string ToString() => HasDurability ? $"{Current}/{Max}" : "no wear";
}
