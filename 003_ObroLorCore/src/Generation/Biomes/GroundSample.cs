/*
 * Ground readings at one point, each value paired with its slope for the smooth biome thresholds,
 * plus a flatness that scales wetness.
 */
namespace ObroLor.Core.Generation.Biomes;

public readonly record struct GroundSample(
	double Height, double HeightSlope,
	double TreeLine, double TreeLineSlope,
	double Wetness, double WetnessSlope,
	double Flatness)
{
	/// <summary>
	/// Above divides by slopes, and this keeps them non-zero while making each step almost hard.
	/// </summary>
	private const double MinimumSlope = 1e-9;

	/// <summary>
	/// Dry ground at height zero, far below the tree line.</summary>
	public static GroundSample Lowland { get; } = new()
	{
		Height = 0,
		HeightSlope = MinimumSlope,
		TreeLine = 1e6,
		TreeLineSlope = MinimumSlope,
		Wetness = 0,
		WetnessSlope = MinimumSlope,
		Flatness = 0,
	};
}
