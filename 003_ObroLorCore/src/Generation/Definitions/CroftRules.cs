/*
 * Reads the croft layout values into a record in a single constructor call, with each value
 * bounded by the reader. It then checks the one rule that spans two fields. Depth and min_depth
 * share the range 1 to 30, so the per-field checks alone would accept depth 10 with min_depth 12.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>Where a croft's rows and ridges go.</summary>
/// <param name="Depth">Of the whole allocated strip, fence to fence, measured back from the road.</param>
/// <param name="MinDepth">Shortest strip allowed; never more than <c>Depth</c>.</param>
/// <param name="BedStart">Clear strip behind the road before the first bed.</param>
/// <param name="BedSpacing">From one bed's fence to the next, i.e. the allowance per row.</param>
/// <param name="BedGap">Left unploughed across every ridge's width.</param>
/// <param name="EdgeInset">Unploughed round each strip's fences.</param>
/// <param name="SideFenceShare">How much of the boundary fence's setback a croft marks, in <c>[0, 1]</c>.</param>
/// <param name="Gap">Left between neighbouring strips, in metres.</param>
public sealed record CroftRules(
    double Depth,
    double MinDepth,
    double BedStart,
    double BedSpacing,
    double BedGap,
    double EdgeInset,
    double SideFenceShare,
    double Gap)
{
    /// <summary>Reads a croft rules file.</summary>
    public static CroftRules Read(DataObject data)
    {
        // All eight values are doubles passed by position, so swapping two keys would still
        // compile and silently mislabel them.
        var rules = new CroftRules(
            data.GetDouble("depth", 1, 30),
            data.GetDouble("min_depth", 1, 30),
            data.GetDouble("bed_start", 0, 30),
            data.GetDouble("bed_spacing", 0.5, 10),
            data.GetDouble("bed_gap", 0, 5),
            data.GetDouble("edge_inset", 0, 5),
            data.GetDouble("side_fence_share", 0, 1),
            data.GetDouble("gap", 0, 5));

        // Equal values pass, for example depth 12 with min_depth 12, while min_depth 12.5 against
        // depth 12 is rejected.
        if (rules.MinDepth > rules.Depth)
        {
            throw data.Error("min_depth", "must not be more than depth");
        }

        return rules;
    }
}
