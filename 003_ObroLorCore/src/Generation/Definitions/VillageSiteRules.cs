/*
 * Reads the village site config into one record, bounding each number as it is read. It then
 * rejects two contradictions that the separate bounds cannot see: an inverted pad-above-water
 * range, and a spawn point at or beyond the pad edge. The spawn check compares spawn_offset
 * against the radius value read first.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;
/// <summary>
/// Terrain conforming shape and river clearance for a village site, from
/// config/worldgen/village_site.json. The pad is a disc of flattened ground around the site centre.
/// </summary>
/// <param name="Radius">Radius of the flattened disc, in metres.</param>
/// <param name="BlendWidth">Blend width, in metres.</param>
/// <param name="EdgeMargin">Edge margin, in metres.</param>
/// <param name="MaxRelief">Maximum relief, in metres.</param>
/// <param name="StreamClearance">Minimum gap between the pad edge and a waterline, in metres.</param>
/// <param name="StreamReach">Distance within which a watercourse is considered in range, in metres.</param>
/// <param name="PadAboveWaterMin">Lowest the pad may sit above the lowest reachable waterline, in metres.</param>
/// <param name="PadAboveWaterMax">Highest the pad may sit above the lowest reachable waterline, in metres.</param>
/// <param name="ClearingRadius">Clearing radius, in metres.</param>
/// <param name="FlatnessTolerance">Flatness tolerance, in metres.</param>
/// <param name="SpawnOffset">Spawn landing point's distance from the disc centre, in metres.
/// Must be less than <paramref name="Radius"/> so the spawn lies on the pad.</param>
public sealed record VillageSiteRules(
    double Radius,
    double BlendWidth,
    double EdgeMargin,
    double MaxRelief,
    double StreamClearance,
    double StreamReach,
    double PadAboveWaterMin,
    double PadAboveWaterMax,
    double ClearingRadius,
    double FlatnessTolerance,
    double SpawnOffset)
{
    /// <summary>
    /// Builds the validated site rules from config/worldgen/village_site.json.
    /// </summary>
    /// <param name="data">config/worldgen/village_site.json.</param>
    public static VillageSiteRules Read(DataObject data)
    {
        // Radius is bounded to 4–200 and spawn_offset to 0–200, so the bounds alone allow radius
        // 10 with spawn_offset 12; the check below catches that.
        var radius = data.GetDouble("radius", 4.0, 200.0);

        var rules = new VillageSiteRules(
            radius,
            data.GetDouble("blend_width", 1.0, 100.0),
            data.GetDouble("edge_margin", 0.0, 1000.0),
            data.GetDouble("max_relief", 0.0, 100.0),
            data.GetDouble("stream_clearance", 0.0, 200.0),
            data.GetDouble("stream_reach", 1.0, 1000.0),
            data.GetDouble("pad_above_water_min", 0.0, 50.0),
            data.GetDouble("pad_above_water_max", 0.0, 50.0),
            data.GetDouble("clearing_radius", 0.0, 500.0),
            data.GetDouble("flatness_tolerance", 0.0, 10.0),
            data.GetDouble("spawn_offset", 0.0, 200.0));

        // Equal min and max pins the pad to one height above the waterline, which is allowed.
        if (rules.PadAboveWaterMax < rules.PadAboveWaterMin)
        {
            throw data.Error("pad_above_water_max", "must not be less than pad_above_water_min");
        }

        // The comparison is strict: radius 10 with spawn_offset 10 is rejected because the spawn
        // would sit on the edge, not on the pad, while spawn_offset 0 puts it at the centre. Since
        // radius is at least 4, some valid offset always exists.
        if (rules.SpawnOffset >= rules.Radius)
        {
            throw data.Error("spawn_offset", "must be less than radius so the spawn lies on the pad");
        }

        return rules;
    }
}
