/*
 * Holds the three direction speed factors. Read takes each factor from the data with GetDouble
 * bounds 0.05 and 1, and Unrestricted sets all three factors to 1.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// How fast characters move forwards, sideways and backwards relative to where they aim, each as a
/// factor of their full speed from 0.05 to 1.
/// </summary>
public sealed record AimDefinition(
	double ForwardSpeedFactor,
	double SidewaysSpeedFactor,
	double BackwardsSpeedFactor)
{
	/// <summary>Unrestricted aim: no slowing in any direction.</summary>
	public static AimDefinition Unrestricted { get; } = new AimDefinition(1, 1, 1);

	public static AimDefinition Read(DataObject data) => new(
		data.GetDouble("forward_speed_factor", 0.05, 1),
		data.GetDouble("sideways_speed_factor", 0.05, 1),
		data.GetDouble("backwards_speed_factor", 0.05, 1));
}
