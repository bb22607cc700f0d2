/*
 * Maps each character to the body it occupies, in a sorted dictionary, so enumerating All follows
 * CharacterId ordering rather than insertion order.
 */
using ObroLor.Core.Characters;

namespace ObroLor.Core.Combat;

/// <summary>
/// The body layer: which character currently inhabits which body.
/// Deterministic simulation state.
/// </summary>
public sealed class BodyTable
{
    private readonly SortedDictionary<CharacterId, BodyState> _bodies = new();

    public int Count => _bodies.Count;
    public IEnumerable<KeyValuePair<CharacterId, BodyState>> All => _bodies;

    public bool TryGet(CharacterId character, out BodyState body) =>
        _bodies.TryGetValue(character, out body!);

    /// <summary>
    /// Set inserts or overwrites, so a character never has two body entries; Remove returns false
    /// when nothing was stored.
    /// </summary>
    public void Set(CharacterId character, BodyState body) => _bodies[character] = body;

    public bool Remove(CharacterId character) => _bodies.Remove(character);
}
