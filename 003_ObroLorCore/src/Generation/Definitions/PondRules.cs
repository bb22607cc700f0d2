/*
 * Builds pond settings from configuration data and derives the shore's widest and narrowest reach
 * from the wobble. It then rejects settings that would give a pond no deep middle or too thin a
 * shallow rim.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

public sealed record PondRules(double Radius, double DeepRadius, double MaxDepth, double WadingDepth, double BankWidth, double ShoreWobble, double ShoreWavelength, double EdgeMargin, double MaxRelief, double LowSpotRadius, double StreamClearance, double RoadClearance, double PadClearance, double TerritoryClearance, double TreeClearance) {
	private const double MinimumRim = 1.5;
	/// <summary>
	/// Shore radius swings by the wobble fraction either way, e.g. radius 10 and wobble 0.2 give 12
	/// here and 8 below.
	/// </summary>
	public double MaxShoreRadius => Radius * (1.0 + ShoreWobble);
	public double MinShoreRadius => Radius * (1.0 - ShoreWobble);
	/// <summary>
	/// The bank sits beyond the widest shore, so bank width 3 with the example above reaches 15.
	/// </summary>
	public double OuterRadius => MaxShoreRadius + BankWidth;
	public static PondRules Read(DataObject data) {
		var rules = new PondRules(data.GetDouble("radius", 3.0, 100.0), data.GetDouble("deep_radius", 0.5, 100.0), data.GetDouble("max_depth", 0.1, 20.0), data.GetDouble("wading_depth", 0.05, 5.0), data.GetDouble("bank_width", 1.0, 100.0), data.GetDouble("shore_wobble", 0.0, 0.5), data.GetDouble("shore_wavelength", 1.0, 500.0), data.GetDouble("edge_margin", 0.0, 1000.0), data.GetDouble("max_relief", 0.0, 100.0), data.GetDouble("low_spot_radius", 1.0, 500.0), data.GetDouble("stream_clearance", 0.0, 500.0), data.GetDouble("road_clearance", 0.0, 500.0), data.GetDouble("pad_clearance", 0.0, 500.0), data.GetDouble("territory_clearance", 0.0, 500.0), data.GetDouble("tree_clearance", 0.0, 50.0));
		// Equal depths are also rejected, since the check uses less-than-or-equal.
		if (rules.MaxDepth <= rules.WadingDepth)
			throw data.Error("max_depth", "must be deeper than wading_depth, or the pond has no deep middle");
		// The deep zone is measured against the nearest shore, so with a nearest shore of 8,
		// deep_radius 6.5 passes and 7 throws.
		if (rules.DeepRadius + MinimumRim > rules.MinShoreRadius)
			throw data.Error("deep_radius", $"must leave at least {MinimumRim} m of shallow rim inside the nearest shore (radius x (1 - shore_wobble))");
		return rules;
	}
}
