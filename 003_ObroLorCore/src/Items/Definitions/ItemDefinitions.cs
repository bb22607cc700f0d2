/*
 * Builds the catalogue of all item definitions from the root data object and serves lookups by id.
 * Read parses every entry through ItemDefinition.Read, then indexes them in a dictionary and fails
 * on the first repeated id. The list and the dictionary hold the same records: the list for
 * ordered enumeration, the dictionary for Find and Get.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Items.Definitions;

/// <summary>
/// Every item definition in the game, keyed by <see cref="ItemDefinitionId"/> — the
/// dictionary of what items <i>are</i>. Loaded once at startup and read thereafter;
/// backpacks, tools and future items all live here with everything else.
/// </summary>
public sealed class ItemDefinitions
{
    /// <summary>The dictionary of items: <c>items/items.json</c>.</summary>
    public const string FilePath = "items/items.json";

    private readonly Dictionary<ItemDefinitionId, ItemDefinition> _byId;

    private ItemDefinitions(
        IReadOnlyList<ItemDefinition> all,
        Dictionary<ItemDefinitionId, ItemDefinition> byId)
    {
        All = all;
        _byId = byId;
    }

    /// <summary>Every definition, in file order.</summary>
    public IReadOnlyList<ItemDefinition> All { get; }

    /// <summary>The definition for <paramref name="id"/>, or <c>null</c> if nothing names it.</summary>
    public ItemDefinition? Find(ItemDefinitionId id) =>
        id.IsNone ? null : _byId.GetValueOrDefault(id);

    /// <summary>
    /// The definition for <paramref name="id"/>.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No definition is registered for it.</exception>
    public ItemDefinition Get(ItemDefinitionId id) =>
        Find(id) ?? throw new KeyNotFoundException($"No item definition \"{id}\".");

    /// <summary>Reads the whole dictionary, or throws, naming the offending place.</summary>
    public static ItemDefinitions Read(DataObject root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // minCount: 1 makes an empty items array a load error rather than an empty catalogue.
        var all = root.GetObjectArray("items", ItemDefinition.Read, minCount: 1);

        var byId = new Dictionary<ItemDefinitionId, ItemDefinition>();
        for (var i = 0; i < all.Count; i++)
        {
            // TryAdd keeps the first record for an id and reports the later one, so with ids a, b,
            // a the error is raised at items[2].id.
            if (!byId.TryAdd(all[i].Id, all[i]))
            {
                throw root.Error($"items[{i}].id", $"duplicate id \"{all[i].Id}\"");
            }
        }

        return new ItemDefinitions(all, byId);
    }
}
