using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// How a village's fence is run: the line it follows around the huts, its
/// posts and its gates.
/// </summary>
/// <param name="Inset">
/// How far the line sits past the outermost hut wall.
/// </param>
/// <param name="Wobble">
/// The largest sideways wander away from the straight line between adjacent
/// corners.
/// </param>
/// <param name="PostSpacing">
/// Nominal distance between posts, in metres.
/// </param>
/// <param name="RoadGateMargin">
/// How far either side of a road's crossing the fence is split to put a gate in.
/// </param>
/// <param name="GateWidth">
/// The width of a gate in the fence.
/// </param>
/// <param name="ExtraGates">
/// How many gates the fence gets on top of the roads' own.
/// </param>
/// <param name="HouseClearance">
/// The clearance the line keeps from the huts, in metres.
/// </param>
public sealed record FenceRules(
	double Inset,
	double Wobble,
	double PostSpacing,
	double RoadGateMargin,
	double GateWidth,
	int ExtraGates,
	double HouseClearance)
{
	/// <summary>
	/// Reads a village's fence rules, each value range-checked on its own.
	/// </summary>
	public static FenceRules Read(DataObject data) => new(
		data.GetDouble("inset", 0, 50),
		data.GetDouble("wobble", 0, 10),
		data.GetDouble("post_spacing", 0.5, 10),
		data.GetDouble("road_gate_margin", 0, 10),
		data.GetDouble("gate_width", 0.5, 10),
		data.GetInt("extra_gates", 0, 8),
		data.GetDouble("house_clearance", 0, 20));
}
