/*
 * Holds meadow placement limits read from a data object, with each key bounded.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

public sealed record MeadowRules(
    double Radius, double EdgeMargin, double MinVillageDistance, double MinSiteGap)
{
    /// <summary>
    /// Radius has a floor of 4.0, while the margin and both distances may be zero.
    /// </summary>
    public static MeadowRules Read(DataObject data) => new(
        data.GetDouble("radius", 4.0, 500.0),
        data.GetDouble("edge_margin", 0.0, 1000.0),
        data.GetDouble("min_village_distance", 0.0, 10000.0),
        data.GetDouble("min_site_gap", 0.0, 10000.0));
}
