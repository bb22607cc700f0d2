/*
 * Reads the wolf territory rules from one data object: a radius, a margin, four minimum distances
 * and a forest density threshold, each with its own bounds.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// Wolf home territories.
/// </summary>
/// <param name="Radius">Horizontal territory radius in metres.</param>
/// <param name="EdgeMargin">Extra terrain the generator must provide beyond <c>Radius</c>.</param>
/// <param name="MinVillageDistance">Minimum horizontal distance between a den and any settlement origin.</param>
/// <param name="MinSpawnDistance">Minimum horizontal distance between a den and the spawn.</param>
/// <param name="MinRuinDistance">Minimum horizontal distance between a den and any ruin origin.</param>
/// <param name="MinRoadDistance">Minimum horizontal distance between a den and a road column.</param>
/// <param name="MinForestDensity">Minimum mean forest density over the interior.</param>
public sealed record WolfTerritoryRules(double Radius, double EdgeMargin,
    double MinVillageDistance, double MinSpawnDistance, double MinRuinDistance, double MinRoadDistance,
    double MinForestDensity)
{
    /// <summary>
    /// The values are passed by position in the record's parameter order. The four minimum
    /// distances share the range 0 to 10000, so a key misplaced among them would still pass its
    /// bounds. The radius starts at 4 rather than 0, and the density is a fraction from 0 to 1.
    /// </summary>
    public static WolfTerritoryRules Read(DataObject data) => new(
        data.GetDouble("radius", 4, 500),
        data.GetDouble("edge_margin", 0, 1000),
        data.GetDouble("min_village_distance", 0, 10000),
        data.GetDouble("min_spawn_distance", 0, 10000),
        data.GetDouble("min_ruin_distance", 0, 10000),
        data.GetDouble("min_road_distance", 0, 10000),
        data.GetDouble("min_forest_density", 0, 1));
}
