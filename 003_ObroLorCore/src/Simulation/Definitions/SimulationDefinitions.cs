/*
 * Gathers every simulation data file into one object and refuses to build it when a file names
 * something another file does not define. Load reads each file through ReadFile and hands the
 * results to the constructor, which null-checks them, indexes characters by id and requires a
 * survivor. CheckReferences then walks characters, items, felling, NPCs, traders, crafting,
 * forage, loot and the wolf pack. The first broken reference throws a DataLoadException naming the
 * referring file and field and the file that should define the target. Generation definitions come
 * in from outside and are used only for cross-checks; WithStreaming builds a new set through the
 * same constructor.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Actions.Definitions;
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Combat.Definitions;
using ObroLor.Core.Crafting.Definitions;
using ObroLor.Core.Creatures.Definitions;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Loot.Definitions;
using ObroLor.Core.Npcs.Definitions;
using ObroLor.Core.Data;
using ObroLor.Core.Trade.Definitions;
using ObroLor.Core.Trees.Definitions;

namespace ObroLor.Core.Simulation.Definitions;

/// <summary>
/// A run's complete definition set: the data files the simulation reads, checked into one place.
/// </summary>
/// <remarks>
/// Every file is read and cross-checked at load, so a reference to an undefined action, item, tree
/// or body plan is a load error naming both files. Adding a character is adding a file here.
/// </remarks>
public sealed class SimulationDefinitions
{
    /// <summary>The file of each character definition, relative to the data root.</summary>
    public static readonly IReadOnlyList<string> CharacterFiles = ["characters/survivor.json", "characters/wolf.json"];

    /// <summary>
    /// Keyed by each definition's id and used by CharacterOf and the wolf pack check, while
    /// Characters keeps the list in its given order.
    /// </summary>
    readonly Dictionary<CharacterDefinitionId, CharacterDefinition> _characters = [];

    /// <summary>Creates the set and checks its internal references.</summary>
    public SimulationDefinitions(
        IReadOnlyList<CharacterDefinition> characters,
        AppearanceDefinition appearance,
        ClockDefinition clock,
        ItemDefinitions items,
        ActionDefinitions actions,
        FellingDefinition felling,
        NpcDefinitions npcs,
        TradeDefinitions trade,
        CraftingDefinitions crafting,
        LootDefinitions loot,
        BodyPlanDefinitions bodyPlans,
        InjuryDefinition injuries,
        CombatDefinition combat,
        WolfPackDefinition wolfPack,
        StreamingDefinition? streaming = null,
        TraversalDefinition? traversal = null)
    {
        // Only these fourteen are required. Streaming and traversal may be null and fall back to
        // defaults further down.
        ArgumentNullException.ThrowIfNull(characters);
        ArgumentNullException.ThrowIfNull(appearance);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(actions);
        ArgumentNullException.ThrowIfNull(felling);
        ArgumentNullException.ThrowIfNull(npcs);
        ArgumentNullException.ThrowIfNull(trade);
        ArgumentNullException.ThrowIfNull(crafting);
        ArgumentNullException.ThrowIfNull(loot);
        ArgumentNullException.ThrowIfNull(bodyPlans);
        ArgumentNullException.ThrowIfNull(injuries);
        ArgumentNullException.ThrowIfNull(combat);
        ArgumentNullException.ThrowIfNull(wolfPack);

        // Indexer assignment, so a duplicate id does not throw. The later definition wins in the
        // dictionary, but Characters still lists both.
        foreach (var character in characters)
            _characters[character.DefinitionId] = character;
        Characters = characters;
        // Apart from the null checks, this is the only check the constructor makes. The cross-file
        // checks run only from Load, so a set built directly or through WithStreaming is not
        // reference-checked.
        Survivor = _characters.GetValueOrDefault(CharacterDefinitionId.Survivor)
                   ?? throw new ArgumentException("There is no survivor definition.", nameof(characters));
        Appearance = appearance;
        Clock = clock;
        Items = items;
        Actions = actions;
        Felling = felling;
        Npcs = npcs;
        Trade = trade;
        Crafting = crafting;
        Loot = loot;
        BodyPlans = bodyPlans;
        Injuries = injuries;
        Combat = combat;
        WolfPack = wolfPack;
        // Load always passes both, because ReadFile throws on a missing file, so these defaults
        // only apply to sets built directly.
        Streaming = streaming ?? StreamingDefinition.Default;
        Traversal = traversal ?? TraversalDefinition.Default;
    }

    /// <summary>Every character the simulation keeps.</summary>
    public IReadOnlyList<CharacterDefinition> Characters { get; }

    /// <summary>The character a run begins as.</summary>
    public CharacterDefinition Survivor { get; }

    /// <summary>Appearance options.</summary>
    public AppearanceDefinition Appearance { get; }

    /// <summary>The clock's scale.</summary>
    public ClockDefinition Clock { get; }

    /// <summary>Items.</summary>
    public ItemDefinitions Items { get; }

    /// <summary>Actions.</summary>
    public ActionDefinitions Actions { get; }

    /// <summary>How trees fall.</summary>
    public FellingDefinition Felling { get; }

    /// <summary>NPC roles.</summary>
    public NpcDefinitions Npcs { get; }

    /// <summary>Traders' currencies and goods.</summary>
    public TradeDefinitions Trade { get; }

    /// <summary>Crafting techniques.</summary>
    public CraftingDefinitions Crafting { get; }

    /// <summary>Loot tables.</summary>
    public LootDefinitions Loot { get; }

    /// <summary>Body plans.</summary>
    public BodyPlanDefinitions BodyPlans { get; }

    /// <summary>Injuries.</summary>
    public InjuryDefinition Injuries { get; }

    /// <summary>Combat.</summary>
    public CombatDefinition Combat { get; }

    /// <summary>Wolf packs.</summary>
    public WolfPackDefinition WolfPack { get; }

    /// <summary>Streaming.</summary>
    public StreamingDefinition Streaming { get; }

    /// <summary>Traversal.</summary>
    public TraversalDefinition Traversal { get; }

    /// <summary>A copy carrying a different streaming balance.</summary>
    public SimulationDefinitions WithStreaming(StreamingDefinition streaming)
    {
        // The new set receives the same instances of every other definition and goes back through
        // the constructor, which rebuilds the dictionary and finds the survivor again.
        ArgumentNullException.ThrowIfNull(streaming);
        return new(Characters, Appearance, Clock, Items, Actions, Felling, Npcs, Trade, Crafting, Loot,
            BodyPlans, Injuries, Combat, WolfPack, streaming, Traversal);
    }

    /// <summary>The definition a character id names; the null id is the survivor.</summary>
    /// <exception cref="KeyNotFoundException">The id is not one of the loaded characters</exception>
    public CharacterDefinition CharacterOf(CharacterDefinitionId id)
        => id.Value == null
            ? Survivor
            : _characters.TryGetValue(id, out var definition)
                ? definition
                : throw new KeyNotFoundException($"No character definition \"{id}\".");

    /// <summary>The definition a character was made from.</summary>
    public CharacterDefinition CharacterOf(CharacterState character)
        => CharacterOf(character.Definition);

    /// <summary>The body plan a character definition names.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="character"/> is null</exception>
    public BodyPlanDefinition BodyPlanOf(CharacterDefinition character)
    {
        ArgumentNullException.ThrowIfNull(character);
        // For a set that came from Load, CheckReferences has already confirmed that every
        // character's body plan is found here.
        return BodyPlans.Find(character.BodyPlan);
    }

    /// <summary>Reads every simulation file from a data source and checks the references between them.</summary>
    /// <exception cref="DataLoadException">A file is malformed, or a reference points at nothing loaded</exception>
    public static SimulationDefinitions Load(IDataSource source, GenerationDefinitions generation)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(generation);

        // Files are read in CharacterFiles order, and CheckReferences relies on Characters[i]
        // coming from CharacterFiles[i] to name the right file in its errors.
        var characters = new List<CharacterDefinition>();
        foreach (var file in CharacterFiles)
            characters.Add(ReadFile(source, file, CharacterDefinition.Read));

        // Arguments are evaluated left to right, so the first missing or malformed file stops the
        // load with its own error before any later file is read.
        var loaded = new SimulationDefinitions(
            characters,
            ReadFile(source, "characters/appearance.json", AppearanceDefinition.Read),
            ReadFile(source, "simulation/clock.json", ClockDefinition.Read),
            ReadFile(source, "items/items.json", ItemDefinitions.Read),
            ReadFile(source, "actions/actions.json", ActionDefinitions.Read),
            ReadFile(source, "vegetation/felling.json", FellingDefinition.Read),
            ReadFile(source, "npcs/npcs.json", NpcDefinitions.Read),
            ReadFile(source, "trade/traders.json", TradeDefinitions.Read),
            ReadFile(source, "crafting/techniques.json", CraftingDefinitions.Read),
            ReadFile(source, "loot/loot_tables.json", LootDefinitions.Read),
            ReadFile(source, "combat/body_plans.json", BodyPlanDefinitions.Read),
            ReadFile(source, "combat/injuries.json", InjuryDefinition.Read),
            ReadFile(source, "combat/combat.json", CombatDefinition.Read),
            ReadFile(source, "creatures/wolf_pack.json", WolfPackDefinition.Read),
            ReadFile(source, "world/streaming.json", StreamingDefinition.Read),
            ReadFile(source, "simulation/traversal.json", TraversalDefinition.Read));
        // The set is returned only after every cross-check passes; any broken reference surfaces
        // as the exception from this call instead.
        loaded.CheckReferences(source, generation);
        return loaded;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure. Fixing one broken reference can
    /// therefore reveal another on the next load.
    /// </summary>
    void CheckReferences(IDataSource source, GenerationDefinitions generation)
    {
        // The index is shared with CharacterFiles, which holds for sets built by Load, where the
        // two lists have the same length.
        for (var i = 0; i < Characters.Count; i++)
        {
            var character = Characters[i];
            // Unlike an item's primary action below, the unarmed action gets no IsNone exemption
            // and must be found among the loaded actions.
            if (Actions.Find(character.UnarmedAction) == null)
                throw MissingReference(source, CharacterFiles[i], "unarmed_action", character.UnarmedAction.ToString(),
                    "actions/actions.json");
            if (BodyPlans.Find(character.BodyPlan) == null)
                throw MissingReference(source, CharacterFiles[i], "body_plan", character.BodyPlan,
                    "combat/body_plans.json");
            // The unarmed weapon profile goes through the same heavy-action rule as item weapons,
            // and is reported under the character's own file.
            CheckHeavyAction(source, CharacterFiles[i], "unarmed.heavy_action", character.Unarmed);
        }

        // Only the survivor must carry an inventory; other characters may be defined without one.
        if (!Survivor.Carry.HasInventory)
            throw new DataLoadException(source.Describe("characters/survivor.json"), "carry",
                "the playable survivor must carry an inventory");

        // The index in each message is the item's position in Items.All, which the field paths
        // report as items[i].
        for (var i = 0; i < Items.All.Count; i++)
        {
            var item = Items.All[i];
            // A none primary action means the item has no action, so only a named action is looked
            // up.
            if (!item.PrimaryAction.IsNone && Actions.Find(item.PrimaryAction) == null)
                throw MissingReference(source, "items/items.json", $"items[{i}].primary_action",
                    item.PrimaryAction.ToString(), "actions/actions.json");
            // Items without a weapon block have no heavy action to check.
            if (item.Weapon != null)
                CheckHeavyAction(source, "items/items.json", $"items[{i}].weapon.heavy_action", item.Weapon);
        }

        // The log and branch that felling drops must exist and must stack, or the drop has no
        // stack to land in.
        CheckDropItem(source, "log_item", Felling.LogItem);
        CheckDropItem(source, "branch_item", Felling.BranchItem);

        // This direction requires every felling entry to name a species the generation data
        // defines. The loop below requires the reverse, so each set of species covers the other.
        for (var i = 0; i < Felling.Species.Count; i++)
            if (generation.FindTreeSpecies(Felling.Species[i].Species) == null)
                throw MissingReference(source, "vegetation/felling.json", $"species[{i}].species",
                    Felling.Species[i].Species.ToString(), "vegetation/trees.json");

        // Every generated tree species needs a felling entry.
        foreach (var species in generation.TreeSpecies)
            if (Felling.Find(species.Id) == null)
                throw new DataLoadException(source.Describe("vegetation/felling.json"), "species",
                    $"has no entry for \"{species.Id}\", which {source.Describe("vegetation/trees.json")} defines");

        // These checks read generation data that was loaded elsewhere, so their messages name
        // those files by path through the same data source.
        CheckNpcsAndTraders(source, generation);
        CheckCrafting(source);
        CheckForage(source, generation);
        CheckLoot(source, generation);

        // The target is the characters directory rather than one file, since any of CharacterFiles
        // could define the pack's character.
        if (!_characters.ContainsKey(WolfPack.Character))
            throw MissingReference(source, "creatures/wolf_pack.json", "character",
                WolfPack.Character.ToString(), "characters/");
        // The table is looked up by id among the loaded loot tables, and the wolf pack file is
        // named as the referrer.
        if (Loot.Find(WolfPack.LootTable) == null)
            throw MissingReference(source, "creatures/wolf_pack.json", "loot_table", WolfPack.LootTable,
                "loot/loot_tables.json");
    }

    void CheckNpcsAndTraders(IDataSource source, GenerationDefinitions generation)
    {
        for (var i = 0; i < Npcs.Roles.Count; i++)
        {
            // A null trader means the role does no trading, so only named traders are looked up.
            var trader = Npcs.Roles[i].Trader;
            if (trader != null && Trade.Find(trader) == null)
                throw MissingReference(source, "npcs/npcs.json", $"roles[{i}].trader", trader,
                    "trade/traders.json");
        }

        // Every role the village places must have a definition, and the message points at its
        // index in the settlement file.
        for (var i = 0; i < generation.Village.NpcRoles.Count; i++)
        {
            var role = generation.Village.NpcRoles[i];
            if (Npcs.Find(role) == null)
                throw new DataLoadException(source.Describe("npcs/npcs.json"), "roles",
                    $"has no role \"{role}\", which {source.Describe("settlements/forest_village.json")} npc_roles[{i}] names");
        }

        for (var i = 0; i < Trade.Traders.Count; i++)
        {
            var definition = Trade.Traders[i];
            var currency = Items.Find(definition.Currency);
            if (currency == null)
                throw MissingReference(source, "trade/traders.json", $"traders[{i}].currency",
                    definition.Currency.ToString(), "items/items.json");
            // A currency must stack and be worth something. For example, a currency item with
            // value 0, or one that is individual, is rejected even though it exists.
            if (currency.IsIndividual || currency.Value <= 0)
                throw new DataLoadException(source.Describe("trade/traders.json"), $"traders[{i}].currency",
                    $"\"{definition.Currency}\" must be a stacking item with a value above 0");

            for (var g = 0; g < definition.Goods.Count; g++)
            {
                var good = definition.Goods[g];
                var field = $"traders[{i}].goods[{g}].item";
                var item = Items.Find(good.Item);
                if (item == null)
                    throw MissingReference(source, "trade/traders.json", field, good.Item.ToString(),
                        "items/items.json");
                // Every good, whether bought or sold, needs a value above 0, since the message
                // ties pricing to that value.
                if (item.Value <= 0)
                    throw new DataLoadException(source.Describe("trade/traders.json"), field,
                        $"\"{good.Item}\" has no value in {source.Describe("items/items.json")}, so it cannot be priced");
                // Only goods the trader buys must stack; goods it only sells may be individual
                // items.
                if (good.Buys && item.IsIndividual)
                    throw new DataLoadException(source.Describe("trade/traders.json"), field,
                        $"\"{good.Item}\" is an individual item; traders buy stacking items only");
            }
        }
    }

    void CheckCrafting(IDataSource source)
    {
        for (var i = 0; i < Crafting.Techniques.Count; i++)
        {
            var technique = Crafting.Techniques[i];
            // Every input item of a technique must exist. Inputs need not stack, since only the
            // output is checked against a stack size.
            for (var n = 0; n < technique.Inputs.Count; n++)
                if (Items.Find(technique.Inputs[n].Item) == null)
                    throw MissingReference(source, "crafting/techniques.json", $"techniques[{i}].inputs[{n}].item",
                        technique.Inputs[n].Item.ToString(), "items/items.json");
            var output = Items.Find(technique.Output);
            if (output == null)
                throw MissingReference(source, "crafting/techniques.json", $"techniques[{i}].output.item",
                    technique.Output.ToString(), "items/items.json");
            // A stacking output must fit in one stack, and individual outputs skip this check.
            // With a stack size of 20, a count of 20 passes and 21 fails, because the test is
            // strictly greater.
            if (!output.IsIndividual && technique.OutputCount > output.StackSize)
                throw new DataLoadException(source.Describe("crafting/techniques.json"), $"techniques[{i}].output.count",
                    $"is more than one stack of \"{technique.Output}\" ({output.StackSize})");
        }
    }

    void CheckForage(IDataSource source, GenerationDefinitions generation)
    {
        // Each forage source names one item, and each must exist and stack, using the field names
        // as they appear in the forage file.
        CheckForageItem(source, "branches.item", generation.Forage.Branches.Item);
        CheckForageItem(source, "flint.item", generation.Forage.Flint.Item);
        CheckForageItem(source, "ground_flint.item", generation.Forage.GroundFlint.Item);
    }

    void CheckLoot(IDataSource source, GenerationDefinitions generation)
    {
        for (var i = 0; i < Loot.Tables.Count; i++)
        {
            var table = Loot.Tables[i];
            for (var e = 0; e < table.Entries.Count; e++)
            {
                var field = $"tables[{i}].entries[{e}].item";
                var item = Items.Find(table.Entries[e].Item);
                if (item == null)
                    throw MissingReference(source, "loot/loot_tables.json", field, table.Entries[e].Item.ToString(),
                        "items/items.json");
                // One entry's largest roll must fit in a single stack. With a stack size of 10, a
                // Max of 10 passes and 11 is rejected; individual items are rejected outright.
                if (item.IsIndividual || table.Entries[e].Max > item.StackSize)
                    throw new DataLoadException(source.Describe("loot/loot_tables.json"), field,
                        $"\"{item.Id}\" must be a stacking item with room for {table.Entries[e].Max} in one stack");
            }
        }

        // The ruin's chest table is checked after the per-entry loop, so a broken entry is
        // reported before a missing table.
        if (Loot.Find(generation.Ruin.Chest) == null)
            throw new DataLoadException(source.Describe("loot/loot_tables.json"), "tables",
                $"has no table \"{generation.Ruin.Chest}\" for the chest {source.Describe("settlements/ruin.json")} places");
    }

    void CheckForageItem(IDataSource source, string field, ItemDefinitionId id)
    {
        // The same rule as CheckDropItem, but reported against the forage file.
        var item = Items.Find(id);
        if (item == null)
            throw MissingReference(source, "generation/forage.json", field, id.ToString(), "items/items.json");
        if (item.IsIndividual)
            throw new DataLoadException(source.Describe("generation/forage.json"), field,
                $"\"{id}\" must be a stacking item (stack_size above 1)");
    }

    void CheckDropItem(IDataSource source, string field, ItemDefinitionId id)
    {
        // Felling drops follow the same existence and stacking rule as forage items, reported
        // against the felling file.
        var item = Items.Find(id);
        if (item == null)
            throw MissingReference(source, "vegetation/felling.json", field, id.ToString(), "items/items.json");
        if (item.IsIndividual)
            throw new DataLoadException(source.Describe("vegetation/felling.json"), field,
                $"\"{id}\" must be a stacking item (stack_size above 1)");
    }

    void CheckHeavyAction(IDataSource source, string file, string field, WeaponDefinition weapon)
    {
        // A weapon with no heavy action is valid, and nothing is looked up for it.
        if (weapon.HeavyAction.IsNone)
            return;
        var action = Actions.Find(weapon.HeavyAction);
        if (action == null)
            throw MissingReference(source, file, field, weapon.HeavyAction.ToString(), "actions/actions.json");
        // The action must exist and must also have the Strike effect, so pointing at any other
        // kind of action fails the load.
        if (action.Effect != ActionEffect.Strike)
            throw new DataLoadException(source.Describe(file), field, $"\"{action.Id}\" is not a strike");
    }

    static DataLoadException MissingReference(IDataSource source, string file, string field, string id,
        string targetFile)
        => new(source.Describe(file), field, $"\"{id}\" is not defined in {source.Describe(targetFile)}");

    static T ReadFile<T>(IDataSource source, string relativePath, Func<DataObject, T> read)
    {
        // The description is computed once, so a missing file and a parse failure name the file in
        // the same way. A missing file is reported with an empty field, since no field was
        // reached.
        var description = source.Describe(relativePath);
        var text = source.TryReadText(relativePath)
                   ?? throw new DataLoadException(description, string.Empty, "file not found");
        return DataObject.ReadRoot(description, text, read);
    }
}
