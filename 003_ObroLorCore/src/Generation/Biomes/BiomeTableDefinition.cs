/*
 * Reads the biome rule file into a record and checks it against itself. Every biome id named by
 * the home, the sea, the mountains and the climate cells must appear in the biomes list, and the
 * temperature and wetness bands must be ordered. Read first builds the record from field reads,
 * then runs these checks over it, throwing through data.Error so each failure names its field
 * path. Checks that need other files, such as biome definitions and tree species, are left to
 * BiomeSet.Load.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>The biome rule - <c>world/biomes.json</c> - loaded: which biome a point's climate and wetness and altitude find.
/// <para>
/// The table has a row per temperature band, from cold to warm, and a cell per wetness band within it, from dry to wet;
/// each row also names its mountain biome, and the sea names its own biome and its frozen biome.</para></summary>
public sealed record BiomeTableDefinition(
    string HomeBiome,
    double HomeBlend,
    double BlendWidth,
    NoiseDefinition BorderWobble,
    double BorderWobbleDistance,
    TreeSlotRules TreeSlots,
    int LowPlantSlotSize,
    IReadOnlyList<BiomeEntry> Biomes,
    SeaRule Sea,
    IReadOnlyList<ClimateRow> Rows,
    WetnessRules Wetness,
    AltitudeRules Altitude,
    PoolRules Pools) {
    /// <summary>The file this definition is loaded from, relative to its data source root.</summary>
    public const string FilePath = "world/biomes.json";

    /// <summary>How many low-plant slots fit across one edge of a 64 m region.</summary>
    public int LowPlantSlotsPerRegionEdge => RegionCoord.SizeInMetres / LowPlantSlotSize;

    /// <summary>Reads a parsed <c>world/biomes.json</c>.<exception cref="DataLoadException">The shape, a number's goodness, or
    /// a name that resolves to no biome.</exception></summary>
    public static BiomeTableDefinition Read(DataObject data) {
        BiomeTableDefinition table = new BiomeTableDefinition(
            HomeBiome: data.GetString("home_biome"),
            HomeBlend: data.GetDouble("home_blend", 1.0, 10000.0),
            BlendWidth: data.GetDouble("blend_width", 1.0, 10000.0),
            BorderWobble: data.GetObject("border_wobble", NoiseDefinition.Read),
            BorderWobbleDistance: data.GetDouble("border_wobble_distance", 0.0, 10000.0),
            TreeSlots: data.GetObject("tree_slots", TreeSlotRules.Read),
            LowPlantSlotSize: data.GetInt("low_plant_slot_size", 1, RegionCoord.SizeInMetres),
            Biomes: data.GetObjectArray("biomes", BiomeEntry.Read, minCount: 1),
            Sea: data.GetObject("sea", SeaRule.Read),
            Rows: data.GetObjectArray("table", ClimateRow.Read, minCount: 1),
            Wetness: data.GetObject("wetness", WetnessRules.Read),
            Altitude: data.GetObject("altitude", AltitudeRules.Read),
            Pools: data.GetObject("pools", PoolRules.Read));
        // A size of 24 fails here because 64 % 24 is 16; 1, 2, 4, 8, 16, 32 and 64 pass.
        if (RegionCoord.SizeInMetres % table.LowPlantSlotSize != 0)
            throw data.Error("low_plant_slot_size", "must divide the region size (64 m) exactly");

        // The set is filled before any CheckNamed call, since every later reference is checked
        // against it; a repeated id fails at its second position.
        HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < table.Biomes.Count; i++)
            if (!ids.Add(table.Biomes[i].Id))
                throw data.Error($"biomes[{i}].id", $"\"{table.Biomes[i].Id}\" is used by another biome");

        CheckNamed(data, ids, "home_biome", table.HomeBiome);
        CheckNamed(data, ids, "sea.biome", table.Sea.Biome);
        CheckNamed(data, ids, "sea.frozen", table.Sea.Frozen);

        // the rows run from the coldest to the warmest, so each upper bound is above its own band's bottom
        double previousRowBottom = double.NegativeInfinity;
        for (int r = 0; r < table.Rows.Count; r++) {
            ClimateRow row = table.Rows[r];
            bool last = r == table.Rows.Count - 1;
            // Only the last row may omit below: with three rows, rows 0 and 1 need it and row 2
            // must leave it out.
            if (last != !row.Below.HasValue)
                throw data.Error($"table[{r}].below", last ? "the last row has no upper bound; leave \"below\" out" : "every row but the last needs \"below\"");
            if (row.Below is { } rowBottom) {
                // Bounds must rise strictly, so equal bounds are rejected. The first row compares
                // against negative infinity, so any value passes there.
                if (rowBottom <= previousRowBottom)
                    throw data.Error($"table[{r}].below", "rows must run from cold to warm");
                previousRowBottom = rowBottom;
            }
            CheckNamed(data, ids, $"table[{r}].mountain", row.Mountain);

            // This is reset for every row, so each row's wetness bounds are ordered on their own,
            // not across rows.
            double previousCellBottom = double.NegativeInfinity;
            for (int c = 0; c < row.Cells.Count; c++) {
                ClimateCell cell = row.Cells[c];
                bool lastCell = c == row.Cells.Count - 1;
                if (lastCell != !cell.Below.HasValue)
                    throw data.Error($"table[{r}].cells[{c}].below", lastCell ? "the last cell has no upper bound; leave \"below\" out" : "every cell but the last needs \"below\"");
                if (cell.Below is { } bottom) {
                    if (bottom <= previousCellBottom)
                        throw data.Error($"table[{r}].cells[{c}].below", "cells must run from dry to wet");
                    previousCellBottom = bottom;
                }
                // All four cell names must be table ids; whether their files exist is left to
                // BiomeSet.Load, where an unbuilt one needs a fallback.
                CheckNamed(data, ids, $"table[{r}].cells[{c}].biome", cell.Biome);
                CheckNamed(data, ids, $"table[{r}].cells[{c}].upland", cell.Upland);
                CheckNamed(data, ids, $"table[{r}].cells[{c}].wet", cell.Wet);
                CheckNamed(data, ids, $"table[{r}].cells[{c}].upland_wet", cell.UplandWet);
            }
        }
        return table;
    }

    /// <summary>The entry with the given id, or <c>null</c> when the table has none.</summary>
    public BiomeEntry? Find(string id) {
        // This is a linear, case-sensitive scan; BiomeSet.IndexOf answers the same question
        // through a dictionary.
        foreach (BiomeEntry biome in Biomes)
            if (string.Equals(biome.Id, id, StringComparison.Ordinal)) return biome;
        return null;
    }

    /// <summary>
    /// Ids are matched with the set's ordinal comparer, so case must match exactly.
    /// </summary>
    private static void CheckNamed(DataObject data, HashSet<string> ids, string field, string id) {
        if (!ids.Contains(id)) throw data.Error(field, $"\"{id}\" is not a biome in \"biomes\"");
    }
}
