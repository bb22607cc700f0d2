/*
 * Reads the den placement rule into a record, with every value held to its own range by the
 * reader. Once the record is built, it checks two relations between fields that separate ranges
 * cannot express: the clearing must be wider than the mound, and the bone counts must form an
 * ordered pair. The first failing rule is thrown and blamed on the field named in it.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>The selection rule for a tame animal's shelter (file <c>generation/den.json</c>).</summary>
/// <param name="ClearingRadius">Open ground left round the mound, in metres, and kept clear of trees.</param>
/// <param name="TreeClearance">Nothing rooted within this of the mound.</param>
/// <param name="MoundRadius">Footprint of the burial mound, in metres.</param>
/// <param name="MoundHeight">Peak of the mound above its surroundings.</param>
/// <param name="TerritoryMargin">How far inside the managed land a den has to sit.</param>
/// <param name="CandidateSpacing">Grid resolution of the search.</param>
/// <param name="MaxSlope">Gradient a site is allowed.</param>
/// <param name="StreamClearance">No den within this of a stream course.</param>
/// <param name="RoadClearance">No den within this of the road.</param>
/// <param name="BonesMin">Fewest animal bones in a mound.</param>
/// <param name="BonesMax">Most animal bones in a mound.</param>
public sealed record DenDefinition(
    double ClearingRadius,
    double TreeClearance,
    double MoundRadius,
    double MoundHeight,
    double TerritoryMargin,
    double CandidateSpacing,
    double MaxSlope,
    double StreamClearance,
    double RoadClearance,
    int BonesMin,
    int BonesMax)
{
    /// <summary>Repository-relative path of this definition.</summary>
    public const string FilePath = "generation/den.json";

    /// <summary>Reads the definition.</summary>
    public static DenDefinition Read(DataObject data)
    {
        // The bone counts are read as integers from 0 to 32, and the rest are doubles. All eleven
        // values are positional, so their order must match the record's parameters.
        var definition = new DenDefinition(
            data.GetDouble("clearing_radius", 2, 30),
            data.GetDouble("tree_clearance", 0, 30),
            data.GetDouble("mound_radius", 0.3, 10),
            data.GetDouble("mound_height", 0.1, 10),
            data.GetDouble("territory_margin", 0, 500),
            data.GetDouble("candidate_spacing", 0.5, 50),
            data.GetDouble("max_slope", 0, 2),
            data.GetDouble("stream_clearance", 0, 200),
            data.GetDouble("road_clearance", 0, 200),
            data.GetInt("bones_min", 0, 32),
            data.GetInt("bones_max", 0, 32));

        // The clearing radius must be at least the mound radius plus one metre. A 1.5 m mound with
        // a 2.5 m clearing passes with exactly one metre spare, but a 2.4 m clearing fails.
        // Because the clearing can be as small as 2, a mound radius up to 1 is allowed at that
        // minimum.
        if (definition.MoundRadius + 1 > definition.ClearingRadius)
        {
            throw data.Error("mound_radius", "must leave at least 1 m of clearing round the mound");
        }

        // Equal counts pass and fix the number of bones, for example 4 and 4. A maximum of 3
        // against a minimum of 4 is rejected.
        if (definition.BonesMax < definition.BonesMin)
        {
            throw data.Error("bones_max", "must not be less than bones_min");
        }

        return definition;
    }
}
