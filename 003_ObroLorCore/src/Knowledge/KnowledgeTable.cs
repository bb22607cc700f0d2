/*
 * Keeps what each character knows as nested sorted maps, storing only entries whose state is past
 * Unknown. `Get` answers a miss with a synthesised Unknown entry. `Set` inserts or replaces a
 * known entry, or deletes the row for an Unknown one, and removes a character entirely once its
 * last entry goes. `EntriesOf` and `All` hand out live views of the stored values in key order, so
 * iteration is deterministic but reflects later writes.
 */
using ObroLor.Core.Characters;

namespace ObroLor.Core.Knowledge;

/// <summary>
/// Authoritative knowledge store: character id -> sorted map of knowledge id -> entry. The engine carries
/// the data without interpreting surface conditions.
///
/// Sorted dictionary keyed by CharacterId gives deterministic iteration for reproducible saves. The inner
/// dictionary holds only non-Unknown entries: Unknown is the default for every (character, id) pair a table
/// cannot recall, so persisting it would pad the common case with noise. <see cref="Get"/> synthesises the
/// default value on read, <see cref="Set"/> drops it on write, and neither method exposes the inner
/// dictionary, so external callers see a clean row whose <see cref="EntriesOf"/> count is the knowledge a
/// character has actually earned.
/// </summary>
public sealed class KnowledgeTable
{
    /// <summary>
    /// Invariants kept by `Set`: every inner map is non-empty, and every stored entry is known. The
    /// inner keys sort by `KnowledgeId`'s ordinal comparison.
    /// </summary>
    private readonly SortedDictionary<CharacterId, SortedDictionary<KnowledgeId, KnowledgeEntry>> _records = new();

    /// <summary>Gets the number of characters currently recorded with at least one non-Unknown entry.</summary>
    public int Count => _records.Count;

    /// <summary>
    /// Returns the entry for <paramref name="character"/>/<paramref name="id"/>, or a freshly synthesised
    /// <see cref="KnowledgeEntry.UnknownOf"/> when no entry is recorded. The caller never receives a default
    /// <c>KnowledgeEntry</c> with the wrong <see cref="KnowledgeEntry.Id"/> tagged on it; the synthesised value
    /// always carries the requested id.
    /// </summary>
    public KnowledgeEntry Get(CharacterId character, KnowledgeId id)
    {
        // Both lookups must succeed. A known character without this id falls through to the
        // synthesised default, just as an unknown character does.
        if (_records.TryGetValue(character, out var perChar)
            && perChar.TryGetValue(id, out var entry))
        {
            return entry;
        }

        return KnowledgeEntry.UnknownOf(id);
    }

    /// <summary>
    /// Returns all non-Unknown entries recorded for <paramref name="character"/>, in ordinal key order; an
    /// empty collection when the character has no surfaced knowledge on file.
    /// </summary>
    public IReadOnlyCollection<KnowledgeEntry> EntriesOf(CharacterId character)
    {
        // This returns the stored map's live `Values` view rather than a copy. A `Set` for this
        // character changes what the caller sees, and writing while enumerating it throws.
        return _records.TryGetValue(character, out var map)
            ? map.Values
            : Array.Empty<KnowledgeEntry>();
    }

    /// <summary>
    /// Writes <paramref name="entry"/> for <paramref name="character"/>. Passing an entry whose
    /// <see cref="KnowledgeEntry.State"/> is <see cref="KnowledgeState.Unknown"/> (typically a synthesised
    /// value from <see cref="KnowledgeEntry.UnknownOf"/>) removes any prior row, keeping the table clean
    /// of no-op state changes.
    /// </summary>
    public void Set(CharacterId character, KnowledgeEntry entry)
    {
        if (!_records.TryGetValue(character, out var perChar))
        {
            // An Unknown write for a character with no row is a no-op, so no empty inner map is
            // ever created.
            if (!entry.IsKnown)
            {
                return;
            }

            perChar = new SortedDictionary<KnowledgeId, KnowledgeEntry>();
            _records[character] = perChar;
        }

        if (entry.IsKnown)
        {
            // Overwrites any prior entry for this id, including its `Practice`.
            perChar[entry.Id] = entry;
            return;
        }

        // The entry's `Practice` is ignored here. For example, writing (id, Unknown, 7) deletes
        // the row instead of keeping 7, and removing an absent id is harmless.
        perChar.Remove(entry.Id);

        // Dropping the emptied row keeps `Count` equal to the number of characters with at least
        // one known entry.
        if (perChar.Count == 0)
        {
            _records.Remove(character);
        }
    }

    /// <summary>
    /// Forgets every entry for <paramref name="character"/>. Returns true when a row was actually removed.
    /// </summary>
    public bool Remove(CharacterId character) => _records.Remove(character);

    /// <summary>Enumerates <c>(character, entries)</c> pairs in <see cref="CharacterId"/> order, one per character.</summary>
    public IEnumerable<(CharacterId Character, IReadOnlyCollection<KnowledgeEntry> Entries)> All
    {
        get
        {
            // The iterator is deferred and yields live value views. Changing the table while `All`
            // is being enumerated throws from the underlying sorted dictionary.
            foreach (var kv in _records)
            {
                yield return (kv.Key, kv.Value.Values);
            }
        }
    }
}
