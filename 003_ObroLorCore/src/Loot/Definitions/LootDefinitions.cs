/*
 * Reads the loot catalogue from a parsed data document and validates it. `LootDefinitions.Read`
 * reads the "tables" array, and each element is parsed by `LootTableDefinition.Read`, which in
 * turn parses its "entries" array through `LootEntryDefinition.Read`. The tables are then indexed
 * by id with ordinal comparison, and a repeated id throws with the path of the offending element.
 * The result keeps the file-order list and the dictionary side by side, and `Find` uses the
 * dictionary.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Items;

namespace ObroLor.Core.Loot.Definitions;

/// <summary>
/// One possible outcome of a loot roll: a quantity, its presence chance, and the item it yields.
/// </summary>
public sealed record LootEntryDefinition(ItemDefinitionId Item, int Min, int Max, double Chance)
{
    public static LootEntryDefinition Read(DataObject data)
    {
        var entry = new LootEntryDefinition(
            new ItemDefinitionId(data.GetString("item")),
            data.GetInt("min", 1, 1000),
            data.GetInt("max", 1, 1000),
            data.GetDouble("chance", 0, 1));

        // Min and Max are bounded separately by the reader, so their relation needs this
        // cross-field check. For example, min 5 and max 3 throws, while min 2 and max 2 passes
        // because equal bounds are allowed.
        if (entry.Max < entry.Min)
        {
            throw data.Error("max", "must not be less than min");
        }

        return entry;
    }
}

/// <summary>
/// A named loot table: a list of outcomes a lootable instance may reference.
/// </summary>
public sealed record LootTableDefinition(
    string Id,
    IReadOnlyList<LootEntryDefinition> Entries)
{
    public static LootTableDefinition Read(DataObject data)
    {
        // Each table asks for at least one entry, in the same way as the catalogue asks for at
        // least one table.
        return new LootTableDefinition(
            data.GetString("id"),
            data.GetObjectArray("entries", LootEntryDefinition.Read, minCount: 1));
    }
}

/// <summary>
/// Immutable set of loot table definitions, with a lookup by id.
/// Loaded from <see cref="FilePath"/>, relative to the world data root.
/// </summary>
public sealed class LootDefinitions
{
    /// <summary>World-data-relative path of the loot catalogue file.</summary>
    public const string FilePath = "loot/loot_tables.json";

    /// <summary>
    /// Holds the same table objects as `Tables`, keyed by id for `Find`.
    /// </summary>
    private readonly Dictionary<string, LootTableDefinition> _byId;

    private LootDefinitions(
        IReadOnlyList<LootTableDefinition> tables,
        Dictionary<string, LootTableDefinition> byId)
    {
        Tables = tables;
        _byId = byId;
    }

    /// <summary>All loot tables, in file order.</summary>
    public IReadOnlyList<LootTableDefinition> Tables { get; }

    /// <summary>
    /// Finds the loot table with <paramref name="id"/>. Returns null when no such table exists.
    /// </summary>
    public LootTableDefinition? Find(string id) => id is null ? null : _byId.GetValueOrDefault(id);

    /// <summary>
    /// Reads the loot catalogue from its root document.
    /// Throws <see cref="DataDefinitionException"/> on a duplicate table id or any field problem.
    /// </summary>
    public static LootDefinitions Read(DataObject root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var tables = root.GetObjectArray("tables", LootTableDefinition.Read, minCount: 1);

        // Ordinal comparison makes "Chest" and "chest" two distinct ids that do not collide.
        var byId = new Dictionary<string, LootTableDefinition>(StringComparer.Ordinal);
        for (var i = 0; i < tables.Count; i++)
        {
            // `TryAdd` keeps the first occurrence, and a later repeat throws. For example, if
            // tables[0] and tables[3] are both "a", the error names "tables[3].id".
            if (!byId.TryAdd(tables[i].Id, tables[i]))
            {
                throw root.Error($"tables[{i}].id", "duplicate id \"" + tables[i].Id + "\"");
            }
        }

        return new LootDefinitions(tables, byId);
    }
}
