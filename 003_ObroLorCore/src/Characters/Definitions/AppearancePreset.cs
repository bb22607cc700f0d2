/*
 * Reads one appearance range from authored data: each of the eight bounds is read within its own
 * allowed range, then each pair is checked so that its max is not below its min, and the first bad
 * pair raises an error against the max field.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// One named appearance range.
/// </summary>
public sealed record AppearancePreset(
	string Id,
	double HeightMin,
	double HeightMax,
	double BuildMin,
	double BuildMax,
	double LegRatioMin,
	double LegRatioMax,
	double ShoulderMin,
	double ShoulderMax)
{
	/// <summary>
	/// Reads one authored appearance range.
	/// </summary>
	public static AppearancePreset Read(DataObject data)
	{
		// Both bounds of a pair share one allowed range, so height_min 2.0 with height_max 1.5
		// passes here and is caught only by the ordering checks below.
		var preset = new AppearancePreset(
			data.GetString("id"),
			data.GetDouble("height_min", 1, 2.5),
			data.GetDouble("height_max", 1, 2.5),
			data.GetDouble("build_min", 0.5, 2),
			data.GetDouble("build_max", 0.5, 2),
			data.GetDouble("leg_ratio_min", 0.3, 0.65),
			data.GetDouble("leg_ratio_max", 0.3, 0.65),
			data.GetDouble("shoulder_min", 0.5, 2),
			data.GetDouble("shoulder_max", 0.5, 2));
		// Pairs are checked in the order height, build, leg ratio, shoulder, so only the first bad
		// pair is reported.
		RequireOrdered(data, "height_max", preset.HeightMin, preset.HeightMax, "height_min");
		RequireOrdered(data, "build_max", preset.BuildMin, preset.BuildMax, "build_min");
		RequireOrdered(data, "leg_ratio_max", preset.LegRatioMin, preset.LegRatioMax, "leg_ratio_min");
		RequireOrdered(data, "shoulder_max", preset.ShoulderMin, preset.ShoulderMax, "shoulder_min");
		return preset;
	}

	private static void RequireOrdered(DataObject data, string maxField, double min, double max, string minField)
	{
		// Equal bounds pass, so a preset may pin a dimension to one value, such as build 1.0 to
		// 1.0.
		if (max < min)
			throw data.Error(maxField, "must not be less than " + minField);
	}
}
