/*
 * Loads every world-generation data file through a single entry point, Load, and returns one
 * immutable object that holds them all. Load reads each file with ReadFile and builds a spawn-id
 * lookup for tree species. It then runs cross-file checks: home biomes against the biome set,
 * village and ruin parts against the structure registry, and den and ruin sizes against site radii
 * from the slice file. Dependencies fix the order: species must exist before biomes load,
 * structures before the village and ruin checks, and the slice before the size checks. The first
 * failure throws, so no partial instance is ever built.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Data;
using System.Diagnostics.CodeAnalysis;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Biomes;

/// <summary>
/// Everything the world data decides, loaded as one validated unit: the seed slice, the biome set
/// with its cross-file references resolved, tree species with their spawn ids, the village type,
/// and the structure and object definitions the village, ruin and den claim. Loading is all or
/// nothing — a <see cref="DataLoadException"/> names the file and field of the first reference that
/// does not resolve.
/// </summary>
public sealed class GenerationDefinitions
{
    /// <summary>
    /// The tree species document, kept under <c>vegetation/</c> with its spawn class ids.
    /// </summary>
    public const string TreeSpeciesFilePath = "vegetation/trees.json";

    /// <summary>
    /// Spawn-id lookup that Load fills from the same list as TreeSpecies; ids are unique because
    /// Load rejects duplicates before construction.
    /// </summary>
    private readonly Dictionary<TreeSpeciesId, TreeSpeciesDefinition> _speciesById;

    /// <summary>
    /// Private, so the only way to get an instance is Load, which calls this only after every check
    /// has passed.
    /// </summary>
    private GenerationDefinitions(
        SliceDefinition slice,
        ClimateDefinition climate,
        BiomeSet biomes,
        IReadOnlyList<TreeSpeciesDefinition> treeSpecies,
        Dictionary<TreeSpeciesId, TreeSpeciesDefinition> speciesById,
        StructureDefinitions structures,
        SettlementDefinition village,
        ForageDefinition forage,
        RuinDefinition ruin,
        DenDefinition den,
        OutcropDefinition outcrops,
        ReliefDefinition relief,
        WaterDefinition water)
    {
        this.Slice = slice;
        this.Climate = climate;
        this.Biomes = biomes;
        this.TreeSpecies = treeSpecies;
        this._speciesById = speciesById;
        this.Structures = structures;
        this.Village = village;
        this.Forage = forage;
        this.Ruin = ruin;
        this.Den = den;
        this.Outcrops = outcrops;
        this.Relief = relief;
        this.Water = water;
    }

    /// <summary>
    /// Also supplies the site radii that the den and ruin fit checks in Load measure against.
    /// </summary>
    public SliceDefinition Slice { get; }

    public ClimateDefinition Climate { get; }

    public BiomeSet Biomes { get; }

    /// <summary>The sampling rules of the biome table, shorthand for <c>Biomes.Table.TreeSlots</c>.</summary>
    public TreeSlotRules TreeSlots => this.Biomes.Table.TreeSlots;

    /// <summary>Every tree species, in the order the species file declares them.</summary>
    public IReadOnlyList<TreeSpeciesDefinition> TreeSpecies { get; }

    public StructureDefinitions Structures { get; }

    /// <summary>
    /// Every part, yard object, prop and NPC role in it has already been resolved against
    /// Structures by CheckSettlementParts.
    /// </summary>
    public SettlementDefinition Village { get; }

    public ForageDefinition Forage { get; }

    /// <summary>
    /// Its parts resolve against Structures, and its cell grid fits within the ruin pad radius
    /// checked by CheckRuinParts.
    /// </summary>
    public RuinDefinition Ruin { get; }

    /// <summary>
    /// Its territory margin plus clearing radius is no larger than the slice's wolf territory
    /// radius.
    /// </summary>
    public DenDefinition Den { get; }

    public OutcropDefinition Outcrops { get; }

    public ReliefDefinition Relief { get; }

    public WaterDefinition Water { get; }

    /// <returns>The species with this spawn id, or <see langword="null"/> when the file does not declare it.</returns>
    public TreeSpeciesDefinition? FindTreeSpecies(TreeSpeciesId id) => this._speciesById.GetValueOrDefault(id);

    /// <exception cref="DataLoadException">A required file is missing or a reference does not resolve.</exception>
    public static GenerationDefinitions Load(IDataSource source)
    {
        // Fails with ArgumentNullException rather than DataLoadException, because there is no file
        // to name.
        ArgumentNullException.ThrowIfNull(source);

        // The slice is read first because the ruin and den fit checks further down depend on it.
        SliceDefinition slice = ReadFile(
            source,
            "generation/slice.json",
            SliceDefinition.Read);
        // Species come before biomes because BiomeSet.Load receives the id lookup built from them.
        IReadOnlyList<TreeSpeciesDefinition> treeSpecies = ReadFile(
            source,
            GenerationDefinitions.TreeSpeciesFilePath,
            static root => root.GetObjectArray("species", TreeSpeciesDefinition.Read, 1));
        var speciesById = new Dictionary<TreeSpeciesId, TreeSpeciesDefinition>();

        for (int i = 0; i < treeSpecies.Count; i++)
        {
            // TryAdd keeps the first entry and returns false on a repeat, so the error names the
            // later index: an id repeated at positions 0 and 3 is reported as species[3].id.
            if (!speciesById.TryAdd(treeSpecies[i].Id, treeSpecies[i]))
            {
                throw new DataLoadException(
                    source.Describe(GenerationDefinitions.TreeSpeciesFilePath),
                    $"species[{i}].id",
                    $"duplicate id \"{treeSpecies[i].Id}\"");
            }
        }

        ClimateDefinition climate = ReadFile(source, "world/climate.json", ClimateDefinition.Read);
        // Receives the finished species lookup, so it must run after the duplicate check above.
        BiomeSet biomes = BiomeSet.Load(source, speciesById);
        // Needs both the climate and the biome set, so it runs only after both have been read.
        GenerationDefinitions.CheckHomeBiomes(source, climate, biomes);

        // The structure registry must exist before any village or ruin part can be checked against
        // it.
        StructureDefinitions structures = StructureDefinitions.Load(source);
        SettlementDefinition village = ReadFile(source, "settlements/forest_village.json", SettlementDefinition.Read);
        GenerationDefinitions.CheckSettlementParts(source, village, structures);

        ForageDefinition forage = ReadFile(source, "generation/forage.json", ForageDefinition.Read);
        // The ruin is checked as soon as it is read, against both the structure registry and the
        // slice's ruin pad.
        RuinDefinition ruin = ReadFile(source, "settlements/ruin.json", RuinDefinition.Read);
        GenerationDefinitions.CheckRuinParts(source, ruin, structures, slice);
        DenDefinition den = ReadFile(source, "generation/den.json", DenDefinition.Read);

        // The comparison is strictly greater-than, so a sum equal to the radius passes. Example: a
        // margin of 6 and a clearing of 10 fit a 16 m territory but not a 15 m one.
        if (den.TerritoryMargin + den.ClearingRadius > slice.Sites.WolfTerritory.Radius)
        {
            throw new DataLoadException(
                source.Describe("generation/den.json"),
                "territory_margin",
                $"the den clearing does not fit inside the {slice.Sites.WolfTerritory.Radius} m wolf territory of {source.Describe("generation/slice.json")}");
        }

        // These three files take part in no cross-file check here; only their own Read callbacks
        // validate them.
        OutcropDefinition outcrops = ReadFile(source, "generation/outcrops.json", OutcropDefinition.Read);
        ReliefDefinition relief = ReadFile(source, "world/relief.json", ReliefDefinition.Read);
        WaterDefinition water = ReadFile(source, "world/water.json", WaterDefinition.Read);

        // Reached only when every read and check above has returned without throwing.
        return new GenerationDefinitions(
            slice,
            climate,
            biomes,
            treeSpecies,
            speciesById,
            structures,
            village,
            forage,
            ruin,
            den,
            outcrops,
            relief,
            water);
    }

    /// <summary>
    /// Both lists name biomes by string, and a negative IndexOf is treated as absent from the biome
    /// set; the first such entry aborts the load.
    /// </summary>
    private static void CheckHomeBiomes(IDataSource source, ClimateDefinition climate, BiomeSet biomes)
    {
        string file = source.Describe("world/climate.json");
        HomePlacementRules home = climate.Home;

        for (int i = 0; i < home.VarietyBiomes.Count; i++)
        {
            if (biomes.IndexOf(home.VarietyBiomes[i]) < 0)
            {
                throw new DataLoadException(
                    file,
                    $"home.variety_biomes[{i}]",
                    $"\"{home.VarietyBiomes[i]}\" is not a biome in {source.Describe("world/biomes.json")}");
            }
        }

        // North entries carry their biome in a field, so the error path adds .biome after the
        // index.
        for (int i = 0; i < home.North.Count; i++)
        {
            if (biomes.IndexOf(home.North[i].Biome) < 0)
            {
                throw new DataLoadException(
                    file,
                    $"home.north[{i}].biome",
                    $"\"{home.North[i].Biome}\" is not a biome in {source.Describe("world/biomes.json")}");
            }
        }
    }

    /// <summary>
    /// Resolves every id the village file names against the structure registry, in file order, so
    /// the first unresolved id is the one reported.
    /// </summary>
    private static void CheckSettlementParts(IDataSource source, SettlementDefinition village, StructureDefinitions structures)
    {
        string file = source.Describe("settlements/forest_village.json");
        SettlementParts parts = village.Parts;

        // Each component must match both slot and opening: a door is a Wall with a Door opening
        // and a plain wall has none, so a door id placed in parts.wall is rejected.
        GenerationDefinitions.CheckComponent(source, file, "parts.floor", parts.Floor, ComponentSlot.Floor, WallOpening.None, structures);
        GenerationDefinitions.CheckComponent(source, file, "parts.wall", parts.Wall, ComponentSlot.Wall, WallOpening.None, structures);
        GenerationDefinitions.CheckComponent(source, file, "parts.door", parts.Door, ComponentSlot.Wall, WallOpening.Door, structures);
        GenerationDefinitions.CheckComponent(source, file, "parts.window", parts.Window, ComponentSlot.Wall, WallOpening.Window, structures);
        GenerationDefinitions.CheckComponent(source, file, "parts.roof", parts.Roof, ComponentSlot.Roof, WallOpening.None, structures);
        // Objects only need to exist; unlike components, no slot or opening is compared.
        GenerationDefinitions.CheckObject(source, file, "parts.well", parts.Well, structures);
        GenerationDefinitions.CheckObject(source, file, "parts.stall", parts.Stall, structures);
        GenerationDefinitions.CheckObject(source, file, "parts.torch", parts.Torch, structures);
        GenerationDefinitions.CheckObject(source, file, "parts.woodpile", parts.Woodpile, structures);
        GenerationDefinitions.CheckObject(source, file, "parts.garden_bed", parts.GardenBed, structures);

        // Field paths carry both the set index and the entry index, so the error points to the
        // exact nested entry.
        for (int s = 0; s < village.Yards.Sets.Count; s++)
        {
            IReadOnlyList<string> objects = village.Yards.Sets[s].Objects;

            for (int i = 0; i < objects.Count; i++)
            {
                GenerationDefinitions.CheckObject(source, file, $"yards.sets[{s}].objects[{i}]", objects[i], structures);
            }
        }

        PropRules props = village.Props;

        for (int s = 0; s < props.DoorSets.Count; s++)
        {
            for (int i = 0; i < props.DoorSets[s].Objects.Count; i++)
            {
                GenerationDefinitions.CheckObject(source, file, $"props.door_sets[{s}].objects[{i}]", props.DoorSets[s].Objects[i], structures);
            }
        }

        for (int i = 0; i < props.YardProps.Count; i++)
        {
            // The near anchor is itself an object id and must resolve just like the objects placed
            // beside it.
            GenerationDefinitions.CheckObject(source, file, $"props.yard_props[{i}].near", props.YardProps[i].Near, structures);

            for (int j = 0; j < props.YardProps[i].Objects.Count; j++)
            {
                GenerationDefinitions.CheckObject(source, file, $"props.yard_props[{i}].objects[{j}]", props.YardProps[i].Objects[j], structures);
            }
        }

        // The square landmark object and the well bucket are both optional; when declared they draw
        // from the object registry and must resolve.
        if (props.SquareBench.Length > 0)
        {
            GenerationDefinitions.CheckObject(source, file, "props.square_bench", props.SquareBench, structures);
        }

        if (props.WellBucket.Length > 0)
        {
            GenerationDefinitions.CheckObject(source, file, "props.well_bucket", props.WellBucket, structures);
        }

        // The comparison is ordinal, so only the exact lowercase string passes; Trader with a
        // capital is rejected, and an empty role list passes unchecked.
        for (int i = 0; i < village.NpcRoles.Count; i++)
        {
            if (!string.Equals(village.NpcRoles[i], "trader", StringComparison.Ordinal))
            {
                throw new DataLoadException(file, $"npc_roles[{i}]", $"\"{village.NpcRoles[i]}\" is not a role the village layout can house; known roles: \"{"trader"}\"");
            }
        }

        // Unlike the other object checks, the result is kept here because the rail's footprint is
        // inspected next.
        ObjectDefinition rail = GenerationDefinitions.CheckObject(source, file, "parts.fence_rail", parts.FenceRail, structures);

        // A fence rail needs exactly one footprint part, and that part must be of rail kind; two
        // parts, or one part of another kind, fail.
        if (rail.Footprint.Count != 1 || rail.Footprint[0].Kind != FootprintKind.Rail)
        {
            throw new DataLoadException(file, "parts.fence_rail", $"\"{parts.FenceRail}\" must have exactly one footprint part of shape \"rail\"");
        }
    }

    /// <summary>
    /// Runs the same registry checks as the village, plus a geometry check that the ruin's cell
    /// grid fits on the ruin site from the slice file.
    /// </summary>
    private static void CheckRuinParts(IDataSource source, RuinDefinition ruin, StructureDefinitions structures, SliceDefinition slice)
    {
        string file = source.Describe("settlements/ruin.json");

        GenerationDefinitions.CheckComponent(source, file, "parts.floor", ruin.Floor, ComponentSlot.Floor, WallOpening.None, structures);
        GenerationDefinitions.CheckComponent(source, file, "parts.wall", ruin.Wall, ComponentSlot.Wall, WallOpening.None, structures);
        // The broken wall is checked as a plain wall: Wall slot with no opening.
        GenerationDefinitions.CheckComponent(source, file, "parts.broken_wall", ruin.BrokenWall, ComponentSlot.Wall, WallOpening.None, structures);
        GenerationDefinitions.CheckObject(source, file, "parts.chest", ruin.Chest, structures);

        // Reject when the rectangle's farthest corner, plus the part inset, lies outside the ruin
        // pad's radius: the corner is the farthest any point of the box can be from the centre.
        double halfX = ruin.CellsX * 1.5 / 2.0;
        // Example: a grid of 4 by 2 cells gives halfX 3 and halfZ 1.5.
        double halfZ = ruin.CellsZ * 1.5 / 2.0;

        // The comparison is strictly greater-than, so a ruin whose corner plus inset lands exactly
        // on the radius still fits.
        if (GenMath.Length(halfX, halfZ) + 1.5 > slice.Sites.Ruin.Radius)
        {
            throw new DataLoadException(
                file,
                "cells_x",
                $"a {ruin.CellsX} x {ruin.CellsZ} cell ruin does not fit on the {slice.Sites.Ruin.Radius} m ruin pad of {source.Describe("generation/slice.json")}");
        }
    }

    /// <summary>
    /// Raises two distinct errors that name the same field: an id absent from the registry, and an
    /// id that exists but has the wrong slot or opening.
    /// </summary>
    private static void CheckComponent(
        IDataSource source,
        string file,
        string field,
        string id,
        ComponentSlot slot,
        WallOpening opening,
        StructureDefinitions structures)
    {
        ComponentDefinition component = structures.FindComponent(id)
            ?? throw new DataLoadException(
                file,
                field,
                $"\"{id}\" is not defined in {source.Describe("structures/components.json")}");

        // Slot and opening must both match; a difference in either one is enough to reject the
        // component.
        if (component.Slot != slot || component.Opening != opening)
        {
            throw new DataLoadException(
                file,
                field,
                $"\"{id}\" is a {component.Slot} with opening {component.Opening}; expected a {slot} with opening {opening}");
        }
    }

    /// <summary>
    /// Returns the resolved definition so that callers needing its contents, such as the fence rail
    /// check, avoid a second lookup.
    /// </summary>
    private static ObjectDefinition CheckObject(IDataSource source, string file, string field, string id, StructureDefinitions structures) =>
        structures.FindObject(id)
        ?? throw new DataLoadException(file, field, $"\"{id}\" is not defined in {source.Describe("structures/objects.json")}");

    /// <exception cref="DataLoadException">The file is missing or invalid; the load error names the resolved location.</exception>
    internal static T ReadFile<T>(IDataSource source, string relativePath, Func<DataObject, T> read)
    {
        // The described location is computed before reading, so the not-found error can still name
        // the file.
        string file = source.Describe(relativePath);
        string? text = source.TryReadText(relativePath);

        // Null text means the file is missing, reported with an empty field name because no field
        // applies; otherwise DataObject.ReadRoot parses the text and runs the read callback.
        return text is null
            ? throw new DataLoadException(file, string.Empty, "file not found")
            : DataObject.ReadRoot(file, text, read);
    }
}
