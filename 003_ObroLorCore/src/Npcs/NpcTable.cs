/*
 * Stores every npc in a SortedDictionary keyed by NpcId, so All yields ascending ids no matter the
 * order of adds. A second map from CharacterId to NpcId lets callers find an npc by its character.
 * Add writes both maps, while Set replaces a stored state by id and leaves the character map
 * alone.
 */
using System.Collections.Generic;
using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Networking;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Npcs;

/// <summary>
/// What one npc's think step decided, handed to a schedule executor: a shared mover to
/// apply, or a relocation for someone OUTSIDE any simulation window. Values
/// only, like <c>CombatStep</c> — the executor does the mutation.
/// </summary>
internal readonly record struct NpcDecision(
    NpcState Npc,
    MoveIntent Intent,
    bool Indoors,
    PlanPoint? Relocate = null,
    PlanarVector Facing = default);

/// <summary>
/// All npcs, keyed AND iterated by id (Pillar 1): the schedule order is a pure function of the
/// current set, never of arrival order.
/// </summary>
public sealed class NpcTable
{
    private readonly SortedDictionary<NpcId, NpcState> _npcs = new();
    private readonly Dictionary<CharacterId, NpcId> _byCharacter = new();

    public int Count => _npcs.Count;

    /// <summary>Every npc in ascending id order.</summary>
    public IEnumerable<NpcState> All => _npcs.Values;

    public void Add(NpcState npc)
    {
        // TryAdd rejects a duplicate id before the character map is written, so a failed Add
        // leaves both maps unchanged.
        if (!_npcs.TryAdd(npc.Id, npc)) { throw new InvalidOperationException($"{npc.Id} already exists."); }
        // The indexer overwrites, so if two npcs share a character, lookup by that character
        // returns the one added last.
        _byCharacter[npc.Character] = npc.Id;
    }

    public void Set(NpcState npc)
    {
        // Set refuses unknown ids instead of adding them, so no npc enters the table without Add's
        // index entry.
        if (!_npcs.ContainsKey(npc.Id)) { throw new KeyNotFoundException($"{npc.Id} does not exist."); }
        _npcs[npc.Id] = npc;
    }

    public bool TryGet(NpcId id, out NpcState npc) => _npcs.TryGetValue(id, out npc);

    /// <summary>The npc whose identity IS this character, if any.</summary>
    public bool TryGetByCharacter(CharacterId character, out NpcState npc)
    {
        npc = default;
        // Both lookups must succeed. Because npc was set to default first, a miss at either step
        // returns false with a default value.
        return _byCharacter.TryGetValue(character, out NpcId id) && _npcs.TryGetValue(id, out npc);
    }
}
