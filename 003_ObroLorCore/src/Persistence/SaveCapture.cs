/*
 * Builds a WorldSaveData snapshot from the live world, gathering id counters, the roster,
 * characters and each world collection into its lists. Each controlled character is written only
 * inside its player's away record, together with its inventory, body and knowledge. Its id is
 * claimed so that the per-character sections skip it. Roster, away records and characters are
 * sorted by id, so the same world gives the same order however its collections enumerate.
 */
using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Exploration;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Persistence;

internal static class SaveCapture
{
    public static WorldSaveData Capture(WorldState world)
    {
        var world_data = new WorldSaveData
        {
            Seed = world.Seed,
            GenerationVersion = world.Generated.Context.Version.Value,
            Clock = world.Clock,
            NextCharacterId = world.Characters.NextId,
            NextGroundItemId = world.GroundItems.NextId,
            NextItemInstanceId = world.ItemInstances.Next,
            NextPlayerId = world.Players.NextId
        };
        var roster = new List<RosterEntry>(world.Players.Roster);
        roster.Sort((a, b) => a.Player.CompareTo(b.Player));
        world_data.Roster.AddRange(roster);

        // One away record per player. A controlled character replaces whatever away record its player
        // had, and its id is claimed so the character is written only there.
        var awayByPlayer = new SortedDictionary<PlayerId, SavedAwayCharacter>();
        foreach (var away in world.AwayCharacters.All)
        {
            // Keyed by player, so each player ends with at most one away record. A controlled
            // character found below overwrites this one.
            awayByPlayer[away.Player] = Saved(away);
        }

        var claimed = new HashSet<CharacterId>();
        foreach (var player in world.Players.All)
        {
            if (!world.TryGetControlledCharacter(player.Id, out var controlled))
            {
                continue;
            }

            claimed.Add(controlled.Id);
            // The record built from the character as it is now replaces any away record already
            // stored for this player.
            awayByPlayer[player.Id] = Saved(
                CharacterAbsence.Describe(world, player.Id, controlled));
        }

        world_data.AwayCharacters.AddRange(awayByPlayer.Values);

        // A character is written once: those already written with their player's away record are
        // skipped here, whether active or dormant.
        var all = new List<CharacterState>(world.Characters.All);
        // Active and dormant characters are merged and sorted by id together, so both kinds go
        // into one list in one order.
        all.AddRange(world.DormantCharacters.All);
        all.Sort((a, b) => a.Id.CompareTo(b.Id));
        foreach (var character in all)
        {
            if (!claimed.Contains(character.Id))
            {
                world_data.Characters.Add(character);
            }
        }

        foreach (var inv in world.Inventories.All)
        {
            // A claimed character's inventory, body and knowledge already travel inside the away
            // record built above, so writing them here as well would store them twice.
            if (!claimed.Contains(inv.Key))
            {
                world_data.Inventories.Add((inv.Key, SavedInventory.Of(inv.Value)));
            }
        }

        foreach (var body in world.Bodies.All)
        {
            if (!claimed.Contains(body.Key))
            {
                world_data.Bodies.Add((body.Key, body.Value));
            }
        }

        foreach (var (who, entries) in world.Knowledge.All)
        {
            if (!claimed.Contains(who))
            {
                world_data.Knowledge.Add((who, ImmutableArray.CreateRange(entries)));
            }
        }

        world_data.GroundItems.AddRange(world.GroundItems.All);
        world_data.TreeChanges.AddRange(world.TreeChanges.All);
        world_data.TakenPickups.AddRange(world.TakenPickups.All);
        world_data.Npcs.AddRange(world.Npcs.All);
        world_data.Traders.AddRange(world.Traders.All);
        world_data.Wolves.AddRange(world.Creatures.All);
        foreach (var (creature, command) in world.CreatureCommands)
        {
            // Only pending PrimaryActionIntent commands are saved, as pending bites; any other
            // creature command is not written.
            if (command is PrimaryActionIntent)
            {
                world_data.PendingBites.Add(creature);
            }
        }

        world_data.Corpses.AddRange(world.Corpses.All);
        world_data.DeathRecords.AddRange(world.DeathRecords);
        foreach (var state in world.LootStates.All)
        {
            world_data.LootStates.Add((state.Key, state.Value));
        }
        foreach (var map in world.ExploredMaps.All)
        {
            // The Sorted() output is used, so each map's entries are written in a fixed order.
            world_data.ExploredMaps.Add(
                (map.Key, ImmutableArray.CreateRange(map.Value.Sorted())));
        }

        return world_data;
    }

    static SavedAwayCharacter Saved(AwayCharacter away) => new(
            away.Player,
            away.Character,
            away.Inventory is null ? null : SavedInventory.Of(away.Inventory),
            away.Body,
            away.Knowledge);
}
