/*
 * Restores a decoded save into a freshly built world, and refuses any save that contradicts this
 * build or itself. Apply wraps ApplyChecked and turns InvalidOperationException, ArgumentException
 * and KeyNotFoundException from the stores into a SaveLoadException marked Inconsistent.
 * ApplyChecked restores the counters first. It then adds the tables in an order that lets each
 * later check look up what came before: characters before bodies and wolves, wolves before pending
 * bites, away characters before explored maps, and NPCs and corpses before the final villager
 * check. One Checker, holding the build's definitions and the save, tests ids against the saved
 * counters and names against the definitions, and throws a SaveLoadException with a specific
 * LoadRefusal. Whatever was placed before a refusal stays in the world; nothing here takes it back
 * out.
 */
using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures;
using ObroLor.Core.Exploration;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Loot;
using ObroLor.Core.Networking;
using ObroLor.Core.Npcs;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.Trade;
using ObroLor.Core.Trees;

namespace ObroLor.Core.Persistence;

/// <summary>
/// Putting a decoded save back into a built world: the clock, the
/// roster, every character's body, inventory and knowledge, the away
/// characters, the items on the ground, the changed trees, the taken
/// pickups, the village's NPCs and traders, the wolves and their pending
/// bites, the corpses and death records, the loot that has been opened
/// and the explored maps.
///
/// Nothing a save says is taken on trust: an id past a saved counter, a
/// character kind, action, item or technique this build does not have,
/// a body that does not fit its character's plan, or an NPC or trader
/// the regenerated village does not have — any of them refuses the load.
/// </summary>
internal static class SaveRestore
{
    /// <summary>
    /// Puts <paramref name="save"/> into <paramref name="world"/>. The
    /// save's references have already been checked against what the
    /// world knows, so what is left to do here can only mean a save this
    /// build wrote contradicts itself — and that is refused too.
    /// </summary>
    public static void Apply(WorldSaveData save, WorldState world)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(world);

        try
        {
            // Only the three exception types named in the filter are translated; any other
            // exception leaves Apply as it was thrown.
            ApplyChecked(save, world);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or ArgumentException or KeyNotFoundException)
        {
            // A placement, a Set or a lookup refused what the save said —
            // a duplicate, a hole in a store's numbering — and the save
            // has already been judged against this build, so what it says
            // cannot land. Refusing it is what this whole step is for.
            throw new SaveLoadException(
                LoadRefusal.Inconsistent,
                $"The save's tables contradict each other: {exception.Message}");
        }
    }

    private static void ApplyChecked(WorldSaveData save, WorldState world)
    {
        // The Checker reads the id counters from the save itself, not from the world's stores, so
        // its range checks do not depend on the restores below.
        var check = new Checker(world.Definitions, save);

        world.Clock = save.Clock;
        // The next-id counters of players, characters, ground items and item instances are
        // restored before anything is added, so ids handed out later follow on from the saved
        // ones.
        world.Players.Restore(save.Roster, save.NextPlayerId);
        world.Characters.RestoreNextId(save.NextCharacterId);
        world.GroundItems.RestoreNextId(save.NextGroundItemId);
        world.ItemInstances.Restore(save.NextItemInstanceId);

        // Living characters first: a body is checked against the
        // character it belongs to.
        foreach (CharacterState character in save.Characters)
        {
            // Checks the id range, the kind, the in-progress action and its item, in that order;
            // the first failure refuses the load.
            check.Character(character);
            // A character with an owner belongs in the away table, so one found here is refused.
            if (!character.Owner.IsNone)
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"{character.Id} belongs to {character.Owner} but is saved among the world's characters.");
            }

            // Characters must be in place before bodies, wolves, away characters and the final
            // villager check, because all of them look characters up.
            world.Characters.Add(character);
        }

        foreach ((CharacterId character, SavedInventory saved) in save.Inventories)
        {
            // Only the id's range is checked here; the inventory's character does not have to be
            // among the world's characters.
            check.Id(character);
            // The Inventory is rebuilt from the saved slots, and its weight is recomputed from the
            // current item definitions.
            world.Inventories.Set(character, check.Inventory(saved));
        }

        foreach ((CharacterId character, BodyState body) in save.Bodies)
        {
            // A body needs a living character here because its plan comes from that character's
            // kind; away characters' bodies are checked in their own loop.
            if (!world.Characters.TryGet(character, out CharacterState owner))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"A body is saved for {character}, which is not in the world.");
            }

            check.Body(owner, body);
            world.Bodies.Set(character, body);
        }

        foreach ((CharacterId character, ImmutableArray<KnowledgeEntry> knowledge) in save.Knowledge)
        {
            check.Id(character);
            // check.Knowledge tests every entry before returning, so a bad entry refuses the load
            // before any entry for this character is Set.
            foreach (KnowledgeEntry entry in check.Knowledge(knowledge))
            {
                world.Knowledge.Set(character, entry);
            }
        }

        foreach (SavedAwayCharacter away in save.AwayCharacters)
        {
            check.Character(away.Character);
            // Refused when the player is none or at or past the player counter, when the
            // character's owner is not that player, or when the id is also among the living
            // characters already added above.
            if (away.Player.IsNone || away.Player.Value >= save.NextPlayerId
                || away.Character.Owner != away.Player
                || world.Characters.TryGet(away.Character.Id, out CharacterState _))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"The away character {away.Character.Id} of {away.Player} does not fit the rest of the save.");
            }

            if (away.Body is not null)
            {
                check.Body(away.Character, away.Body);
            }

            // A saved inventory or body may be null and stays null; the knowledge is always
            // checked.
            world.AwayCharacters.Set(new AwayCharacter(
                away.Player,
                away.Character,
                away.Inventory is null ? null : check.Inventory(away.Inventory),
                away.Body,
                check.Knowledge(away.Knowledge)));
        }

        foreach (GroundItem item in save.GroundItems)
        {
            // Only the stack is checked; the ground item's own id is not compared with the ground
            // item counter.
            check.Stack(item.Item);
            world.GroundItems.Restore(item);
        }

        // Tree changes, taken pickups and loot states are placed without any check in this method.
        foreach (TreeChange change in save.TreeChanges)
        {
            world.TreeChanges.Set(change);
        }

        foreach (GeneratedPickupId pickup in save.TakenPickups)
        {
            world.TakenPickups.Take(pickup);
        }

        foreach (NpcState npc in save.Npcs)
        {
            // The NPCs are matched both ways against the village's plans. For example, if the save
            // has NPCs A and B and the plans have A, B and C, this loop passes and the next one
            // refuses C.
            if (!world.NpcPlans.ContainsKey(npc.Id))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"The save has an NPC ({npc.Id}) the regenerated village does not have.");
            }

            world.Npcs.Add(npc);
        }

        foreach (PlannedNpc planned in world.NpcPlans.Values)
        {
            if (!world.Npcs.TryGet(planned.Id, out NpcState _))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"The regenerated village has an NPC ({planned.Id}) the save does not.");
            }
        }

        // A trader is restored as saved; every line of its stock must
        // name an item this build has.
        foreach (TraderState saved in save.Traders)
        {
            // A trader must name a known trade definition and a planned NPC, and its stock must
            // name known items; stock counts and prices are not checked here.
            if (world.Definitions.Trade.Find(saved.Definition) is null)
            {
                throw new SaveLoadException(
                    LoadRefusal.UnknownTrader,
                    $"The save names a trader definition (\"{saved.Definition}\") this build does not have.");
            }

            if (!world.NpcPlans.ContainsKey(saved.Trader))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"The save has a trader ({saved.Trader}) the regenerated village does not have.");
            }

            foreach (TraderStock line in saved.Stock)
            {
                check.Item(line.Item);
            }

            world.Traders.Set(saved);
        }

        foreach (WolfState wolf in save.Wolves)
        {
            // A wolf mind needs its character among the living characters.
            if (!world.Characters.TryGet(wolf.Character, out CharacterState _))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"A wolf mind is saved for {wolf.Character}, which is not in the world.");
            }

            world.Creatures.Set(wolf);
        }

        foreach (CharacterId wolf in save.PendingBites)
        {
            // The wolves were just set, so each pending bite must name one of them; each bite is
            // queued again as a primary action command for that wolf.
            if (!world.Creatures.TryGet(wolf, out WolfState _))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"A bite is pending for {wolf}, which is not a wolf.");
            }

            world.CreatureCommands.Add((
                wolf,
                new PrimaryActionIntent()));
        }

        foreach (CorpseState corpse in save.Corpses)
        {
            // A corpse's id and kind are checked, but nothing tests it against the living
            // characters.
            check.Id(corpse.Character);
            check.Kind(corpse.Definition);
            world.Corpses.Add(corpse);
        }

        foreach (DeathRecord record in save.DeathRecords)
        {
            // Only the death record's kind is checked.
            check.Kind(record.Definition);
            world.DeathRecords.Add(record);
        }

        foreach ((LootKey key, ImmutableArray<int> remaining) in save.LootStates)
        {
            world.LootStates.Set(key, remaining);
        }

        // The maps come after the away characters because only away characters' maps are kept.
        RestoreExploredMaps(save, world);

        // Last of all, the one check that needs everything in place: a
        // villager is always somewhere — standing up or lying in a
        // corpse.
        foreach (NpcState npc in world.Npcs.All)
        {
            // This loop runs over the NPCs as placed in the world, after corpses are in, so a
            // villager who died before the save passes through its corpse.
            if (!world.Characters.TryGet(npc.Character, out CharacterState _)
                && !world.Corpses.TryGet(npc.Character, out CorpseState _))
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"{npc.Id}'s character {npc.Character} is neither alive nor a corpse.");
            }
        }
    }

    /// <summary>
    /// Puts the saved explored maps in. The away characters are in place
    /// first: a map for a character that is no away character is left
    /// out, with a warning.
    /// </summary>
    private static void RestoreExploredMaps(WorldSaveData save, WorldState world)
    {
        // Only away characters count; a map saved for a character living in the world is dropped
        // as well.
        var keep = new HashSet<CharacterId>();
        foreach (AwayCharacter away in world.AwayCharacters.All)
        {
            keep.Add(away.Character.Id);
        }

        foreach ((CharacterId character, ImmutableArray<RegionCells> regions) in save.ExploredMaps)
        {
            if (!keep.Contains(character))
            {
                // The map is not worth refusing the load over, so a warning is recorded on the
                // save and loading goes on.
                save.Warnings.Add($"The save has an explored map for {character}, which is no player's living character; it was left out.");
                continue;
            }

            var map = new ExploredMap();
            foreach (RegionCells region in regions)
            {
                // Each saved region marks its cells into a fresh map.
                map.Mark(region.Region, region.Cells);
            }

            world.ExploredMaps.Set(character, map);
        }
    }

    /// <summary>
    /// Judges what the save says against the definitions of this build
    /// and the save's own id counters: an id past a saved counter, or a
    /// kind, action, item or technique the definitions do not know, is
    /// refused.
    /// </summary>
    private sealed class Checker
    {
        private readonly SimulationDefinitions definitions;
        private readonly WorldSaveData save;

        public Checker(SimulationDefinitions definitions, WorldSaveData save)
        {
            this.definitions = definitions;
            this.save = save;
        }

        public void Id(CharacterId character)
        {
            // The range is 1 up to one below the counter. With NextCharacterId 10, ids 1 to 9
            // pass, while 0 and 10 are refused with the same message.
            if (character.Value == 0 || character.Value >= save.NextCharacterId)
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"{character} is past the character id counter ({save.NextCharacterId}).");
            }
        }

        public CharacterDefinition Kind(CharacterDefinitionId kind)
        {
            // A kind with a null value stands for the survivor definition.
            if (kind.Value is null)
            {
                return definitions.Survivor;
            }

            // Returns the first definition whose id matches, searching the list in order.
            foreach (CharacterDefinition definition in definitions.Characters)
            {
                if (definition.DefinitionId == kind)
                {
                    return definition;
                }
            }

            throw new SaveLoadException(
                LoadRefusal.UnknownCharacterKind,
                $"The save names a character kind (\"{kind}\") this build does not have.");
        }

        public void Character(CharacterState character)
        {
            Id(character.Id);
            Kind(character.Definition);
            // A character with no action passes; an action's item is checked only when one is set.
            if (!character.Action.Definition.IsNone && definitions.Actions.Find(character.Action.Definition) is null)
            {
                throw new SaveLoadException(
                    LoadRefusal.UnknownAction,
                    $"{character.Id} is in the middle of an action (\"{character.Action.Definition}\") this build does not have.");
            }

            if (!character.Action.Item.IsNone)
            {
                Item(character.Action.Item);
            }
        }

        public void Item(ItemDefinitionId item)
        {
            if (definitions.Items.Find(item) is null)
            {
                throw new SaveLoadException(
                    LoadRefusal.UnknownItem,
                    $"The save names an item (\"{item}\") this build does not have.");
            }
        }

        public void Stack(ItemStack stack)
        {
            // A negative count is refused first. An empty stack then returns without the
            // definition or instance checks.
            if (stack.Count < 0)
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"A saved item stack ({stack}) is malformed.");
            }

            if (stack.IsEmpty)
            {
                return;
            }

            Item(stack.Definition);
            // With NextItemInstanceId 5, instance 4 passes and 5 is refused.
            if (stack.Instance.Value >= save.NextItemInstanceId)
            {
                throw new SaveLoadException(
                    LoadRefusal.Inconsistent,
                    $"{stack.Instance} is past the item instance counter ({save.NextItemInstanceId}).");
            }
        }

        public Inventory Inventory(SavedInventory saved)
        {
            foreach (ItemStack stack in saved.Slots)
            {
                Stack(stack);
            }

            return new Inventory(
                saved.Slots,
                saved.HotbarSlots,
                saved.SelectedSlot,
                InventoryRules.WeightOf(saved.Slots, definitions.Items),
                saved.OffHandSlot);
        }

        public void Body(CharacterState owner, BodyState body)
        {
            CharacterDefinition kind = Kind(owner.Definition);
            // Only the number of parts is compared with the plan. A plan of 6 parts against 5
            // saved parts is refused as BodyPlanMismatch, while a saved part's contents are not
            // checked here.
            if (definitions.BodyPlanOf(kind).Parts.Count != body.Parts.Length)
            {
                throw new SaveLoadException(
                    LoadRefusal.BodyPlanMismatch,
                    $"{owner.Id} has {body.Parts.Length} body parts saved, but the {kind.DefinitionId} body plan has {definitions.BodyPlanOf(kind).Parts.Count}.");
            }
        }

        public ImmutableArray<KnowledgeEntry> Knowledge(ImmutableArray<KnowledgeEntry> entries)
        {
            foreach (KnowledgeEntry entry in entries)
            {
                // Each entry must name a crafting recipe and be Known; the array is returned
                // unchanged once every entry passes.
                if (definitions.Crafting.Find(entry.Id) is null)
                {
                    throw new SaveLoadException(
                        LoadRefusal.UnknownKnowledge,
                        $"The save names a technique (\"{entry.Id}\") this build does not have.");
                }

                if (!entry.IsKnown)
                {
                    throw new SaveLoadException(
                        LoadRefusal.Inconsistent,
                        $"A saved knowledge entry for \"{entry.Id}\" is Unknown.");
                }
            }

            return entries;
        }
    }
}
