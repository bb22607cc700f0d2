/*
 * Holds the five distances that place a build against the road it fronts, and builds them from one
 * data section in a single pass.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Data;

/// <summary>How a build sits against the road it fronts.</summary>
public sealed record StallRules(
    double DistanceFromCentre,
    double RoadGap,
    double StandOffset,
    double ApproachOffset,
    double FrontOffset)
{
    /// <summary>
    /// Reads the rules from their section, naming the field on error. The road gap may legitimately be zero;
    /// each step back from it may not.
    /// </summary>
    public static StallRules Read(DataObject data)
    {
        // The arguments follow the record's positional order, so a field added to the record must
        // be read at the same position here. A section with front_offset 0 fails to load, while
        // road_gap 0 passes.
        return new StallRules(
            data.GetDouble("distance_from_centre", min: 1, max: 100),
            data.GetDouble("road_gap", min: 0, max: 10),
            data.GetDouble("stand_offset", min: 0.1, max: 5),
            data.GetDouble("approach_offset", min: 0.1, max: 5),
            data.GetDouble("front_offset", min: 0.1, max: 5));
    }
}
