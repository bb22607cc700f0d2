/*
 * Turns data objects into three immutable rule records for ground cover: river wetness, altitude
 * lines and mud pool layout. Each record's static Read first takes every double from a DataObject
 * with a lower and an upper bound. It then compares the fields that depend on each other and
 * throws the error built by data.Error, which names the offending key. A record leaves Read only
 * after those checks pass, so the helper methods can rely on the orderings Read enforces.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// How much water a plant finds under the ground, from the rivers close by.
/// </summary>
/// <param name="Threshold">The wetness above which a plant counts the soil as wet at all.</param>
/// <param name="WaterReach">The horizontal distance at which a river still wets the ground, in blocks.</param>
/// <param name="WaterWetness">How wet ground becomes, right over the middle of a river.</param>
/// <param name="RiseFull">The height above water up to which the river wets the ground fully.</param>
/// <param name="Rise">The height above water at which none of it reaches the surface.</param>
/// <param name="FlatSlope">The slope under which ground is level, where a river spreads out widest.</param>
/// <param name="MaxSlope">The slope above which ground is steep, where a river scarcely reaches at all.</param>
public sealed record WetnessRules(
	double Threshold,
	double WaterReach,
	double WaterWetness,
	double RiseFull,
	double Rise,
	double FlatSlope,
	double MaxSlope)
{
	public static WetnessRules Read(DataObject data)
	{
		// Every key is read before any check, because each check compares two fields of the
		// finished record.
		WetnessRules rules = new(
			data.GetDouble("threshold", 0.0, 2.0),
			data.GetDouble("water_reach", 1.0, 512.0),
			data.GetDouble("water_wetness", 0.0, 2.0),
			data.GetDouble("rise_full", 0.0, 200.0),
			data.GetDouble("rise", 0.0, 200.0),
			data.GetDouble("flat_slope", 0.0, 1.0),
			data.GetDouble("max_slope", 0.0, 1.0));

		// Both falls run down to nothing, so each must end beyond where it began.
		if(rules.Rise <= rules.RiseFull)
			throw data.Error("rise", "must be greater than rise_full");
		// This check also keeps MaxSlope minus FlatSlope above zero, and that difference is the
		// divisor in Flatness; with flat_slope 0.2 and max_slope 0.6, a slope of 0.4 passes 0.5 to
		// SmoothStep.
		if(rules.MaxSlope <= rules.FlatSlope)
			throw data.Error("max_slope", "must be greater than flat_slope");

		return rules;
	}

	/// <summary>
	/// How far level ground is, at this slope. One where it is flat, nought from <see cref="MaxSlope"/> on.
	/// </summary>
	public double Flatness(double slope) => 1.0 - GenMath.SmoothStep((slope - FlatSlope) / (MaxSlope - FlatSlope));
}

/// <summary>
/// How the world's height and climate decide where trees stop growing and where snow lies.
/// </summary>
/// <param name="ReferenceTemperature">The sea-level temperature that the two lines below are written for.</param>
/// <param name="TreeLine">The height of the tree line at the reference temperature.</param>
/// <param name="SnowLine">The height of the snow line at the reference temperature.</param>
/// <param name="MetresPerDegree">How far both lines move for each degree the sea-level air differs from the reference.</param>
/// <param name="AlpineFloor">The alpine floor setting, above the last trees.</param>
/// <param name="Krummholz">The krummholz setting, in blocks.</param>
/// <param name="KrummholzSpecies">The stunted tree that grows near the tree line.</param>
/// <param name="SnowFade">How many degrees of cold it takes for snow to cover a block.</param>
/// <param name="SnowTemperature">The temperature at which snow begins to lie on a block.</param>
public sealed record AltitudeRules(
	double ReferenceTemperature,
	double TreeLine,
	double SnowLine,
	double MetresPerDegree,
	double AlpineFloor,
	double Krummholz,
	string KrummholzSpecies,
	double SnowFade,
	double SnowTemperature)
{
	/// <summary>
	/// Reads the altitude settings and requires the snow line to lie above the tree line at the
	/// reference temperature.
	/// </summary>
	public static AltitudeRules Read(DataObject data)
	{
		AltitudeRules rules = new(
			data.GetDouble("reference_temperature", -60.0, 60.0),
			data.GetDouble("tree_line", -1000.0, 10000.0),
			data.GetDouble("snow_line", -1000.0, 10000.0),
			data.GetDouble("metres_per_degree", 0.0, 1000.0),
			data.GetDouble("alpine_floor", 0.0, 10000.0),
			data.GetDouble("krummholz", 1.0, 1000.0),
			data.GetString("krummholz_species"),
			data.GetDouble("snow_fade", 0.0, 100.0),
			data.GetDouble("snow_temperature", -60.0, 60.0));

		// TreeLineAt and SnowLineAt move both lines by the same MetresPerDegree times the
		// temperature difference, so a snow line above the tree line here stays above it at every
		// temperature. With tree_line 2000, metres_per_degree 100 and reference_temperature 10,
		// sea-level air at 5 degrees puts the tree line at 1500.
		if(rules.SnowLine <= rules.TreeLine)
			throw data.Error("snow_line", "must be above tree_line");

		return rules;
	}

	/// <summary>The height of the tree line where the sea-level air has this temperature.</summary>
	public double TreeLineAt(double seaLevelTemperature) =>
		TreeLine + (MetresPerDegree * (seaLevelTemperature - ReferenceTemperature));

	/// <summary>The height of the snow line where the sea-level air has this temperature.</summary>
	public double SnowLineAt(double seaLevelTemperature) =>
		SnowLine + (MetresPerDegree * (seaLevelTemperature - ReferenceTemperature));
}

/// <summary>
/// How a layer is pocked with mud pools, laid out on a grid of cells.
/// </summary>
public sealed record PoolRules(
	double CellSize,
	double RadiusMin,
	double RadiusMax,
	double DepthMin,
	double DepthMax,
	double DeepChance,
	double DeepDepth,
	double DeepShare,
	double MudRim,
	double MaxRimRise,
	NoiseDefinition MudNoise)
{
	/// <summary>
	/// Reads the pool layout and checks that the sizes are ordered and that the largest pool with
	/// its rim fits in its cell.
	/// </summary>
	public static PoolRules Read(DataObject data)
	{
		// mud_noise is read as a nested object through NoiseDefinition.Read, alongside the number
		// settings.
		PoolRules rules = new(
			data.GetDouble("cell_size", 4.0, 256.0),
			data.GetDouble("radius_min", 0.5, 100.0),
			data.GetDouble("radius_max", 0.5, 100.0),
			data.GetDouble("depth_min", 0.05, 5.0),
			data.GetDouble("depth_max", 0.05, 5.0),
			data.GetDouble("deep_chance", 0.0, 1.0),
			data.GetDouble("deep_depth", 0.05, 10.0),
			data.GetDouble("deep_share", 0.05, 1.0),
			data.GetDouble("mud_rim", 0.0, 20.0),
			data.GetDouble("max_rim_rise", 0.0, 20.0),
			data.GetObject("mud_noise", NoiseDefinition.Read));

		// Equal minimum and maximum are accepted, which gives every pool one radius or one depth.
		// The cell check below doubles the largest radius plus the rim: with cell_size 16 and
		// radius_max 5, a mud_rim of 2 gives 14 and passes, while a rim of 3 gives 16 and is
		// rejected, because the comparison is strict.
		if(rules.RadiusMax < rules.RadiusMin || rules.DepthMax < rules.DepthMin)
			throw data.Error("radius_max", "the largest radius and depth must not be less than the smallest");
		// A pool may not reach its neighbours.
		if((rules.RadiusMax + rules.MudRim) * 2.0 >= rules.CellSize)
			throw data.Error("radius_max", "a pool and its mud must fit inside half a cell");

		// The returned record has passed every check, so later code may assume the largest pool
		// and its rim fit in half a cell.
		return rules;
	}
}
