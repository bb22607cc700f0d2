/*
 * Numbers the sections a save is made of, as ushort values counting up from Clock at 1 to
 * ExploredMaps at 19.
 */
namespace ObroLor.Core.Persistence;

/// <summary>The sections a save is made of.</summary>
internal enum SaveSection : ushort
{
    Clock = 1,
    Counters,
    Roster,
    Characters,
    Inventories,
    Bodies,
    Knowledge,
    AwayCharacters,
    GroundItems,
    TreeChanges,
    TakenPickups,
    Npcs,
    Traders,
    Wolves,
    PendingBites,
    Corpses,
    DeathRecords,
    LootStates,
    ExploredMaps,
}
