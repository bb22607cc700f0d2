/*
 * Stores a quality rating as a byte count of half-stars, where zero means unrated and 1 to 10 run
 * from half a star to five stars. FromHalfStars is the checked way to build one: any count outside
 * 1..MaxHalfStars becomes Unrated rather than being clamped.
 */
using ObroLor.Core.Items.Definitions;

namespace ObroLor.Core.Items;

/// <summary>
/// The star rating on a tool, weapon, or piece of armour — one to five stars, in half-star steps (doc/design/items.md
/// §5.8). Authored on the item (`quality: stars`, §3.4), copied onto each instance when crafted, and carried by
/// `data.Equipment` from then on.
/// </summary>
/// <remarks>
/// This is fixed at craft time; see <see cref="DurabilityDefinition"/> for how it reaches durability. The stored
/// value is half-stars, because a half-star is the smallest step the item model supports, so keeping the step itself
/// integral keeps the value exact.
///
/// An item with no quality rating carries <see cref="Unrated"/> ("none") — the default, so a `quality`-less item is
/// unchanged.
/// </remarks>
public readonly record struct ItemQuality(byte HalfStars) : IEquatable<ItemQuality>
{
    /// <summary>The top of the scale: five stars.</summary>
    public const int MaxHalfStars = 10;

    /// <summary>No quality rating — "none" in the authoring grammar, and the default for every item.</summary>
    public static ItemQuality Unrated => default;

    /// <summary>
    /// Zero, the default, is the only unrated value; every nonzero count reads as rated.
    /// </summary>
    public bool IsRated => HalfStars > 0;

    /// <summary>Builds a rating from a half-star count; anything out of range is unrated.</summary>
    public static ItemQuality FromHalfStars(int halfStars) =>
        halfStars < 1 || halfStars > MaxHalfStars ? Unrated : new ItemQuality((byte)halfStars);

    /// <summary>
    /// Integer division gives whole stars, and an odd count adds ".5": 7 half-stars gives 7/2 = 3
    /// with remainder 1, so "3.5 stars", and 1 half-star gives "0.5 stars".
    /// </summary>
    public override string ToString() =>
        IsRated ? $"{HalfStars / 2}{(HalfStars % 2 == 1 ? ".5" : string.Empty)} stars" : "unrated";
}
