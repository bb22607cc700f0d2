/*
 * Loads the biome table, then each biome file the table names, and keeps them in arrays indexed by
 * table position, so every lookup after Load is a plain array or dictionary read. Load works in
 * two passes. The first reads whichever biome files exist and maps every id to its position. The
 * second checks each entry's fallback and resolves the tree species and low plants of each built
 * biome against the catalogues. An entry with no file is unbuilt and points, through the shown
 * array, at one built entry; the private constructor receives only arrays that Load has already
 * checked.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>The biome table, loaded: the rule, every biome's definition, every biome's forest, and the low-plant catalogue.
/// <para>
/// A table entry names a biome the world means; the biome's own file is what gives it ground, trees, and soft plants.
/// <see cref="Load"/> reads every biome file the table names, resolves every tree species and low plant they list, and gives
/// every unbuilt biome the built biome shown in its place.</para></summary>
public sealed class BiomeSet {
    /// <summary>
    /// Null at an unbuilt entry's position; this and the other three arrays have one slot per table
    /// entry, in table order.
    /// </summary>
    private readonly BiomeDefinition[] _built;
    /// <summary>
    /// Holds i for a built entry and the fallback's position otherwise; it never points at an
    /// unbuilt entry, because Load rejects such fallbacks.
    /// </summary>
    private readonly int[] _shown;
    private readonly TreeSpeciesDefinition[][] _species;
    private readonly LowPlantDefinition[][] _lowPlants;
    private readonly Dictionary<string, int> _indexById;
    private readonly Dictionary<string, LowPlantDefinition> _lowPlantById;

    private BiomeSet(BiomeTableDefinition table, BiomeDefinition[] built, int[] shown, TreeSpeciesDefinition[][] species,
                     LowPlantDefinition[][] lowPlants, Dictionary<string, int> indexById,
                     IReadOnlyList<LowPlantDefinition> lowPlantKinds)
    {
        Table = table;
        _built = built;
        _shown = shown;
        _species = species;
        _lowPlants = lowPlants;
        _indexById = indexById;
        LowPlantKinds = lowPlantKinds;
        // Load has already rejected duplicate plant ids, so this indexer never replaces an earlier
        // plant.
        _lowPlantById = new Dictionary<string, LowPlantDefinition>(StringComparer.Ordinal);
        foreach (LowPlantDefinition plant in lowPlantKinds) _lowPlantById[plant.Id] = plant;

        // Read has checked that home_biome is a table id, and Load has checked that it is built,
        // so this lookup succeeds and Home is never null.
        HomeIndex = indexById[table.HomeBiome];
        List<int> builtIndices = new List<int>();
        // Positions are collected in ascending order, so BuiltIndices keeps table order.
        for (int i = 0; i < built.Length; i++) if (built[i] != null) builtIndices.Add(i);
        BuiltIndices = builtIndices;
    }

    /// <summary>The loaded table.</summary>
    public BiomeTableDefinition Table { get; }
    /// <summary>Every entry in the table.</summary>
    public int Count => _built.Length;
    /// <summary>The table position of the home biome.</summary>
    public int HomeIndex { get; }
    /// <summary>The built home biome.</summary>
    public BiomeDefinition Home => _built[HomeIndex];
    /// <summary>The table positions that carry a definition, in order.</summary>
    public IReadOnlyList<int> BuiltIndices { get; }
    /// <summary>Every low plant the world has, in file order.</summary>
    public IReadOnlyList<LowPlantDefinition> LowPlantKinds { get; }

    /// <summary>The table's entry at <paramref name="index"/>.</summary>
    public BiomeEntry Entry(int index) => Table.Biomes[index];

    /// <summary>Whether the entry at <paramref name="index"/> has its own definition.</summary>
    public bool IsBuilt(int index) => _built[index] != null;
    /// <summary>The table position whose definition shows at <paramref name="index"/> - itself when it is built.</summary>
    public int ShownIndex(int index) => _shown[index];
    /// <summary>The biome's own definition.<exception cref="ArgumentException">The entry has none.</exception></summary>
    public BiomeDefinition Built(int index) =>
        _built[index] ?? throw new ArgumentException($"Biome \"{Table.Biomes[index].Id}\" is not built.", nameof(index));
    /// <summary>The species the biome's forest grows, in the order its file lists them, resolved against the tree catalogue.</summary>
    public IReadOnlyList<TreeSpeciesDefinition> SpeciesOf(int index) => _species[index];

    /// <summary>The low plants the biome offers, in the order its file lists them, resolved against the low-plant catalogue.</summary>
    public IReadOnlyList<LowPlantDefinition> LowPlantsOf(int index) => _lowPlants[index];

    /// <summary>The table position of the biome with <paramref name="id"/>, or -1.</summary>
    public int IndexOf(string id) => _indexById.TryGetValue(id, out int index) ? index : -1;

    /// <summary>The low plant with <paramref name="id"/>, or <c>null</c>.</summary>
    public LowPlantDefinition? FindLowPlant(string id) => _lowPlantById.GetValueOrDefault(id);

    /// <summary>Reads the table, the low-plant catalogue, and the file of every entry the table names, and resolves each
    /// built biome's trees and plants: a name that resolves to nothing is a load error, named in the file that wrote it.
    /// <para>An unbuilt entry borrows the built biome named in its <c>fallback</c>, showing that biome's ground and trees;
    /// it is an error for an unbuilt entry to name none, to name one that is not built, or for a built entry to name one.</para></summary>
    internal static BiomeSet Load(IDataSource source, IReadOnlyDictionary<TreeSpeciesId, TreeSpeciesDefinition> speciesById)
    {
        BiomeTableDefinition table = GenerationDefinitions.ReadFile(source, BiomeTableDefinition.FilePath, BiomeTableDefinition.Read);
        IReadOnlyList<LowPlantDefinition> lowPlantKinds = GenerationDefinitions.ReadFile(
            source, "vegetation/low_plants.json",
            root => root.GetObjectArray("plants", LowPlantDefinition.Read, minCount: 1));
        Dictionary<string, LowPlantDefinition> plantById = new Dictionary<string, LowPlantDefinition>(StringComparer.Ordinal);
        // A duplicate is reported at its own array index; for example, a second "fern" at position
        // 3 fails at plants[3].id.
        for (int i = 0; i < lowPlantKinds.Count; i++) {
            if (!plantById.TryAdd(lowPlantKinds[i].Id, lowPlantKinds[i]))
                throw new DataLoadException(source.Describe("vegetation/low_plants.json"),
                    $"plants[{i}].id", $"duplicate id \"{lowPlantKinds[i].Id}\"");
        }

        string file = source.Describe(BiomeTableDefinition.FilePath);
        // The krummholz species is checked here rather than in BiomeTableDefinition.Read, because
        // only Load has the tree catalogue.
        if (!speciesById.ContainsKey(new TreeSpeciesId(table.Altitude.KrummholzSpecies)))
            throw new DataLoadException(file, "altitude.krummholz_species",
                $"\"{table.Altitude.KrummholzSpecies}\" is not defined in {source.Describe("vegetation/trees.json")}");

        int count = table.Biomes.Count;
        BiomeDefinition[] built = new BiomeDefinition[count];
        Dictionary<string, int> indexById = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++) {
            BiomeEntry entry = table.Biomes[i];
            // Every id gets its position in this first pass, even when its file is absent, so a
            // fallback in the second pass can name an entry later in the table. Read rejects
            // repeated ids, so no position is overwritten.
            indexById[entry.Id] = i;
            string path = BiomeDefinition.FilePathOf(entry.Id);
            string? text = source.TryReadText(path);
            // A missing file is not an error here: the entry stays unbuilt and must name a
            // fallback in the second pass.
            if (text == null) continue;
            BiomeDefinition definition = DataObject.ReadRoot(source.Describe(path), text, BiomeDefinition.Read);
            // The id inside the file must equal, case-sensitively, the table id whose path it was
            // read from.
            if (!string.Equals(definition.Id, entry.Id, StringComparison.Ordinal))
                throw new DataLoadException(source.Describe(path), "id",
                    $"\"{definition.Id}\" does not match its file name; expected \"{entry.Id}\"");
            built[i] = definition;
        }

        // Every biome's forest and plants resolve after every definition has been read.
        int[] shown = new int[count];
        TreeSpeciesDefinition[][] species = new TreeSpeciesDefinition[count][];
        LowPlantDefinition[][] lowPlants = new LowPlantDefinition[count][];
        for (int i = 0; i < count; i++) {
            BiomeEntry entry = table.Biomes[i];
            BiomeDefinition? biome = built[i];
            if (biome != null) {
                // A built entry that names a fallback is rejected, so fallbacks belong only to
                // unbuilt entries.
                if (entry.Fallback != null)
                    throw new DataLoadException(file, $"biomes[{i}].fallback",
                        $"\"{entry.Id}\" is built ({source.Describe(BiomeDefinition.FilePathOf(entry.Id))}), so it needs no fallback");
                shown[i] = i;
                species[i] = ResolveSpecies(source, biome, speciesById);
                lowPlants[i] = ResolvePlants(source, biome, plantById);
            } else {
                if (entry.Fallback == null)
                    throw new DataLoadException(file, $"biomes[{i}].fallback",
                        $"\"{entry.Id}\" is not built ({source.Describe(BiomeDefinition.FilePathOf(entry.Id))} is missing), so it needs the built biome shown in its place");
                // The fallback must itself be built, which keeps shown one step deep: with entries
                // [forest built, tundra unbuilt with fallback forest], shown becomes [0, 0], and a
                // fallback naming tundra would be rejected.
                if (!indexById.TryGetValue(entry.Fallback, out int home) || built[home] == null)
                    throw new DataLoadException(file, $"biomes[{i}].fallback", $"\"{entry.Fallback}\" is not a built biome");
                shown[i] = home;
                // Unbuilt entries get empty arrays rather than null, so SpeciesOf and LowPlantsOf
                // always return a list; what shows there comes from the shown biome.
                species[i] = Array.Empty<TreeSpeciesDefinition>();
                lowPlants[i] = Array.Empty<LowPlantDefinition>();
            }
        }

        // This check uses the finished built array; without it an unbuilt home would reach the
        // constructor and Home would return null.
        if (built[indexById[table.HomeBiome]] == null)
            throw new DataLoadException(file, "home_biome", $"\"{table.HomeBiome}\" is not built");
        return new BiomeSet(table, built, shown, species, lowPlants, indexById, lowPlantKinds);
    }

    private static TreeSpeciesDefinition[] ResolveSpecies(IDataSource source, BiomeDefinition biome,
                                                          IReadOnlyDictionary<TreeSpeciesId, TreeSpeciesDefinition> speciesById)
    {
        IReadOnlyList<ForestSpeciesShare> shares = biome.Trees.Species;
        TreeSpeciesDefinition[] resolved = new TreeSpeciesDefinition[shares.Count];
        for (int i = 0; i < shares.Count; i++) {
            // The resolved array keeps the file's order, so resolved[i] matches shares[i], and the
            // error path names that same index.
            if (!speciesById.TryGetValue(new TreeSpeciesId(shares[i].SpeciesId), out TreeSpeciesDefinition? species))
                throw new DataLoadException(source.Describe(BiomeDefinition.FilePathOf(biome.Id)),
                    $"trees.species[{i}].species", $"\"{shares[i].SpeciesId}\" is not defined in {source.Describe("vegetation/trees.json")}");
            resolved[i] = species;
        }
        return resolved;
    }

    private static LowPlantDefinition[] ResolvePlants(IDataSource source, BiomeDefinition biome,
                                                      Dictionary<string, LowPlantDefinition> plantById)
    {
        IReadOnlyList<LowPlantShare> shares = biome.LowPlants.Plants;
        LowPlantDefinition[] resolved = new LowPlantDefinition[shares.Count];
        for (int i = 0; i < shares.Count; i++) {
            // The lookup uses the ordinal dictionary built in Load, so plant ids must match case
            // exactly.
            if (!plantById.TryGetValue(shares[i].PlantId, out LowPlantDefinition? plant))
                throw new DataLoadException(source.Describe(BiomeDefinition.FilePathOf(biome.Id)),
                    $"low_plants.plants[{i}].plant", $"\"{shares[i].PlantId}\" is not defined in {source.Describe("vegetation/low_plants.json")}");
            resolved[i] = plant;
        }
        return resolved;
    }
}
