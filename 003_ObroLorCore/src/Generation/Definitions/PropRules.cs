/*
 * Reads object placement settings in one call, with door sets and yard rules each read from an
 * array of nested objects by their own Read method.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

public sealed record PropRules(double DoorShare, IReadOnlyList<PropSet> DoorSets, double WallGap, double Spacing, IReadOnlyList<YardPropRule> YardProps, string SquareBench, int SquareBenches, string WellBucket, double Gap) {
	/// <summary>
	/// Each key is read with its allowed bounds, e.g. door_share between 0 and 1 and square_benches
	/// between 0 and 3.
	/// </summary>
	public static PropRules Read(DataObject data) => new(data.GetDouble("door_share", 0.0, 1.0), data.GetObjectArray("door_sets", PropSet.Read), data.GetDouble("wall_gap", 0.0, 5.0), data.GetDouble("spacing", 0.0, 5.0), data.GetObjectArray("yard_props", YardPropRule.Read), data.GetString("square_bench"), data.GetInt("square_benches", 0, 3), data.GetString("well_bucket"), data.GetDouble("gap", 0.0, 5.0));
}

public sealed record PropSet(IReadOnlyList<string> Objects) {
	public static PropSet Read(DataObject data) => new(data.GetStringArray("objects", 1));
}

public sealed record YardPropRule(string Near, IReadOnlyList<string> Objects) {
	/// <summary>
	/// Each rule pairs a near value with the object names read for it.
	/// </summary>
	public static YardPropRule Read(DataObject data) => new(data.GetString("near"), data.GetStringArray("objects", 1));
}
