/*
 * Holds the thresholds that decide how a rise between neighbouring terrain cells is treated, from
 * a walkable lip through a ledge to a cliff, plus the grid size that the footprint and wall seam
 * follow; Read builds it from one data object.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <param name="SteepSlope">Metres of rise per metre of run above which
/// an edge is an unclimbable cliff.</param>
/// <param name="WalkableRise">The lip rise still allowed between two
/// cells that are both outside a footprint, where edges are purely
/// atmospheric.</param>
/// <param name="LedgeMax">The rise above which a lip between footprint
/// cells is a ledge, and ledges are wall blocks.</param>
/// <param name="FollowCells">A settlement's footprint and aquifer mask
/// wind around the terrain with grid cells smaller than this, and the
/// wall seam follows the ground at the same resolution.</param>
public sealed record EdgeRules(
	double SteepSlope,
	double WalkableRise,
	double LedgeMax,
	int FollowCells)
{
	/// <summary>
	/// Only WalkableRise may be zero, while the slope and ledge limits start at 0.1 and FollowCells
	/// at one cell.
	/// </summary>
	public static EdgeRules Read(DataObject data) => new(
		SteepSlope:   data.GetDouble("steep_slope", 0.1, 100),
		WalkableRise: data.GetDouble("walkable_rise", 0, 10),
		LedgeMax:     data.GetDouble("ledge_max", 0.1, 100),
		FollowCells:  data.GetInt("follow_cells", 1, 64));
}
