/*
 * Gathers the limits and costs a road uses: the width of the cleared cutting, the grade ceiling,
 * the climb and stream-bank penalties, the profile smoothing and a nested bank definition. Read
 * fills every field from one data object and hands the bank block to BankDefinition.Read.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <param name="HalfWidth">Metres from the road line to the cutting's top at
/// grade, inside which trees are cleared and the ground is levelled.</param>
/// <param name="MaxGrade">Steepest permitted rise per metre of run, as a
/// fraction.</param>
/// <param name="GradeCost">Cost for a one-metre solid-ground climb at the
/// maximum grade.</param>
/// <param name="SteepCost">Cost of a climb at twice the maximum grade; the
/// quadratic term makes it vastly more expensive than <see cref="GradeCost"/>,
/// so the road follows valleys instead of crossing ridges.</param>
/// <param name="StreamProximity">Metres within which the banks start holding
/// the road edge against the water.</param>
/// <param name="StreamProximityCost">Multiplier at the water's edge, falling
/// linearly to 1.0 at <paramref name="StreamProximity"/> metres.</param>
/// <param name="ProfileSmoothing">The profile's moving averages reach this
/// many steps either way.</param>
public sealed record RoadDefinition(
	double HalfWidth,
	double MaxGrade,
	double GradeCost,
	double SteepCost,
	double StreamProximity,
	double StreamProximityCost,
	int ProfileSmoothing,
	BankDefinition Bank)
{
	/// <summary>
	/// MaxGrade starts at 0.01 rather than zero. StreamProximityCost starts at 1, so the bank
	/// multiplier never makes a cell cheaper. ProfileSmoothing may be 0, giving averages that reach
	/// no steps either way. The bank settings come from the nested "bank" object.
	/// </summary>
	public static RoadDefinition Read(DataObject data) => new(
		HalfWidth:           data.GetDouble("half_width", 0.5, 20),
		MaxGrade:            data.GetDouble("max_grade", 0.01, 1),
		GradeCost:           data.GetDouble("grade_cost", 0, 10000),
		SteepCost:           data.GetDouble("steep_cost", 0, 100000),
		StreamProximity:     data.GetDouble("stream_proximity", 0, 200),
		StreamProximityCost: data.GetDouble("stream_proximity_cost", 1, 1000),
		ProfileSmoothing:    data.GetInt("profile_smoothing", 0, 64),
		Bank:                data.GetObject("bank", BankDefinition.Read));
}
