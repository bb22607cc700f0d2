/*
 * Converts a WorldSaveData into a sectioned byte stream and back again. Encode opens a SaveOutput
 * with the generation version, the seed and the section count. It then writes every section in a
 * fixed sequence, each wrapped in BeginSection and EndSection, and uses small Write helpers for
 * shared shapes such as characters, positions, stacks and bodies. Decode checks the schema
 * version, and DecodeVersion1 reads the same sections in the same sequence with matching Read
 * helpers, optionally echoing each named value into a JSON trace. Encode never writes field names,
 * so each Read helper must consume exactly the fields, types and order its Write partner produced.
 * Only the explored-maps section may be missing or unreadable on load; the load then carries on
 * with a warning.
 */
using System.Collections.Immutable;
using System.Text.Json;
using ObroLor.Core.Actions;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Exploration;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Loot;
using ObroLor.Core.Npcs;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.Simulation.Systems;
using ObroLor.Core.Trade;
using ObroLor.Core.Creatures;
using ObroLor.Core.Trees;
using ObroLor.Core.World;

namespace ObroLor.Core.Persistence;

/// <summary>Encodes and decodes the <see cref="WorldSaveData" /> save: a header, then one section at a time.</summary>
internal static class WorldSaveCodec
{
    /// <summary>Every known section.</summary>
    private static readonly SaveSection[] Sections = Enum.GetValues<SaveSection>();

    /// <summary>
    /// Builds the whole save in one pass. Sections are written in the same order DecodeVersion1
    /// reads them, so any new section or field has to be added at the matching place on both sides.
    /// </summary>
    public static byte[] Encode(WorldSaveData save)
    {
        // A null save is rejected before any output is allocated.
        ArgumentNullException.ThrowIfNull(save);

        // The header records the generation version, the seed and how many sections follow, taken
        // from Sections, the full list of SaveSection values. The output is disposed when the
        // method leaves, so ToArray at the end runs while it is still open.
        using var output = new SaveOutput(save.GenerationVersion, save.Seed, Sections.Length);

        output.BeginSection(SaveSection.Clock);
        // The tick and in-game seconds are stored as two separate values, and decode rebuilds
        // WorldClock from the pair in this order.
        output.Int64(save.Clock.Tick);
        output.Double(save.Clock.InGameSeconds);
        output.EndSection();

        output.BeginSection(SaveSection.Counters);
        // The next-id counters go out in a fixed order: character, ground item and item instance
        // as 64-bit values, then player as a 32-bit value. Decode reads them back in that same
        // order.
        output.UInt64(save.NextCharacterId);
        output.UInt64(save.NextGroundItemId);
        output.UInt64(save.NextItemInstanceId);
        output.UInt32(save.NextPlayerId);
        output.EndSection();

        output.BeginSection(SaveSection.Roster);
        // Every list section starts with its element count. On read, BeginList returns that count,
        // which tells the loop how many records follow.
        output.Count(save.Roster.Count);
        foreach (var entry in save.Roster)
        {
            // The profile id is split into two 64-bit halves, high half first, and the reader
            // rebuilds ProfileId from them in that order.
            output.UInt64(entry.Profile.High);
            output.UInt64(entry.Profile.Low);
            output.UInt32(entry.Player.Value);
            output.String(entry.DisplayName);
        }
        output.EndSection();

        output.BeginSection(SaveSection.Characters);
        output.Count(save.Characters.Count);
        foreach (var character in save.Characters)
            WriteCharacter(output, character);
        output.EndSection();

        output.BeginSection(SaveSection.Inventories);
        output.Count(save.Inventories.Count);
        // Inventories, bodies and knowledge are keyed by character id. The id is written just
        // before each value, and the reader pairs them back up in list order.
        foreach (var (character, inventory) in save.Inventories)
        {
            output.UInt64(character.Value);
            WriteInventory(output, inventory);
        }
        output.EndSection();

        output.BeginSection(SaveSection.Bodies);
        output.Count(save.Bodies.Count);
        foreach (var (character, body) in save.Bodies)
        {
            output.UInt64(character.Value);
            WriteBody(output, body);
        }
        output.EndSection();

        output.BeginSection(SaveSection.Knowledge);
        output.Count(save.Knowledge.Count);
        foreach (var (character, entries) in save.Knowledge)
        {
            output.UInt64(character.Value);
            WriteKnowledge(output, entries);
        }
        output.EndSection();

        output.BeginSection(SaveSection.AwayCharacters);
        output.Count(save.AwayCharacters.Count);
        foreach (var away in save.AwayCharacters)
        {
            output.UInt32(away.Player.Value);
            WriteCharacter(output, away.Character);
            // An away character's inventory and body are optional. A presence flag is written
            // first and the value follows only when present, which is why the reader checks
            // has_inventory and has_body before reading. Knowledge is always written, possibly as
            // an empty list.
            output.Bool(away.Inventory is not null);
            if (away.Inventory is not null) WriteInventory(output, away.Inventory);
            output.Bool(away.Body is not null);
            if (away.Body is not null) WriteBody(output, away.Body);
            WriteKnowledge(output, away.Knowledge);
        }
        output.EndSection();

        output.BeginSection(SaveSection.GroundItems);
        output.Count(save.GroundItems.Count);
        foreach (var item in save.GroundItems)
        {
            // A ground item is written as its id, then the full stack, then its world position.
            output.UInt64(item.Id.Value);
            WriteStack(output, item.Item);
            WritePosition(output, item.Position);
        }
        output.EndSection();

        output.BeginSection(SaveSection.TreeChanges);
        output.Count(save.TreeChanges.Count);
        foreach (var change in save.TreeChanges)
        {
            // A tree is addressed by its region coordinates plus a slot. Its chopping progress,
            // hit count, felled flag and fall direction follow in that order.
            output.Int64(change.Tree.Region.X);
            output.Int64(change.Tree.Region.Z);
            output.Int32(change.Tree.Slot);
            output.Double(change.Progress);
            output.Int32(change.Hits);
            output.Bool(change.Felled);
            WriteVector(output, change.FallDirection);
        }
        output.EndSection();

        output.BeginSection(SaveSection.TakenPickups);
        output.Count(save.TakenPickups.Count);
        foreach (var pickup in save.TakenPickups)
        {
            output.Int64(pickup.Region.X);
            output.Int64(pickup.Region.Z);
            // Enum values are narrowed to one byte here, and the reader turns them back through
            // input.Enum.
            output.Byte((byte)pickup.Source);
            output.Int32(pickup.Slot);
        }
        output.EndSection();

        output.BeginSection(SaveSection.Npcs);
        output.Count(save.Npcs.Count);
        foreach (var npc in save.Npcs)
        {
            // The NPC id is written through WriteNpcId as a site byte, a role string and an index,
            // followed by the character id, activity and waypoint.
            WriteNpcId(output, npc.Id);
            output.UInt64(npc.Character.Value);
            output.Byte((byte)npc.Activity);
            output.Int32(npc.Waypoint);
        }
        output.EndSection();

        output.BeginSection(SaveSection.Traders);
        output.Count(save.Traders.Count);
        foreach (var trader in save.Traders)
        {
            WriteNpcId(output, trader.Trader);
            output.String(trader.Definition);
            // A trader's stock lines form a nested counted list. Coins and the last restock day
            // come after the stock, which is why the reader reads them only after closing the
            // stock list.
            output.Count(trader.Stock.Length);
            foreach (var line in trader.Stock)
            {
                output.String(line.Item.Value);
                output.Int32(line.Count);
            }
            output.Int32(trader.Coins);
            output.Int64(trader.LastRestockDay);
        }
        output.EndSection();

        output.BeginSection(SaveSection.Wolves);
        output.Count(save.Wolves.Count);
        foreach (var wolf in save.Wolves)
        {
            output.UInt64(wolf.Character.Value);
            // The wolf's target is optional and is stored as a flag plus an id. The focus point,
            // tick counters and phase follow in the order the WolfState constructor takes them on
            // read.
            output.Byte((byte)wolf.Mind);
            output.Single(wolf.Suspicion);
            WriteOptionalCharacter(output, wolf.Target);
            output.Double(wolf.FocusX);
            output.Double(wolf.FocusZ);
            output.Int32(wolf.StateTicks);
            output.Int32(wolf.UnsensedTicks);
            output.Int32(wolf.Walks);
            output.Byte((byte)wolf.Phase);
            output.Int32(wolf.PhaseTicks);
        }
        output.EndSection();

        output.BeginSection(SaveSection.PendingBites);
        output.Count(save.PendingBites.Count);
        // A pending bite is stored as nothing but the bitten character's id.
        foreach (var target in save.PendingBites) output.UInt64(target.Value);
        output.EndSection();

        output.BeginSection(SaveSection.Corpses);
        output.Count(save.Corpses.Count);
        foreach (var corpse in save.Corpses)
        {
            output.UInt64(corpse.Character.Value);
            // A corpse keeps its former owner, definition, appearance and role alongside its
            // position, facing and the tick of death. This lets it be restored without the living
            // character.
            output.UInt32(corpse.FormerOwner.Value);
            output.String(corpse.Definition.Value);
            WriteAppearance(output, corpse.Appearance);
            output.String(corpse.Role);
            WritePosition(output, corpse.Position);
            WriteVector(output, corpse.Facing);
            output.Int64(corpse.DiedAtTick);
        }
        output.EndSection();

        output.BeginSection(SaveSection.DeathRecords);
        output.Count(save.DeathRecords.Count);
        foreach (var record in save.DeathRecords)
        {
            output.UInt64(record.Character.Value);
            output.UInt32(record.Player.Value);
            output.String(record.Definition.Value);
            output.Int64(record.Tick);
            output.Double(record.InGameSeconds);
            WritePosition(output, record.Position);
            output.Byte((byte)record.Cause);
            // The killer is optional and is written as a presence flag followed by the id.
            WriteOptionalCharacter(output, record.Killer);
        }
        output.EndSection();

        output.BeginSection(SaveSection.LootStates);
        output.Count(save.LootStates.Count);
        foreach (var (key, taken) in save.LootStates)
        {
            // A loot key combines the world seed, region, lootable kind and key, and the player.
            // After it comes the taken list, written as its own counted list of 32-bit values.
            output.UInt64(key.WorldSeed);
            output.Int64(key.Region.X);
            output.Int64(key.Region.Z);
            output.Byte((byte)key.Lootable.Kind);
            output.UInt64(key.Lootable.Key);
            output.UInt32(key.Player.Value);
            output.Count(taken.Length);
            foreach (int count in taken) output.Int32(count);
        }
        output.EndSection();

        output.BeginSection(SaveSection.ExploredMaps);
        // The explored maps are always written, and they form the last section. On read this is
        // the one section that may be absent.
        output.Count(save.ExploredMaps.Count);
        foreach (var (character, regions) in save.ExploredMaps)
        {
            output.UInt64(character.Value);
            // Each character's regions are stored as coordinate deltas plus row masks by
            // WriteExploredRegions.
            WriteExploredRegions(output, regions);
        }
        output.EndSection();

        return output.ToArray();
    }

    /// <summary>
    /// Opens the stream, which reads the header, and then chooses a reader by schema version. When
    /// a trace writer is given, DecodeVersion1 writes the header into it and passes it on to the
    /// section reads.
    /// </summary>
    public static WorldSaveData Decode(byte[] data, Utf8JsonWriter? trace = null)
    {
        var input = SaveInput.Open(data, trace);
        // A schema above 1 is reported as NewerSchema. Any other value but 1, such as 0, is
        // reported as OlderSchema, so callers can tell the two refusals apart.
        if (input.SchemaVersion > SaveFormat.SchemaVersion)
            throw new SaveLoadException(LoadRefusal.NewerSchema,
                $"The save was written by a newer build (save schema {input.SchemaVersion}; this build reads 1).");
        if (input.SchemaVersion != SaveFormat.SchemaVersion)
            throw new SaveLoadException(LoadRefusal.OlderSchema,
                $"The save uses save schema {input.SchemaVersion}, which this build cannot read (it reads 1).");

        return DecodeVersion1(input, trace);
    }

    /// <summary>
    /// Builds the save from the header, then reads each section in the order Encode wrote them.
    /// Every BeginSection, BeginList and BeginObject is paired with its End call before the next
    /// one starts. The names passed to each read are labels, because the stream holds values only;
    /// the order of the reads is what ties them to the writes.
    /// </summary>
    private static WorldSaveData DecodeVersion1(SaveInput input, Utf8JsonWriter? trace)
    {
        var save = new WorldSaveData { Seed = input.Seed, GenerationVersion = input.GenerationVersion };

        // The trace object opened here is closed just before return. The header values go into it
        // first.
        trace?.WriteStartObject();
        trace?.WriteNumber("schema_version", input.SchemaVersion);
        trace?.WriteNumber("generation_version", input.GenerationVersion);
        trace?.WriteNumber("seed", input.Seed);

        input.BeginSection(SaveSection.Clock);
        // C# evaluates arguments left to right, so the tick is read before in_game_seconds,
        // matching the write order. The same rule orders every read nested in a constructor call
        // below.
        save.Clock = new WorldClock(input.Int64("tick"), input.Double("in_game_seconds"));
        input.EndSection();

        input.BeginSection(SaveSection.Counters);
        save.NextCharacterId = input.UInt64("next_character_id");
        save.NextGroundItemId = input.UInt64("next_ground_item_id");
        save.NextItemInstanceId = input.UInt64("next_item_instance_id");
        save.NextPlayerId = input.UInt32("next_player_id");
        input.EndSection();

        input.BeginSection(SaveSection.Roster);
        // The count is taken from BeginList before the loop begins, and each entry is read inside
        // its own object.
        for (int count = input.BeginList("entries"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var profile = new ProfileId(input.UInt64("profile_high"), input.UInt64("profile_low"));
            save.Roster.Add(new RosterEntry(profile, new PlayerId(input.UInt32("player")),
                input.RequiredString("display_name")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Characters);
        for (int count = input.BeginList("characters"), i = 0; i < count; i++)
            save.Characters.Add(ReadCharacter(input));
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Inventories);
        for (int count = input.BeginList("inventories"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var character = new CharacterId(input.UInt64("character"));
            // The character id is read before the inventory, matching Encode, which writes the id
            // first.
            save.Inventories.Add((character, ReadInventory(input, "inventory")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Bodies);
        for (int count = input.BeginList("bodies"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var character = new CharacterId(input.UInt64("character"));
            save.Bodies.Add((character, ReadBody(input, "body")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Knowledge);
        for (int count = input.BeginList("records"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var character = new CharacterId(input.UInt64("character"));
            save.Knowledge.Add((character, ReadKnowledge(input)));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.AwayCharacters);
        for (int count = input.BeginList("away"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var player = new PlayerId(input.UInt32("player"));
            var character = ReadCharacter(input, "character");
            // Each flag is read first and the value only when the flag is set; otherwise the value
            // is null. This mirrors the presence flags Encode writes.
            var inventory = input.Bool("has_inventory") ? ReadInventory(input, "inventory") : null;
            var body = input.Bool("has_body") ? ReadBody(input, "body") : null;
            var knowledge = ReadKnowledge(input);
            save.AwayCharacters.Add(new SavedAwayCharacter(player, character, inventory, body, knowledge));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.GroundItems);
        for (int count = input.BeginList("items"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var id = new GroundItemId(input.UInt64("id"));
            var stack = ReadStack(input, "item");
            // The position is read last, after the id and the stack. ReadPosition refuses local
            // coordinates that fall outside the region.
            save.GroundItems.Add(new GroundItem(id, stack, ReadPosition(input, "position")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.TreeChanges);
        for (int count = input.BeginList("changes"), i = 0; i < count; i++)
        {
            input.BeginObject();
            // The region x, region z and slot are read in that order, then progress, hits, felled
            // and fall direction, all through left-to-right argument evaluation.
            var tree = new TreeId(new RegionCoord(input.Int64("region_x"), input.Int64("region_z")), input.Int32("slot"));
            save.TreeChanges.Add(new TreeChange(tree, input.Double("progress"), input.Int32("hits"),
                input.Bool("felled"), ReadVector(input, "fall_direction")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.TakenPickups);
        for (int count = input.BeginList("pickups"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var region = new RegionCoord(input.Int64("region_x"), input.Int64("region_z"));
            // The forage source comes back from the single byte Encode wrote for it.
            save.TakenPickups.Add(new GeneratedPickupId(region, input.Enum<ForageSource>("source"), input.Int32("slot")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Npcs);
        for (int count = input.BeginList("npcs"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var id = ReadNpcId(input);
            var character = new CharacterId(input.UInt64("character"));
            save.Npcs.Add(new NpcState(id, character, input.Enum<NpcActivity>("activity"), input.Int32("waypoint")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Traders);
        for (int count = input.BeginList("traders"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var trader = ReadNpcId(input);
            var definition = input.RequiredString("definition");
            var stock = ImmutableArray.CreateBuilder<TraderStock>();
            // The stock list is nested inside the trader object, and its count is read into sc
            // before the inner loop runs.
            for (int s = 0, sc = input.BeginList("stock"); s < sc; s++)
            {
                input.BeginObject();
                stock.Add(new TraderStock(new ItemDefinitionId(input.RequiredString("item")), input.Int32("count")));
                input.EndObject();
            }
            input.EndList();
            // Coins and the last restock day are read only after the stock list ends, matching the
            // order Encode wrote them.
            save.Traders.Add(new TraderState(trader, definition, stock.ToImmutable(), input.Int32("coins"), input.Int64("last_restock_day")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Wolves);
        for (int count = input.BeginList("wolves"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var character = new CharacterId(input.UInt64("character"));
            var mind = input.Enum<WolfMind>("mind");
            var suspicion = input.Single("suspicion");
            var target = ReadOptionalCharacter(input, "target");
            // The wolf fields are read into locals in write order, and only then is WolfState
            // constructed.
            double focusX = input.Double("focus_x"), focusZ = input.Double("focus_z");
            int stateTicks = input.Int32("state_ticks"), unsensed = input.Int32("unsensed_ticks"), walks = input.Int32("walks");
            var phase = input.Enum<WolfPhase>("phase");
            save.Wolves.Add(new WolfState(character, mind, suspicion, target, focusX, focusZ, stateTicks, unsensed, walks,
                phase, input.Int32("phase_ticks")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.PendingBites);
        for (int count = input.BeginList("wolves"), i = 0; i < count; i++)
        {
            input.BeginObject();
            // Each pending bite is a bare character id, read as a one-field object.
            save.PendingBites.Add(new CharacterId(input.UInt64("character")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.Corpses);
        for (int count = input.BeginList("corpses"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var character = new CharacterId(input.UInt64("character"));
            var formerOwner = new PlayerId(input.UInt32("former_owner"));
            var definition = new CharacterDefinitionId(input.String("definition"));
            var appearance = ReadAppearance(input, "appearance");
            var role = input.RequiredString("role");
            var position = ReadPosition(input, "position");
            var facing = ReadVector(input, "facing");
            // The tick of death is read last, after facing, as the final constructor argument.
            save.Corpses.Add(new CorpseState(character, formerOwner, definition, appearance, role, position, facing,
                input.Int64("died_at_tick")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.DeathRecords);
        for (int count = input.BeginList("deaths"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var character = new CharacterId(input.UInt64("character"));
            var player = new PlayerId(input.UInt32("player"));
            var definition = new CharacterDefinitionId(input.String("definition"));
            var tick = input.Int64("tick");
            var seconds = input.Double("in_game_seconds");
            var position = ReadPosition(input, "position");
            var cause = input.Enum<DeathCause>("cause");
            save.DeathRecords.Add(new DeathRecord(character, player, definition, tick, seconds, position, cause,
                ReadOptionalCharacter(input, "killer")));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        input.BeginSection(SaveSection.LootStates);
        for (int count = input.BeginList("states"), i = 0; i < count; i++)
        {
            input.BeginObject();
            // The loot key fields are read in the same order Encode wrote them: seed, region, kind
            // and key, then player.
            var worldSeed = input.UInt64("world_seed");
            var region = new RegionCoord(input.Int64("region_x"), input.Int64("region_z"));
            var lootable = new LootableId(input.Enum<LootableKind>("kind"), input.UInt64("key"));
            var key = new LootKey(worldSeed, region, lootable, new PlayerId(input.UInt32("player")));
            var taken = ImmutableArray.CreateBuilder<int>();
            // The taken counts are a nested list, and each count is read as a one-field object.
            for (int t = 0, tc = input.BeginList("taken"); t < tc; t++)
            {
                input.BeginObject();
                taken.Add(input.Int32("count"));
                input.EndObject();
            }
            input.EndList();
            save.LootStates.Add((key, taken.ToImmutable()));
            input.EndObject();
        }
        input.EndList();
        input.EndSection();

        // The explored-maps section is handled apart from the rest because it alone may be missing
        // or damaged without failing the load.
        ReadExploredMaps(input, save);

        // Finish is called only after the last section has been handled.
        input.Finish();

        trace?.WriteEndObject();

        return save;
    }

    /// <summary>
    /// Writes one character in exactly the order ReadCharacter expects, with no names and no count.
    /// </summary>
    private static void WriteCharacter(SaveOutput output, CharacterState character)
    {
        // Traversal state is not written, and ReadCharacter restores it as
        // default(TraversalState). The character is therefore passed through
        // TraversalSystem.Settled first, and the settled value is what gets saved.
        character = TraversalSystem.Settled(character);
        output.UInt64(character.Id.Value);
        output.UInt32(character.Owner.Value);
        WriteAppearance(output, character.Appearance);
        WritePosition(output, character.Position);
        WriteVector(output, character.Velocity);
        WriteVector(output, character.Facing);
        output.Single(character.Stamina);
        output.Bool(character.Exhausted);
        output.Single(character.RegenDelay);
        output.Byte((byte)character.Movement);
        // The control fields are direction, gait as a byte, aim, facing and guard, in the order
        // the CharacterControl constructor reads them.
        WriteVector(output, character.Control.Direction);
        output.Byte((byte)character.Control.Gait);
        output.Bool(character.Control.Aim);
        WriteVector(output, character.Control.Facing);
        output.Bool(character.Control.Guard);
        // The action fields are definition id, elapsed ticks, hit-resolved flag, item id, facing,
        // heavy flag and vigour, in the order the ActionState constructor reads them.
        output.String(character.Action.Definition.Value);
        output.Int32(character.Action.ElapsedTicks);
        output.Bool(character.Action.HitResolved);
        output.String(character.Action.Item.Value);
        WriteVector(output, character.Action.Facing);
        output.Bool(character.Action.Heavy);
        output.Single(character.Action.Vigour);
        output.Bool(character.Aiming);
        output.Bool(character.Indoors);
        output.String(character.Definition.Value);
        // The five combat tick counters are charge, guard, guard-broken, stagger and flinch,
        // matching the CombatState constructor on read.
        output.Int32(character.Combat.ChargeTicks);
        output.Int32(character.Combat.GuardTicks);
        output.Int32(character.Combat.GuardBrokenTicks);
        output.Int32(character.Combat.StaggerTicks);
        output.Int32(character.Combat.FlinchTicks);
    }

    /// <summary>
    /// The name is null when the character is an element of the characters list, and "character"
    /// when it sits nested inside an away record.
    /// </summary>
    private static CharacterState ReadCharacter(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        var id = new CharacterId(input.UInt64("id"));
        var owner = new PlayerId(input.UInt32("owner"));
        var appearance = ReadAppearance(input, "appearance");
        var position = ReadPosition(input, "position");
        var velocity = ReadVector(input, "velocity");
        var facing = ReadVector(input, "facing");
        float stamina = input.Single("stamina");
        bool exhausted = input.Bool("exhausted");
        float regenDelay = input.Single("regen_delay");
        var movement = input.Enum<MovementState>("movement");
        // The control and action constructors read their arguments left to right, so their fields
        // are consumed in the same order WriteCharacter produced them.
        var control = new CharacterControl(
            ReadVector(input, "control_direction"),
            input.Enum<Gait>("control_gait"),
            input.Bool("control_aim"),
            ReadVector(input, "control_facing"),
            input.Bool("control_guard"));
        var action = new ActionState(
            new ActionDefinitionId(input.String("action")),
            input.Int32("action_elapsed_ticks"),
            input.Bool("action_hit_resolved"),
            new ItemDefinitionId(input.String("action_item")),
            ReadVector(input, "action_facing"),
            input.Bool("action_heavy"),
            input.Single("action_vigour"));
        bool aiming = input.Bool("aiming");
        bool indoors = input.Bool("indoors");
        var definition = new CharacterDefinitionId(input.String("definition"));
        var combat = new CombatState(
            input.Int32("charge_ticks"),
            input.Int32("guard_ticks"),
            input.Int32("guard_broken_ticks"),
            input.Int32("stagger_ticks"),
            input.Int32("flinch_ticks"));
        input.EndObject();

        // Traversal state was never saved, so it starts from its default value.
        return new CharacterState(id, owner, appearance, position, velocity, facing, stamina, exhausted, regenDelay,
            movement, control, action, aiming, indoors, definition, combat, default(TraversalState));
    }

    /// <summary>
    /// Body measurements come first as a preset index and four floats, then the colours and hair
    /// style. The apron and hat are optional.
    /// </summary>
    private static void WriteAppearance(SaveOutput output, CharacterAppearance appearance)
    {
        output.Int32(appearance.PresetIndex);
        output.Single(appearance.Height);
        output.Single(appearance.Build);
        output.Single(appearance.LegRatio);
        output.Single(appearance.ShoulderWidth);
        WriteColour(output, appearance.Skin);
        WriteColour(output, appearance.Hair);
        output.Int32(appearance.HairStyle);
        WriteColour(output, appearance.Tunic);
        WriteColour(output, appearance.Trousers);
        WriteOptionalColour(output, appearance.Apron);
        WriteOptionalColour(output, appearance.Hat);
    }

    private static CharacterAppearance ReadAppearance(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        int preset = input.Int32("preset");
        float height = input.Single("height");
        float build = input.Single("build");
        float legRatio = input.Single("leg_ratio");
        float shoulderWidth = input.Single("shoulder_width");
        var skin = ReadColour(input, "skin");
        var hair = ReadColour(input, "hair");
        int hairStyle = input.Int32("hair_style");
        var tunic = ReadColour(input, "tunic");
        var trousers = ReadColour(input, "trousers");
        var apron = ReadOptionalColour(input, "apron");
        var hat = ReadOptionalColour(input, "hat");
        input.EndObject();

        return new CharacterAppearance(preset, height, build, legRatio, shoulderWidth, skin, hair, hairStyle, tunic,
            trousers, apron, hat);
    }

    /// <summary>
    /// A colour is three bytes in the order red, green, blue.
    /// </summary>
    private static void WriteColour(SaveOutput output, Rgb colour)
    {
        output.Byte(colour.R);
        output.Byte(colour.G);
        output.Byte(colour.B);
    }

    private static Rgb ReadColour(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        var colour = new Rgb(input.Byte("r"), input.Byte("g"), input.Byte("b"));
        input.EndObject();
        return colour;
    }

    private static void WriteOptionalColour(SaveOutput output, Rgb? colour)
    {
        // The presence flag goes before the colour, and an absent colour writes nothing more.
        output.Bool(colour is not null);
        if (colour is not null) WriteColour(output, colour.Value);
    }

    /// <summary>
    /// The flag is traced as has_ followed by the name, while the colour itself uses the plain
    /// name.
    /// </summary>
    private static Rgb? ReadOptionalColour(SaveInput input, string name) =>
        input.Bool($"has_{name}") ? ReadColour(input, name) : null;

    /// <summary>
    /// A position is the region's x and z as 64-bit values, then local x, y and local z as floats.
    /// </summary>
    private static void WritePosition(SaveOutput output, WorldPosition position)
    {
        output.Int64(position.Region.X);
        output.Int64(position.Region.Z);
        output.Single(position.LocalX);
        output.Single(position.Y);
        output.Single(position.LocalZ);
    }

    private static WorldPosition ReadPosition(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        var region = new RegionCoord(input.Int64("region_x"), input.Int64("region_z"));
        float localX = input.Single("local_x"), y = input.Single("y"), localZ = input.Single("local_z");
        input.EndObject();

        // Local x and z must be finite and lie in [0, 64). For example, 63.5 passes, while 64, a
        // negative value or NaN throws Corrupt. The y value is not checked here.
        if (!float.IsFinite(localX) || !float.IsFinite(localZ) || localX < 0f || localZ < 0f
            || localX >= RegionCoord.SizeInMetres || localZ >= RegionCoord.SizeInMetres)
            throw new SaveLoadException(LoadRefusal.Corrupt, $"{name} is not a position inside its region.");

        return WorldPosition.Create(region, localX, y, localZ);
    }

    private static void WriteVector(SaveOutput output, PlanarVector vector)
    {
        output.Single(vector.X);
        output.Single(vector.Z);
    }

    private static PlanarVector ReadVector(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        var vector = new PlanarVector(input.Single("x"), input.Single("z"));
        input.EndObject();
        return vector;
    }

    /// <summary>
    /// An optional character id is written as a flag, followed by the id only when present.
    /// </summary>
    private static void WriteOptionalCharacter(SaveOutput output, CharacterId? character)
    {
        output.Bool(character is not null);
        if (character is not null) output.UInt64(character.Value.Value);
    }

    private static CharacterId? ReadOptionalCharacter(SaveInput input, string name) =>
        input.Bool($"has_{name}") ? new CharacterId(input.UInt64(name)) : null;

    /// <summary>
    /// A stack is written as its definition, count, instance id, quality in half stars, and current
    /// and maximum condition.
    /// </summary>
    private static void WriteStack(SaveOutput output, ItemStack stack)
    {
        output.String(stack.Definition.Value);
        output.Int32(stack.Count);
        output.UInt64(stack.Instance.Value);
        output.Byte(stack.Quality.HalfStars);
        output.Int32(stack.Condition.Current);
        output.Int32(stack.Condition.Max);
    }

    private static ItemStack ReadStack(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        var definition = new ItemDefinitionId(input.String("definition"));
        int count = input.Int32("count");
        var instance = new ItemInstanceId(input.UInt64("instance"));
        var quality = new ItemQuality(input.Byte("half_stars"));
        var condition = new ItemCondition(input.Int32("condition"), input.Int32("condition_max"));
        input.EndObject();

        // The constructor receives the definition, count, instance and quality, and the condition
        // is set afterwards through the initializer.
        return new ItemStack(definition, count, instance, quality) { Condition = condition };
    }

    /// <summary>
    /// The slot list comes first, then the hotbar size, the selected slot and the off-hand slot.
    /// </summary>
    private static void WriteInventory(SaveOutput output, SavedInventory inventory)
    {
        output.Count(inventory.Slots.Length);
        foreach (var stack in inventory.Slots) WriteStack(output, stack);
        output.Int32(inventory.HotbarSlots);
        output.Int32(inventory.SelectedSlot);
        output.Int32(inventory.OffHandSlot);
    }

    private static SavedInventory ReadInventory(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        var slots = ImmutableArray.CreateBuilder<ItemStack>();
        for (int count = input.BeginList("slots"), i = 0; i < count; i++)
            slots.Add(ReadStack(input));
        input.EndList();
        // The three slot fields are read after the slots list has been closed, in the same order
        // WriteInventory wrote them.
        var inventory = new SavedInventory(slots.ToImmutable(), input.Int32("hotbar_slots"), input.Int32("selected_slot"),
            input.Int32("off_hand_slot"));
        input.EndObject();
        return inventory;
    }

    /// <summary>
    /// Health is written first, then a counted list of parts, each stored as cut, bruise and
    /// bandaged.
    /// </summary>
    private static void WriteBody(SaveOutput output, BodyState body)
    {
        output.Single(body.Health);
        output.Count(body.Parts.Length);
        foreach (var part in body.Parts)
        {
            output.Single(part.Cut);
            output.Single(part.Bruise);
            output.Bool(part.Bandaged);
        }
    }

    private static BodyState ReadBody(SaveInput input, string? name = null)
    {
        input.BeginObject(name);
        float health = input.Single("health");
        var parts = ImmutableArray.CreateBuilder<PartCondition>();
        for (int count = input.BeginList("parts"), i = 0; i < count; i++)
        {
            input.BeginObject();
            parts.Add(new PartCondition(input.Single("cut"), input.Single("bruise"), input.Bool("bandaged")));
            input.EndObject();
        }
        input.EndList();
        input.EndObject();
        // The parts keep their list order, so each part's position in the list is preserved.
        return new BodyState(health, parts.ToImmutable());
    }

    /// <summary>
    /// Each knowledge entry is written as its id string, its state as a byte and its practice
    /// count.
    /// </summary>
    private static void WriteKnowledge(SaveOutput output, ImmutableArray<KnowledgeEntry> entries)
    {
        output.Count(entries.Length);
        foreach (var entry in entries)
        {
            output.String(entry.Id.Value);
            output.Byte((byte)entry.State);
            output.Int32(entry.Practice);
        }
    }

    /// <summary>
    /// The knowledge list is read straight inside the caller's current object, named "knowledge",
    /// with no wrapping object of its own.
    /// </summary>
    private static ImmutableArray<KnowledgeEntry> ReadKnowledge(SaveInput input)
    {
        var entries = ImmutableArray.CreateBuilder<KnowledgeEntry>();
        for (int count = input.BeginList("knowledge"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var id = new KnowledgeId(input.RequiredString("id"));
            entries.Add(new KnowledgeEntry(id, input.Enum<KnowledgeState>("state"), input.Int32("practice")));
            input.EndObject();
        }
        input.EndList();
        return entries.ToImmutable();
    }

    /// <summary>
    /// Stores each region as varint offsets from the previous one, then a mask of its full rows, a mask of its
    /// partly seen rows and one byte for each partly seen row.
    /// </summary>
    private static void WriteExploredRegions(SaveOutput output, ImmutableArray<RegionCells> regions)
    {
        output.Count(regions.Length);
        // The deltas start from zero, so the first region is written as its own coordinates. For
        // example, regions (x 3, z 5) and then (x 4, z 5) give dz 5 and dx 3, then dz 0 and dx 1.
        long previousZ = 0, previousX = 0;
        foreach (var stored in regions)
        {
            // The z delta goes before the x delta, and ReadExploredMapsTable reads dz before dx.
            output.VarInt64(stored.Region.Z - previousZ);
            output.VarInt64(stored.Region.X - previousX);
            (previousX, previousZ) = (stored.Region.X, stored.Region.Z);

            // Cells holds 64 bits as eight rows of eight, with row r in bits r*8 to r*8+7. For
            // example, cells 0xFF3C has row 0 = 0x3C (partly seen) and row 1 = 0xFF (full), so
            // fullRows is 0b10, partialRows is 0b01, and one row byte 0x3C follows. Rows 2 to 7
            // are zero and cost nothing.
            byte fullRows = 0, partialRows = 0;
            for (int row = 0; row < 8; row++)
            {
                // Casting to byte keeps only the low eight bits after the shift, which is exactly
                // this row.
                byte rowBits = (byte)(stored.Cells >> (row * 8));
                // A row counts as full only when all eight bits are set. An all-zero row sets no
                // bit in either mask.
                fullRows |= rowBits != 0xFF ? (byte)0 : (byte)(1 << row);
                partialRows |= rowBits is 0x00 or 0xFF ? (byte)0 : (byte)(1 << row);
            }

            // Both masks come before any row byte, so the reader knows which rows carry bytes
            // before it reads them.
            output.Byte(fullRows);
            output.Byte(partialRows);
            for (int row = 0; row < 8; row++)
                // Only a partly seen row carries its own byte.
                if ((partialRows & (1 << row)) != 0)
                    output.Byte((byte)(stored.Cells >> (row * 8)));
        }
    }

    /// <summary>Reads the table; a damaged or missing table only resets every map.</summary>
    private static void ReadExploredMaps(SaveInput input, WorldSaveData save)
    {
        // A Missing or Damaged outcome returns early with a warning and leaves ExploredMaps empty.
        // Every other outcome falls through to the read.
        switch (input.BeginOptionalSection(SaveSection.ExploredMaps))
        {
            case OptionalSection.Missing:
                save.Warnings.Add("The save has no explored maps table (it was written before maps were kept); every character's map starts blank.");
                return;
            case OptionalSection.Damaged:
                save.Warnings.Add("The save's explored maps table is damaged (checksum mismatch); every character's map starts blank.");
                return;
        }

        // Tracing is suspended while the table is read, so a failed read leaves no partial trace behind.
        var tracer = input.SuspendTrace();
        // The maps are gathered into a local and only added to the save once the whole table has
        // been read. A failure partway through therefore leaves ExploredMaps empty rather than
        // half filled.
        List<(CharacterId Character, ImmutableArray<RegionCells>)> regions;
        try
        {
            regions = ReadExploredMapsTable(input);
            // EndSection sits inside the try, so a SaveLoadException raised while closing the
            // section is handled the same way as one raised while reading.
            input.EndSection();
        }
        catch (SaveLoadException caught)
        {
            // AbandonSection is given the suspended tracer. The reason is then written under
            // left_out and the open trace object is closed.
            input.AbandonSection(tracer);
            tracer?.WriteString("left_out", caught.Message);
            tracer?.WriteEndObject();
            // Only SaveLoadException is caught here, so any other exception still ends the whole
            // load.
            save.Warnings.Add($"The save's explored maps table could not be read ({caught.Message}); every character's map starts blank.");
            return;
        }

        // With tracing on, the table is read once more from its start to write it to the trace.
        if (tracer is not null)
        {
            // The section is rewound and read again purely to fill the trace. The second result is
            // discarded because the first pass already holds it.
            input.RewindSection(tracer);
            ReadExploredMapsTable(input);
            input.EndSection();
        }

        save.ExploredMaps.AddRange(regions);
    }

    private static List<(CharacterId Character, ImmutableArray<RegionCells> Regions)> ReadExploredMapsTable(SaveInput input)
    {
        var maps = new List<(CharacterId, ImmutableArray<RegionCells>)>();
        // The previous id enforces strictly ascending character ids. A repeated id fails just as a
        // step back does.
        CharacterId? previous = null;
        for (int count = input.BeginList("maps"), i = 0; i < count; i++)
        {
            input.BeginObject();
            var character = new CharacterId(input.UInt64("character"));
            if (previous is { } before && character.CompareTo(before) <= 0)
                throw new SaveLoadException(LoadRefusal.Corrupt, $"The explored map of {character} is out of order.");
            previous = character;

            var regions = ImmutableArray.CreateBuilder<RegionCells>();
            // Offsets accumulate from the origin: the first offset is the first region's own coordinate.
            long x = 0, z = 0;
            // Each map's region list is nested inside that character's object and counted
            // separately.
            for (int r = 0, rc = input.BeginList("regions"); r < rc; r++)
            {
                input.BeginObject();
                // The z delta is read before the x delta, matching the writer. The running sums
                // turn the deltas back into absolute coordinates.
                z += input.VarInt64("dz");
                x += input.VarInt64("dx");
                var region = new RegionCoord(x, z);
                // Regions within one map must rise strictly by RegionCoord.CompareTo. A duplicate
                // region or a step back throws Corrupt.
                if (regions.Count > 0 && region.CompareTo(regions[^1].Region) <= 0)
                    throw new SaveLoadException(LoadRefusal.Corrupt, $"The explored region {region} of {character} is out of order.");
                regions.Add(new RegionCells(region, ReadExploredCells(input)));
                input.EndObject();
            }
            input.EndList();
            maps.Add((character, regions.ToImmutable()));
            input.EndObject();
        }
        input.EndList();

        return maps;
    }

    /// <summary>One record's rows: a full row is its bit alone, a partly seen row carries its own byte, and a row that is both fails as malformed.</summary>
    private static ulong ReadExploredCells(SaveInput input)
    {
        byte fullRows = input.Byte("full_rows"), partialRows = input.Byte("partial_rows");
        // A row set in both masks is refused as Corrupt, and so is a region with neither mask set,
        // meaning no seen cell at all.
        if ((fullRows & partialRows) != 0 || (fullRows | partialRows) == 0)
            throw new SaveLoadException(LoadRefusal.Corrupt, "An explored region's rows are malformed.");

        ulong cells = 0;
        for (int row = 0; row < 8; row++)
        {
            // Rows are rebuilt from row 0 upward, and a row byte is consumed only for a partly
            // seen row, in the same order the writer emitted them. With fullRows 0b10 and
            // partialRows 0b01, row 0 reads 0x3C and row 1 becomes 0xFF, giving 0xFF3C.
            bool full = (fullRows & (1 << row)) != 0;
            ulong rowBits = full ? (ulong)0xFF
                : (partialRows & (1 << row)) != 0 ? (ulong)input.Byte("row")
                : 0;
            // A partly seen row whose byte is 0x00 or 0xFF would have been encoded as no bit or as
            // a full bit, so such a byte is refused as Corrupt.
            bool partlySeen = (partialRows & (1 << row)) != 0;
            if (partlySeen && rowBits is 0x00 or 0xFF)
                throw new SaveLoadException(LoadRefusal.Corrupt, "An explored region's partly seen row is empty or full.");

            // Because rowBits is a ulong, a shift of up to 56 keeps all eight bits of the top row.
            cells |= rowBits << (row * 8);
        }
        return cells;
    }

    /// <summary>
    /// An NPC id is written as its site as a byte, its role string and its index. ReadNpcId reads
    /// them back in that order through left-to-right argument evaluation.
    /// </summary>
    private static void WriteNpcId(SaveOutput output, NpcId id)
    {
        output.Byte((byte)id.Site);
        output.String(id.Role);
        output.Int32(id.Index);
    }

    private static NpcId ReadNpcId(SaveInput input) =>
        new(input.Enum<SiteKind>("site"), input.RequiredString("role"), input.Int32("index"));
}
