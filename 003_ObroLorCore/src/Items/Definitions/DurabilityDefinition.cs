/*
 * Holds one definition's authored durability: the full-store size, optional quality scaling, and a
 * wear amount for each kind of use, all read from a data mapping by Read. MaxFor multiplies Max by
 * the quality's multiplier and rounds halves away from zero. For example, Max 10 at a multiplier
 * of 1.25 gives 12.5, which rounds to 13, while Max 1 at 0.4 gives 0.4, which rounds to 0 and is
 * lifted to 1 by the floor. WearOf returns 0 for any kind other than Chop, Hit or Block, and
 * ItemWearRules treats 0 as no wear.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Items.Definitions;

/// <summary>
/// How an item's condition is measured and how fast each kind of use consumes it (doc/design/items.md §6.5): the paired
/// <c>max</c> and per-use wear amounts — a derived-member group, not a bare value.
/// </summary>
/// <remarks>
/// Item data (doc/design/items.md §1.2): <i>authored</i> — read once, at the module boundary, from a
/// <see cref="DataObject"/>. PER-ITEM-DEFINITION: an instance carries its OWN current condition
/// (<see cref="ItemCondition"/>, doc/design/items.md §5.5) — never this — so two instances of one definition take and
/// spend different amounts of condition without sharing any per-instance state.
///
/// `max` and each wear amount are restricted at data read: `max` to `1..1000000`, each wear to `0..1000000`.
/// </remarks>
/// <param name="Max">The store's full size — authored `1..1000000`. <see cref="MaxFor"/> gives the size at a given
/// quality, since <paramref name="Quality"/> would otherwise have to be consulted alongside it.</param>
/// <param name="Quality">The multiplier on <paramref name="Max"/> per item quality (doc/design/items.md §5.8) —
/// `null` when absent, which leaves <paramref name="Max"/> unchanged at every quality.</param>
/// <param name="ChopWear"><c>wear.chop</c>: condition consumed each swing of a tool (absent wear key <c>→ 0</c>).</param>
/// <param name="HitWear"><c>wear.hit</c>: condition consumed each strike of a weapon (absent wear key <c>→ 0</c>).</param>
/// <param name="BlockWear"><c>wear.block</c>: condition consumed by each retaliation an item's bearer suffers,
/// doc/design/items.md §5.6 (absent wear key <c>→ 0</c>).</param>
public sealed record DurabilityDefinition(int Max, QualityScaling? Quality, int ChopWear, int HitWear, int BlockWear)
{
    /// <summary>
    /// The condition this store holds when full at a given star rating — <see cref="Max"/> scaled by that
    /// quality's multiplier (doc/design/items.md §5.8), or <see cref="Max"/> itself for an item with no authored
    /// quality scaling.
    /// </summary>
    /// <remarks>
    /// <c>Max(1, ...)</c>: <see cref="Max"/> is already at least 1 (data constraint), but a small authored
    /// <see cref="Max"/> at a low quality multiplier could round to 0, which would be a store "born broken" — this
    /// keeps quality scaling from changing whether an item can be broken at all.
    /// </remarks>
    public int MaxFor(ItemQuality quality) =>
        Math.Max(1, (int)Math.Round(Max * (Quality?.MultiplierFor(quality) ?? 1.0), MidpointRounding.AwayFromZero));

    /// <summary>The wear one use of <paramref name="kind"/> costs (doc/design/items.md §5.5).</summary>
    public int WearOf(WearKind kind) => kind switch
    {
        WearKind.Chop => ChopWear,
        WearKind.Hit => HitWear,
        WearKind.Block => BlockWear,
        _ => 0,
    };

    /// <summary>
    /// Reads one definition's <c>durability</c> mapping; its <c>max</c> is required, each wear amount is not.
    /// <paramref name="data"/> must be the mapping itself.
    /// </summary>
    public static DurabilityDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Read without a Has check, so max is the one key the mapping must always supply, and its
        // bounds are passed to GetInt.
        var max = data.GetInt("max", min: 1, max: 1000000);
        // Quality scaling is read only when present; leaving it null makes MaxFor use a multiplier
        // of 1.0 at every quality.
        var quality = data.Has("quality") ? data.GetObject("quality", QualityScaling.Read) : null;
        // Unlike quality, the wear mapping is read without a Has check, while each key inside it
        // falls back to 0, so a kind of use left out costs nothing. The static lambda returns a
        // named tuple, which is deconstructed by position into chop, hit and block.
        var (chop, hit, block) = data.GetObject("wear", static wear =>
        (
            ChopWear: wear.Has("chop") ? wear.GetInt("chop", min: 0, max: 1000000) : 0,
            HitWear: wear.Has("hit") ? wear.GetInt("hit", min: 0, max: 1000000) : 0,
            BlockWear: wear.Has("block") ? wear.GetInt("block", min: 0, max: 1000000) : 0));
        // The arguments follow the positional record's order: max, quality, then chop, hit and
        // block wear.
        return new DurabilityDefinition(max, quality, chop, hit, block);
    }
}
