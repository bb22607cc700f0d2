/*
 * Stores one corpse per character plus an index from region to the sorted ids of corpses lying
 * there. Add and Remove keep both maps in step, so InRegion yields a region's corpses in character
 * order without scanning every corpse.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Combat;

/// <summary>What the dead body carries.</summary>
public readonly record struct CorpseState(
    CharacterId Character,
    PlayerId FormerOwner,
    CharacterDefinitionId Definition,
    CharacterAppearance Appearance,
    string Role,
    WorldPosition Position,
    PlanarVector Facing,
    long DiedAtTick);

/// <summary>All remains in the world. Deterministic simulation state.</summary>
public sealed class CorpseTable
{
    private readonly SortedDictionary<CharacterId, CorpseState> _corpses = new();
    /// <summary>
    /// Empty region sets are dropped, so every key here has at least one corpse.
    /// </summary>
    private readonly Dictionary<RegionCoord, SortedSet<CharacterId>> _byRegion = new();

    public int Count => _corpses.Count;
    public IEnumerable<CorpseState> All => _corpses.Values;

    public bool TryGet(CharacterId character, out CorpseState corpse) =>
        _corpses.TryGetValue(character, out corpse!);

    public IEnumerable<CorpseState> InRegion(RegionCoord region)
    {
        if (!_byRegion.TryGetValue(region, out var set)) yield break;
        // Enumeration is lazy over the live set; changing the table mid-iteration makes the
        // SortedSet enumerator throw.
        foreach (var id in set) yield return _corpses[id];
    }

    public void Add(CorpseState corpse)
    {
        // Clearing first removes the old index entry; a corpse moved to another region would
        // otherwise leave a stale id behind.
        Remove(corpse.Character);
        _corpses[corpse.Character] = corpse;
        if (!_byRegion.TryGetValue(corpse.Position.Region, out var set))
        {
            set = new SortedSet<CharacterId>();
            _byRegion[corpse.Position.Region] = set;
        }
        set.Add(corpse.Character);
    }

    public bool Remove(CharacterId character)
    {
        if (!_corpses.Remove(character, out var corpse)) return false;
        // The region comes from the stored corpse, matching the set Add placed it in.
        if (_byRegion.TryGetValue(corpse.Position.Region, out var set))
        {
            set.Remove(character);
            if (set.Count == 0) _byRegion.Remove(corpse.Position.Region);
        }
        return true;
    }
}
