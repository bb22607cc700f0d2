/*
 * Survivors whose players are away: the character and what the world's stores held for it
 * (inventory, body, knowledge), one row per player, kept in player-id order.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using ObroLor.Core.Combat;
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Players;

namespace ObroLor.Core.Characters;

/// <summary>A survivor held while its player is away, with what it carried, its body and what it knew.</summary>
public sealed record AwayCharacter(
    PlayerId Player,
    CharacterState Character,
    Inventory? Inventory,
    BodyState? Body,
    ImmutableArray<KnowledgeEntry> Knowledge);

/// <summary>The away survivors, one per player, in player-id order.</summary>
public sealed class AwayCharacterTable
{
    private readonly SortedDictionary<PlayerId, AwayCharacter> _away = new();

    public int Count => _away.Count;

    /// <summary>Every away survivor, ascending by player id.</summary>
    public IEnumerable<AwayCharacter> All => _away.Values;

    /// <summary>Stores (or replaces) the player's away survivor.</summary>
    public void Set(AwayCharacter away) => _away[away.Player] = away;

    /// <summary>Removes and returns the player's away survivor, false when it has none.</summary>
    public bool TryTake(PlayerId player, [MaybeNullWhen(false)] out AwayCharacter away) =>
        _away.Remove(player, out away);
}
