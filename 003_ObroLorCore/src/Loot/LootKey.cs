/*
 * Bundles world seed, region, lootable and player into one key for one player's share of one
 * container, with a total order that sorted storage relies on.
 */
using ObroLor.Core.Players;
using ObroLor.Core.World;

namespace ObroLor.Core.Loot;

/// <summary>
/// One player's relationship to one piece of loot.
///
/// Everything a roll needs to be fair is here and nothing else is.
///
/// The world seed binds the result to this world rather than to any world: these contents sit in
/// the generated landscape, and every landscape has its own. The region coordinate pins which
/// generator version produced a field's boundaries, because the boundaries are as much a part of
/// what the dig is as the numbers are. The lootable names the container, and the player is
/// whose it is — which is what keeps one player's digging from depending on whether another
/// player has been through yet.
///
/// Well ordered, which state serialization needs. The order is arithmetic rather than meaningful.
/// </summary>
public readonly record struct LootKey(
    ulong WorldSeed,
    RegionCoord Region,
    LootableId Lootable,
    PlayerId Player) : IComparable<LootKey>
{
    /// <summary>
    /// Lexicographic in declaration order: seed, then region, then lootable, then player, and each
    /// later field decides only when all earlier ones are equal.
    /// </summary>
    public int CompareTo(LootKey other)
    {
        int order = WorldSeed.CompareTo(other.WorldSeed);
        order = order != 0 ? order : Region.CompareTo(other.Region);
        order = order != 0 ? order : Lootable.CompareTo(other.Lootable);

        // Keys that differ only in player end up adjacent, so a sorted map groups every player's
        // record for one container in the same seed and region.
        return order != 0 ? order : Player.CompareTo(other.Player);
    }
}
