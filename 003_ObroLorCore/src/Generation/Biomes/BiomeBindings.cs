/*
 * Turns DataObject sections into immutable records for a biome's trees, low plants and forage,
 * each through a static Read that pulls named fields, nested noise objects and per-element share
 * arrays. The tree and low-plant readers build the record first, then check cross-field rules on
 * it and throw the error DataObject produces for the offending key.
 */
using System.Collections.Generic;

using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Biomes;

public sealed record BiomeTrees(
    NoiseDefinition Density,
    double DensityBias,
    double DensityContrast,
    double ForestThreshold,
    double FullDensity,
    double MaxSlotFill,
    NoiseDefinition SpeciesMix,
    IReadOnlyList<ForestSpeciesShare> Species)
{
    public static BiomeTrees Read(DataObject data)
    {
        var trees = new BiomeTrees(
            data.GetObject("density", NoiseDefinition.Read),
            data.GetDouble("density_bias", 0, 1),
            data.GetDouble("density_contrast", 0, 4),
            data.GetDouble("forest_threshold", 0, 1),
            data.GetDouble("full_density", 0, 2),
            data.GetDouble("max_slot_fill", 0, 1),
            data.GetObject("species_mix", NoiseDefinition.Read),
            data.GetObjectArray("species", ForestSpeciesShare.Read));
        // Equality also fails: a full_density of 0.4 against a forest_threshold of 0.4 throws,
        // while 0.5 against 0.4 passes.
        if (trees.FullDensity <= trees.ForestThreshold)
            throw data.Error("full_density", "must be greater than forest_threshold");
        // An empty species list is accepted only when max_slot_fill is exactly 0; any positive
        // fill with no species throws.
        if (trees.Species.Count == 0 && trees.MaxSlotFill > 0)
            throw data.Error("species", "a biome whose slots can hold trees needs at least one species");
        return trees;
    }
}

public sealed record BiomeLowPlants(
    NoiseDefinition Cover,
    double CoverBias,
    double CoverContrast,
    double MaxFill,
    double UnderTrees,
    IReadOnlyList<LowPlantShare> Plants)
{
    public static BiomeLowPlants Read(DataObject data)
    {
        var coverage = new BiomeLowPlants(
            data.GetObject("cover", NoiseDefinition.Read),
            data.GetDouble("cover_bias", 0, 1),
            data.GetDouble("cover_contrast", 0, 4),
            data.GetDouble("max_fill", 0, 1),
            data.GetDouble("under_trees", 0, 1),
            data.GetObjectArray("plants", LowPlantShare.Read));
        // As with trees, an empty plant list is accepted only when max_fill is 0.
        if (coverage.Plants.Count == 0 && coverage.MaxFill > 0)
            throw data.Error("plants", "a biome with low cover needs at least one plant");
        return coverage;
    }
}

public sealed record LowPlantShare(string PlantId, double Weight)
{
    /// <summary>
    /// Each weight is read on its own; nothing here scales weights against each other.
    /// </summary>
    public static LowPlantShare Read(DataObject data) =>
        new(data.GetString("plant"), data.GetDouble("weight", 0, 1000));
}

public sealed record BiomeForage(
    double BranchChance,
    double GroundFlintChance)
{
    /// <summary>
    /// Both chances are read independently, with no check between them.
    /// </summary>
    public static BiomeForage Read(DataObject data) => new(
        data.GetDouble("branch_chance", 0, 1),
        data.GetDouble("ground_flint_chance", 0, 1));
}
