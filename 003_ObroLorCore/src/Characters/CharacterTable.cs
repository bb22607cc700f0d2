/*
 * Keeps the active characters in a list sorted by id, so lookups, inserts and removals all go
 * through one binary search that either finds the entry or yields its insertion point. Ids come
 * from a counter that only moves forward and is written into saves, and it can be restored only
 * before any character is added. Code that walks All by index can write back through SetAt without
 * searching, as long as no Add or Remove ran in between.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Combat;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Characters;

/// <summary>Which body drives a character, and the movement state of the connected ones.
///
/// Sorted by <see cref="CharacterState.Id"/> in every operation below, not ordered by open slot. Removal
/// has to compact one way or the other; closing the gap is what a list does.</summary>
public sealed class CharacterTable
{
    /// <summary>
    /// Always ascending by id; Add inserts at the searched position instead of appending, which
    /// keeps the binary search valid.
    /// </summary>
    private readonly List<CharacterState> _characters = new();

    /// <summary>Counters only. Restored from a save and advanced by <see cref="AllocateId"/>.</summary>
    private ulong _nextId = 1;

    public int Count => _characters.Count;

    public IReadOnlyList<CharacterState> All => _characters;

    /// <summary>The value <see cref="AllocateId"/> will hand out next. Written into a save, which
    /// is what keeps ids unique across quit-and-restore: a character despawned before the save is
    /// gone, so the highest id left alive is no longer the last one issued.</summary>
    public ulong NextId => _nextId;

    /// <summary>
    /// Returns the current counter and then advances it, so a fresh table hands out 1, then 2, and
    /// so on.
    /// </summary>
    public CharacterId AllocateId()
    {
        var value = _nextId;
        _nextId = _nextId + 1;
        return new CharacterId(value);
    }

    /// <summary>Set the id counter after restoring. Only on an empty table, and only to at
    /// least 1.</summary>
    internal void RestoreNextId(ulong nextId)
    {
        if (_characters.Count > 0 || nextId < 1)
            throw new InvalidOperationException("Only an empty table's counter can be restored, to at least 1.");
        _nextId = nextId;
    }

    public void Add(CharacterState character)
    {
        var index = IndexOf(character.Id);
        if (index >= 0)
            throw new InvalidOperationException($"{character.Id} already exists.");
        // A miss returns the complement of the insertion point, and ~index recovers it: with ids
        // 2, 5, 9 and a new 7, the search ends at low 2 and returns -3, so the insert lands at 2,
        // giving 2, 5, 7, 9.
        _characters.Insert(~index, character);
    }

    public void Set(CharacterState character)
    {
        var index = IndexOf(character.Id);
        if (index < 0)
            throw new KeyNotFoundException($"{character.Id} does not exist.");
        _characters[index] = character;
    }

    /// <summary>Replace the character at a known index. An index from <see cref="All"/> stays valid
    /// until the next <see cref="Add"/> or <see cref="Remove"/>, which shift the entries after it.
    /// A stale one is caught only when the id at that index differs, and an index that was never
    /// in range does not get as far as being written.</summary>
    public void SetAt(int index, CharacterState character)
    {
        if (_characters[index].Id != character.Id)
            throw new InvalidOperationException($"Index {index} holds {_characters[index].Id}, not {character.Id}.");
        _characters[index] = character;
    }

    public bool Remove(CharacterId id)
    {
        var index = IndexOf(id);
        if (index < 0)
            return false;
        // RemoveAt shifts every later entry down one, which is what makes indices held for SetAt
        // stale.
        _characters.RemoveAt(index);
        return true;
    }

    public bool TryGet(CharacterId id, out CharacterState character)
    {
        var index = IndexOf(id);
        character = index >= 0 ? _characters[index] : default;
        return index >= 0;
    }

    public bool TryGetByOwner(PlayerId owner, out CharacterState character)
    {
        // Linear scan in id order, so when several characters share an owner the one with the
        // lowest id is returned.
        foreach (var held in _characters)
        {
            if (held.Owner != owner)
                continue;
            character = held;
            return true;
        }

        character = default!;
        return false;
    }

    // Plain binary search over the id-sorted list; returns the complement of the insertion point
    // when the id is absent.
    private int IndexOf(CharacterId id)
    {
        var low = 0;
        var high = _characters.Count - 1;
        while (low <= high)
        {
            // Written this way rather than as (low + high) / 2 so the sum cannot overflow int.
            var mid = low + (high - low) / 2;
            var order = _characters[mid].Id.CompareTo(id);
            if (order == 0)
                return mid;
            if (order < 0) low = mid + 1;
            else high = mid - 1;
        }

        // low is where the id would go; complementing makes the result negative even when that
        // point is 0, which plain negation could not.
        return ~low;
    }
}
