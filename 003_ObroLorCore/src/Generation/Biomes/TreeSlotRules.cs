/*
 * Loads the forest's tree-slot grid and clearance distances from a data object, and rejects slot
 * settings that do not fit the 64-metre region. Read first bounds each value on its own, then
 * checks the slot size and the margin together.
 */
using ObroLor.Core.Data;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// The forest's tree-slot grid and the clearances trees keep. A region is 64 metres square and trees stand on
/// a regular grid of slots inside it.
/// </summary>
/// <param name="TreeSlotSize">
/// How many metres one tree slot spans. Must divide the region size exactly.
/// </param>
/// <param name="SlotMargin">
/// Margin, in metres, between a slot's edge and a tree standing in it. Must be less than half of TreeSlotSize.
/// </param>
/// <param name="RoadClearance">
/// Minimum distance, in metres, between a tree and the centre of a road.
/// </param>
/// <param name="StreamClearance">
/// Minimum distance, in metres, between a tree and the centre of a stream. Handled like RoadClearance.
/// </param>
/// <param name="PadClearance">
/// Radius, in metres, of the open pad around a village centre; no tree is allowed closer to a
/// village-centre point than this.
/// </param>
/// <param name="ClearingFade">
/// Metres over which the transition from a clearing back to forest fades.
/// </param>
public sealed record TreeSlotRules(
	int TreeSlotSize,
	double SlotMargin,
	double RoadClearance,
	double StreamClearance,
	double PadClearance,
	double ClearingFade)
{
	/// <summary>
	/// Integer division. A TreeSlotSize of 8 gives 8 slots per edge, so 64 slots per region. The
	/// result is exact because Read rejects any size that does not divide 64.
	/// </summary>
	public int SlotsPerRegionEdge { get { return RegionCoord.SizeInMetres / TreeSlotSize; } }

	public static TreeSlotRules Read(DataObject data)
	{
		var rules = new TreeSlotRules(
			data.GetInt("tree_slot_size", 1, RegionCoord.SizeInMetres),
			data.GetDouble("slot_margin", 0, 32),
			data.GetDouble("road_clearance", 0, 50),
			data.GetDouble("stream_clearance", 0, 50),
			data.GetDouble("pad_clearance", 0, 50),
			data.GetDouble("clearing_fade", 0, 200));

		// The range bound alone would admit a size such as 12, which leaves 64 % 12 = 4 metres
		// over. Only 1, 2, 4, 8, 16, 32 and 64 pass this check.
		if (RegionCoord.SizeInMetres % rules.TreeSlotSize != 0)
			throw data.Error("tree_slot_size", "must divide the region size (64 m) exactly");
		// The margin sits on both sides of a slot, so twice the margin must stay below the size.
		// With a size of 4, a margin of 1.5 leaves 1 metre of room, and a margin of 2 is rejected.
		if (rules.SlotMargin * 2 >= rules.TreeSlotSize)
			throw data.Error("slot_margin", "must be less than half of tree_slot_size");

		return rules;
	}
}
