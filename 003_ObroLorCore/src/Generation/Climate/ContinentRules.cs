/*
 * Reads the grid placement settings for continents from the "continents" sub-object, one number or
 * noise definition per key, each against its own fixed range.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Climate;

public sealed record ContinentRules(double CellSize, double ContinentChance, double Jitter, double StraitHalfWidth,
                                    NoiseDefinition Warp, double WarpDistance, double Falloff, double RowShift,
                                    double JoinChance)
{
    /// <summary>
    /// Ranges are not tied together: strait_half_width and warp_distance may reach 200000 even when
    /// cell_size is at its 8000 minimum.
    /// </summary>
    public static ContinentRules Read(DataObject data) => new(
        data.GetDouble("cell_size", 8000d, 2000000d),
        data.GetDouble("continent_chance", 0d, 1d),
        data.GetDouble("jitter", 0d, 0.3),
        data.GetDouble("strait_half_width", 0d, 200000d),
        data.GetObject("warp", NoiseDefinition.Read),
        data.GetDouble("warp_distance", 0d, 200000d),
        data.GetDouble("falloff", 100d, 1000000d),
        data.GetDouble("row_shift", 0d, 1d),
        data.GetDouble("join_chance", 0d, 1d)
    );
}
