/*
 * Holds each wolf's state between ticks, keyed by its character id. Because the dictionary is
 * sorted, All always yields wolves in id order, and Set adds a wolf or replaces the one it already
 * holds.
 */
using ObroLor.Core.Characters;

namespace ObroLor.Core.Creatures;

/// <summary>The kinds that reason, keyed by the character record they drive.</summary>
public sealed class CreatureTable
{
    private readonly SortedDictionary<CharacterId, WolfState> _wolves = new();

    public int Count => _wolves.Count;

    public IEnumerable<WolfState> All => _wolves.Values;

    public bool TryGet(CharacterId character, out WolfState wolf) => _wolves.TryGetValue(character, out wolf);

    public void Set(WolfState wolf)
    {
        _wolves[wolf.Character] = wolf;
    }

    /// <summary>Forget a wolf.</summary>
    public bool Remove(CharacterId character) => _wolves.Remove(character);
}
