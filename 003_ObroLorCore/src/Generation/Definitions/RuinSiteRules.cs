/*
 * Collects the limits that shape a ruin site and judge where one may go: how far the shape reaches
 * around its anchor, and the distances, relief and forest density a candidate anchor must meet
 * against the world edge, settlements, roads, streams and woodland. Read fills each field from one
 * data object.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <param name="Radius">Metres from a ruin's anchor over which the shape
/// reaches its full height.</param>
/// <param name="BlendWidth">How far the shape's steps hold back before that
/// radius.</param>
/// <param name="EdgeMargin">How far a site's anchor must be from the world's
/// edge.</param>
/// <param name="MaxRelief">The largest relief allowed over any single site,
/// so a ruin never spans a steep slope.</param>
/// <param name="MinVillageDistance">No ruin within this many metres of a
/// settlement footprint.</param>
/// <param name="RoadClearance">No ruin within this many metres of a
/// road's centre line.</param>
/// <param name="StreamClearance">As <paramref name="RoadClearance"/>, for a
/// stream.</param>
/// <param name="MinForestDensity">Forest density must reach this at the
/// anchor.</param>
public sealed record RuinSiteRules(
	double Radius,
	double BlendWidth,
	double EdgeMargin,
	double MaxRelief,
	double MinVillageDistance,
	double RoadClearance,
	double StreamClearance,
	double MinForestDensity)
{
	/// <summary>
	/// Radius starts at 2 and BlendWidth at 1, while every clearance and distance may be 0.
	/// MinForestDensity is a fraction from 0 to 1, so a value of 1 asks for the densest forest at
	/// the anchor.
	/// </summary>
	public static RuinSiteRules Read(DataObject data) => new(
		Radius:             data.GetDouble("radius", 2, 100),
		BlendWidth:         data.GetDouble("blend_width", 1, 100),
		EdgeMargin:         data.GetDouble("edge_margin", 0, 1000),
		MaxRelief:          data.GetDouble("max_relief", 0, 100),
		MinVillageDistance: data.GetDouble("min_village_distance", 0, 10000),
		RoadClearance:      data.GetDouble("road_clearance", 0, 200),
		StreamClearance:    data.GetDouble("stream_clearance", 0, 200),
		MinForestDensity:   data.GetDouble("min_forest_density", 0, 1));
}
