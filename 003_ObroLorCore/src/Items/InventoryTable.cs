/*
 * Maps each character to its current inventory in a sorted dictionary, so All enumerates in
 * character-identity order. Set replaces whatever inventory a character already had.
 */
namespace ObroLor.Core.Items;

using ObroLor.Core.Characters;

/// <summary>
/// Character inventories, kept in character-identity order and never iterated in another.
/// </summary>
public sealed class InventoryTable
{
    private readonly SortedDictionary<CharacterId, Inventory> _inventories = [];

    public int Count => _inventories.Count;

    public IEnumerable<KeyValuePair<CharacterId, Inventory>> All => _inventories;

    public Inventory Get(CharacterId character)
    {
        if (!_inventories.TryGetValue(character, out var inventory))
        {
            throw new KeyNotFoundException($"{character} has no inventory.");
        }

        return inventory;
    }

    /// <summary>
    /// On a miss the out value is null despite the non-nullable type, so callers must check the
    /// result first.
    /// </summary>
    public bool TryGet(CharacterId character, out Inventory inventory) =>
        _inventories.TryGetValue(character, out inventory!);

    public void Set(CharacterId character, Inventory inventory)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        _inventories[character] = inventory;
    }

    public bool Remove(CharacterId character) => _inventories.Remove(character);
}
