/*
 * Builds one immutable slice record from the tuning document, reading each scalar within its
 * allowed range and handing the terrain, stream, road and site blocks to their own Read methods.
 * The divisibility check runs only after construction, because it needs the derived metre size.
 */
using System;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions
{
    /// <summary>
    /// The generation slice's whole parameter set — the single tuning document
    /// Selmetec's `generation/slice.json` holds.
    /// </summary>
    public sealed record SliceDefinition(
        int SizeInRegions,
        ulong ShowcaseSeed,
        double PlanGridSpacing,
        double WalkableMaxSlope,
        TerrainDefinition Terrain,
        StreamDefinition Stream,
        RoadDefinition Road,
        SiteRulesDefinition Sites)
    {
        /// <summary>The path of the tuning document.</summary>
        public const string FilePath = "generation/slice.json";

        /// <summary>The slice's side in metres, 64 m per region.</summary>
        public double SizeInMetres => SizeInRegions * 64.0;

        /// <summary>Reads the tuning document and holds it to its load contract:
        /// the plan grid must divide the slice exactly.</summary>
        public static SliceDefinition Read(DataObject data)
        {
            // Arguments are evaluated in order, so the first failing field or nested block stops
            // the read before any later one is looked at.
            var slice = new SliceDefinition(
                data.GetInt("size_in_regions", 1, 64), data.GetUInt64("showcase_seed"),
                data.GetDouble("plan_grid_spacing", 1.0, 64.0),
                data.GetDouble("walkable_max_slope", 0.05, 5.0),
                data.GetObject("terrain", TerrainDefinition.Read),
                data.GetObject("stream", StreamDefinition.Read),
                data.GetObject("road", RoadDefinition.Read),
                data.GetObject("sites", SiteRulesDefinition.Read));
            // Spacing is at least 1.0, so this never divides by zero; for example, 4 regions give
            // 256 m, and a spacing of 8 yields 32 cells.
            double gridRatio = slice.SizeInMetres / slice.PlanGridSpacing;
            // A spacing of 3 gives 85.33, which is not whole, so it is rejected.
            if (gridRatio != Math.Floor(gridRatio))
                throw data.Error("plan_grid_spacing",
                    $"must divide the slice size ({slice.SizeInMetres} m) exactly");
            return slice;
        }
    }
}
