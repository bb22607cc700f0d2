/*
 * Builds the relief asset from a data object by passing each nested section to that section's own
 * Read method, then checks one rule that spans sections before returning. RelaxationStep holds the
 * scales that one softening pass applies, and Strict supplies the unrelaxed values.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

// The relief asset describes terrain elevation: coarse heights, coastline
// detail, sea cliffs, beaches, terraces, ravines and edges.
public sealed record ReliefDefinition(
        double HomeBlend,
        CoarseHeightRules Coarse,
        DetailRules Detail,
        SeaCliffRules SeaCliffs,
        BeachRules Beaches,
        TerraceRules Terraces,
        RavineRules Ravines,
        EdgeRules Edges) {
    // The file this asset reads, relative to the VFS root.
    public const string FilePath = "world/relief.json";

    public static ReliefDefinition Read(DataObject data) {
        ReliefDefinition relief = new(
            data.GetDouble("home_blend", 64.0, 16384.0),
            data.GetObject("coarse", CoarseHeightRules.Read),
            data.GetObject("detail", DetailRules.Read),
            data.GetObject("sea_cliffs", SeaCliffRules.Read),
            data.GetObject("beaches", BeachRules.Read),
            data.GetObject("terraces", TerraceRules.Read),
            data.GetObject("ravines", RavineRules.Read),
            data.GetObject("edges", EdgeRules.Read));

        // This check runs after construction because it compares two edge fields; walkable_rise
        // 1.0 with ledge_max 1.0 throws, since ledge_max must be strictly greater.
        if (relief.Edges.LedgeMax <= relief.Edges.WalkableRise) {
            throw data.Error("edges.ledge_max", "must be greater than edges.walkable_rise");
        }

        return relief;
    }
}

public sealed record RelaxationStep(
        double DistanceScale,
        double ReliefScale,
        double ForestOffset) {
    /// <summary>
    /// Strict uses scales of one and a zero forest offset.
    /// </summary>
    public static RelaxationStep Strict { get; } = new(1.0, 1.0, 0.0);

    /// <summary>
    /// distance_scale is capped at one, while relief_scale is at least one.
    /// </summary>
    public static RelaxationStep Read(DataObject data) => new(
        data.GetDouble("distance_scale", 0.0, 1.0),
        data.GetDouble("relief_scale", 1.0, 1000.0),
        data.GetDouble("forest_offset", 0.0, 1.0));
}
