/*
 * Reads one entry of the outcrop table from a DataObject. The entry covers patch counts, boulder
 * sizes, slope and hilltop probes, and clearances from streams, roads, pads, ponds, dens, trees
 * and forage. Each value is read with limits passed alongside its key. The min/max pairs are then
 * compared with each other, and any error names the max key. The boulder traversal class is
 * optional and falls back to Block.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// One entry of the outcrop tables: a stony patch carrying up to BouldersMax boulders,
/// scattered around a single point of the patch.
/// </summary>
public sealed record OutcropDefinition(
    int CountMin,
    int CountMax,
    int BouldersMin,
    int BouldersMax,
    double BoulderRadiusMin,
    double BoulderRadiusMax,
    double BoulderHeightMin,
    double BoulderHeightMax,
    double ClusterRadius,
    double BoulderGap,
    int BoulderAttempts,
    double FootprintShare,
    double CandidateSpacing,
    double SlopeProbe,
    double SteepSlope,
    double HilltopRadius,
    double HilltopProminence,
    double MinSpacing,
    double EdgeMargin,
    double StreamClearance,
    double RoadClearance,
    double PadClearance,
    double PondClearance,
    double DenClearance,
    double TreeClearance,
    double ForageClearance,
    TraversalClass BoulderTraversal = TraversalClass.Block)
{
    /// <summary>The settlement's outcrops table.</summary>
    public const string FilePath = "generation/outcrops.json";

    /// <summary>
    /// How far from the patch's centre its boulders reach.
    /// </summary>
    public double Reach => ClusterRadius + BoulderRadiusMax;

    /// <summary>
    /// The arguments follow the record's positional order, so a new field needs its read added at
    /// the same position in the constructor call.
    /// </summary>
    public static OutcropDefinition Read(DataObject data)
    {
        // Has is checked first so that a missing boulder_traversal key yields Block, the same as
        // the record's default. A key that is present is parsed by GetEnum.
        var rules = new OutcropDefinition(
            data.GetInt("count_min", 0, 64),
            data.GetInt("count_max", 0, 64),
            data.GetInt("boulders_min", 1, 32),
            data.GetInt("boulders_max", 1, 32),
            data.GetDouble("boulder_radius_min", 0.1, 10),
            data.GetDouble("boulder_radius_max", 0.1, 10),
            data.GetDouble("boulder_height_min", 0.2, 3),
            data.GetDouble("boulder_height_max", 0.2, 3),
            data.GetDouble("cluster_radius", 0.0, 50.0),
            data.GetDouble("boulder_gap", 0.0, 5.0),
            data.GetInt("boulder_attempts", 1, 256),
            data.GetDouble("footprint_share", 0.3, 1.0),
            data.GetDouble("candidate_spacing", 1.0, 100.0),
            data.GetDouble("slope_probe", 0.5, 50.0),
            data.GetDouble("steep_slope", 0.01, 5.0),
            data.GetDouble("hilltop_radius", 1.0, 500.0),
            data.GetDouble("hilltop_prominence", 0.01, 100.0),
            data.GetDouble("min_spacing", 0.0, 1000.0),
            data.GetDouble("edge_margin", 0.0, 500.0),
            data.GetDouble("stream_clearance", 0.0, 500.0),
            data.GetDouble("road_clearance", 0.0, 500.0),
            data.GetDouble("pad_clearance", 0.0, 500.0),
            data.GetDouble("pond_clearance", 0.0, 500.0),
            data.GetDouble("den_clearance", 0.0, 500.0),
            data.GetDouble("tree_clearance", 0.0, 50.0),
            data.GetDouble("forage_clearance", 0.0, 50.0),
            data.Has("boulder_traversal") ? data.GetEnum<TraversalClass>("boulder_traversal") : TraversalClass.Block);

        // Per-key limits cannot relate two keys. For example, boulder_radius_min 4 and
        // boulder_radius_max 2 both pass their 0.1–10 reads, so each pair is compared here. Equal
        // values are allowed and give a fixed count or size.
        if (rules.CountMax < rules.CountMin)
            throw data.Error("count_max", "must not be less than count_min");
        if (rules.BouldersMax < rules.BouldersMin)
            throw data.Error("boulders_max", "must not be less than boulders_min");
        if (rules.BoulderRadiusMax < rules.BoulderRadiusMin)
            throw data.Error("boulder_radius_max", "must not be less than boulder_radius_min");
        if (rules.BoulderHeightMax < rules.BoulderHeightMin)
            throw data.Error("boulder_height_max", "must not be less than boulder_height_min");

        // This line is only reached once all four pairs hold, so callers can draw from each
        // min–max range without swapping its ends.
        return rules;
    }
}
