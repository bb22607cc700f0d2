/*
 * Keeps dormant characters in a dictionary sorted by id, alongside a per-region index of id sets,
 * so listing one region visits only its own members and still comes out in id order. Add and
 * Remove update both structures together. The region an entry is filed under comes from its stored
 * position, and the table offers no way to change a stored character.
 */
using ObroLor.Core.World;

namespace ObroLor.Core.Characters;

/// <summary>Dormant bodies, held separately from <see cref="CharacterTable"/>.
///
/// Invariants specific to this table:
/// - removal does compact here, because this table never hands out an index;
/// - iteration is by ascending <see cref="CharacterState.Id"/> everywhere, not in insertion order.</summary>
public sealed class DormantCharacterTable
{
    /// <summary>Keyed and ordered by id.</summary>
    private readonly SortedDictionary<CharacterId, CharacterState> _characters = new();

    /// <summary>One ordered set of ids per region, maintained on <see cref="Add"/> and
    /// <see cref="Remove"/> so <see cref="InRegion"/> never has to look at anyone else's body.
    /// Empty sets are removed rather than left behind.</summary>
    private readonly Dictionary<RegionCoord, SortedSet<CharacterId>> _byRegion = new();

    public int Count => _characters.Count;

    /// <summary>Every dormant character, ascending by id.</summary>
    public IEnumerable<CharacterState> All => _characters.Values;

    public bool TryGet(CharacterId id, out CharacterState character) =>
        _characters.TryGetValue(id, out character);

    /// <summary>Ascending by id within the region: the id set is sorted, and the lookup goes
    /// through <see cref="_characters"/> rather than keeping a second copy. An empty region yields
    /// nothing.</summary>
    public IEnumerable<CharacterState> InRegion(RegionCoord region)
    {
        if (!_byRegion.TryGetValue(region, out var ids)) yield break;
        // Lazy, so an Add or Remove in the same region while this is being enumerated changes the
        // set being walked, and SortedSet reports that by throwing.
        foreach (var id in ids) yield return _characters[id];
    }

    /// <summary>Asks whether anybody is dormant there.</summary>
    public bool AnyIn(RegionCoord region) => _byRegion.ContainsKey(region);

    public void Add(CharacterState character)
    {
        // TryAdd runs first, so a duplicate throws before the region index is touched.
        if (!_characters.TryAdd(character.Id, character))
            throw new InvalidOperationException($"{character.Id} is already dormant.");

        if (!_byRegion.TryGetValue(character.Position.Region, out var ids))
        {
            ids = new SortedSet<CharacterId>();
            _byRegion[character.Position.Region] = ids;
        }

        ids.Add(character.Id);
    }

    public bool Remove(CharacterId id)
    {
        if (!_characters.Remove(id, out var character))
            return false;

        // The stored copy supplies the region, so the bucket searched is the one Add filed the
        // character under; dropping an emptied set keeps AnyIn accurate.
        if (_byRegion.TryGetValue(character.Position.Region, out var ids)
            && ids.Remove(id) && ids.Count == 0)
            _byRegion.Remove(character.Position.Region);

        return true;
    }
}
