/*
 * Holds one captured world blob together with its manifest and per-table entry counts, and derives
 * those counts from the in-memory save data. SaveSlot writes the blob and copies the counts into
 * every SaveResult.
 */
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Persistence;

/// <summary>The dumped world and what it holds, ready to be put on disk or read back.</summary>
public sealed class WorldSave
{
    private readonly byte[] _world;

    public WorldSave(SaveManifest manifest, byte[] world, SaveTableCounts counts, double captureMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(world);

        Manifest = manifest;
        // The array is stored as passed and not copied; World exposes it read-only, while
        // WorldArray gives SaveSlot the array itself for writing and comparison.
        _world = world;
        Counts = counts;
        CaptureMilliseconds = captureMilliseconds;
    }

    public SaveManifest Manifest { get; }

    public ReadOnlySpan<byte> World => _world;

    public SaveTableCounts Counts { get; }

    public double CaptureMilliseconds { get; }

    internal byte[] WorldArray => _world;
}

/// <summary>How many entries each table of a save holds — what a SaveNow reports.</summary>
public readonly record struct SaveTableCounts(
    int Characters,
    int AwayCharacters,
    int Inventories,
    int GroundItems,
    int TreeChanges,
    int TakenPickups,
    int Wolves,
    int Corpses,
    int DeathRecords,
    int LootStates,
    int Roster,
    int ExploredRegions = 0)
{
    internal static SaveTableCounts Of(WorldSaveData save) => new(
        save.Characters.Count, save.AwayCharacters.Count, save.Inventories.Count,
        save.GroundItems.Count, save.TreeChanges.Count, save.TakenPickups.Count,
        save.Wolves.Count, save.Corpses.Count, save.DeathRecords.Count, save.LootStates.Count, save.Roster.Count,
        ExploredRegionsOf(save));

    /// <summary>
    /// Sums the Length of every ExploredMaps value, so two maps holding 3 and 5 entries give 8
    /// regions.
    /// </summary>
    private static int ExploredRegionsOf(WorldSaveData save)
    {
        int total = 0;
        foreach ((_, var entry) in save.ExploredMaps)
        {
            total += entry.Length;
        }

        return total;
    }

    /// <summary>
    /// Invariant culture keeps the output the same whatever the machine's locale.
    /// </summary>
    public override string ToString() => string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        "chars {0} away {1} inv {2} ground {3} trees {4} pickups {5} wolves {6} corpses {7} deaths {8} loot {9} roster {10} map regions {11}",
        Characters, AwayCharacters, Inventories, GroundItems, TreeChanges, TakenPickups,
        Wolves, Corpses, DeathRecords, LootStates, Roster, ExploredRegions);
}
