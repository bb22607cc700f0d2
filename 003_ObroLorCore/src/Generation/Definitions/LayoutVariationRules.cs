/*
 * Holds the settings that vary village layouts, read from one data object. Every key is read with
 * a lower and upper bound.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

public sealed record LayoutVariationRules(
    int FrontStaggerCells, int AlleyExtraCells,
    double SkipShare, int SkipCells,
    double TurnShare, double UnfencedShare,
    double FenceJitter, double ObjectYaw, double YardYaw,
    double LaneWobble, double LaneWobbleSpacing,
    int InfillAttempts)
{
    /// <summary>
    /// Arguments are matched to the record by position, not by key, so their order must follow the
    /// parameter list. skip_share tops out at 0.9 while the other shares reach 1.0.
    /// lane_wobble_spacing starts at 1.0, so it is never zero.
    /// </summary>
    public static LayoutVariationRules Read(DataObject data) => new(
        data.GetInt("front_stagger_cells", 0, 6),
        data.GetInt("alley_extra_cells", 0, 6),
        data.GetDouble("skip_share", 0.0, 0.9),
        data.GetInt("skip_cells", 1, 10),
        data.GetDouble("turn_share", 0.0, 1.0),
        data.GetDouble("unfenced_share", 0.0, 1.0),
        data.GetDouble("fence_jitter", 0.0, 1.0),
        data.GetDouble("object_yaw", 0.0, 1.0),
        data.GetDouble("yard_yaw", 0.0, 1.0),
        data.GetDouble("lane_wobble", 0.0, 3.0),
        data.GetDouble("lane_wobble_spacing", 1.0, 20.0),
        data.GetInt("infill_attempts", 0, 1000));
}
