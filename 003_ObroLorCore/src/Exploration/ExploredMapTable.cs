/*
 * Keeps each character's explored map in a sorted dictionary, so iteration and saves follow
 * character order, and separately keeps a process-only record of the last cell each character was
 * reported in. Of reads without creating anything and hands back one shared empty map for unknown
 * characters, while For creates and stores a map on first use and Set replaces one wholesale.
 * MoveTo filters movement reports down to cell changes, and Remove clears both stores for a
 * deleted character.
 */
using System.Collections;

using ObroLor.Core.Characters;

namespace ObroLor.Core.Exploration;

/// <summary>
/// The server's per-character explored maps, ordered by dictionary column.
/// The dictionary reference plus this column order define the save bytes of every map;
/// iterating an unordered hash table instead would tie those bytes to its internals.
/// Plus the server's per-character movement-dedup memory — process-lifetime, never saved.
/// </summary>
internal sealed class ExploredMapTable
{
    /// <summary>
    /// Sorted by CharacterId's ordering, so All yields characters in the same order whatever order
    /// they were added in.
    /// </summary>
    private readonly SortedDictionary<CharacterId, ExploredMap> _maps = [];
    /// <summary>
    /// Only MoveTo and Remove touch this, and it is separate from _maps, so a character can have a
    /// last cell without an explored map and the other way round.
    /// </summary>
    private readonly Dictionary<CharacterId, (long CellX, long CellZ)> _lastCells = [];

    /// <summary>How many characters have an explored map.</summary>
    public int Count => _maps.Count;

    /// <summary>Every character's explored map, in dictionary-column order.</summary>
    public IEnumerable<KeyValuePair<CharacterId, ExploredMap>> All => _maps;

    /// <summary>
    /// One instance handed out by Of for every character without a map; use For when the map is to
    /// be written, since only For stores it.
    /// </summary>
    private static readonly ExploredMap Empty = new();

    /// <summary>The map a character has, or the shared empty map if they have none.</summary>
    public ExploredMap Of(CharacterId character) =>
        _maps.TryGetValue(character, out ExploredMap? map) ? map : Empty;

    /// <summary>The map a character has, creating an empty one if they have none.</summary>
    public ExploredMap For(CharacterId character)
    {
        if (!_maps.TryGetValue(character, out ExploredMap? map))
        {
            map = new ExploredMap();
            _maps[character] = map;
        }
        return map;
    }

    /// <summary>Replaces a character's map — the ones built during the load, before names exist.</summary>
    public void Set(CharacterId character, ExploredMap map) => _maps[character] = map;

    /// <summary>
    /// The server's movement-dedup step: true when the character's position has moved to a
    /// different cell than it was last reported in. The memory only tracks the cell, so
    /// teleports count as moves and in-cell positions are dropped. The memory is
    /// server-process state, never saved: after a restart the first move re-reports.
    /// </summary>
    public bool MoveTo(CharacterId character, long cellX, long cellZ)
    {
        // A character with no recorded cell always counts as moved, so its first report returns
        // true.
        if (_lastCells.TryGetValue(character, out var last) &&
            last.CellX == cellX && last.CellZ == cellZ)
        {
            return false;
        }
        _lastCells[character] = (cellX, cellZ);
        return true;
    }

    /// <summary>
    /// Forgets a deleted character: both its explored map and its last reported cell.
    /// </summary>
    public bool Remove(CharacterId character)
    {
        // The returned value reflects only the explored map; a recorded last cell is dropped
        // either way, so a later MoveTo for the same id returns true.
        _lastCells.Remove(character);
        return _maps.Remove(character);
    }
}
