/*
 * Reads the water settings into immutable records: WaterDefinition.Read takes a wading depth and
 * hands each nested object to its own Read method through GetObject, and every number is read with
 * an explicit lower and upper bound. One cross-field test runs only after all parts are built.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Data;



/// <summary>hydrology public API.</summary>
public sealed record WaterDefinition(
	double WadingDepth,
	RiverRules Rivers,
	LakeRules Lakes,
	FordRules Fords,
	SeaRules Sea
) {
	public const string FilePath = "world/water.json";

	public static WaterDefinition Read(DataObject data) {
		// The whole record is built first because the ford test reads Fords.Depth from it, so any
		// failure from the nested reads comes before that test is reached.
		var definition = new WaterDefinition(
			data.GetDouble("wading_depth", 0.05, 2),
			data.GetObject("rivers", RiverRules.Read),
			data.GetObject("lakes", LakeRules.Read),
			data.GetObject("fords", FordRules.Read),
			data.GetObject("sea", SeaRules.Read)
		);
		// The comparison is inclusive: with wading_depth 0.5, a ford depth of 0.5 is rejected
		// while 0.49 passes.
		if (definition.Fords.Depth >= definition.WadingDepth) {
			// The error names the ford field, not wading_depth, although either value could be
			// changed to satisfy the test.
			throw data.Error("fords.depth", "must be shallower than wading_depth");
		}
		return definition;
	}
}

/// <summary>rules for where rivers start and how they flow, widen, deepen and meander.</summary>
public sealed record RiverRules(
	int TileCells,
	int TileMargin,
	double SourceChance,
	double SourceMinHeight,
	double SourceMinMoisture,
	int LengthCap,
	double HalfWidth,
	double HalfWidthPerSource,
	double MaxHalfWidth,
	double Depth,
	double DepthPerSource,
	double MaxDepth,
	double Flow,
	double FlowPerSource,
	double MaxFlow,
	double Carve,
	double MinDrop,
	double BankHeight,
	BankDefinition Bank,
	NoiseDefinition Meander,
	double MeanderDistance,
	int SamplesPerCell
) {
	/// <summary>
	/// Receives the "rivers" object, because WaterDefinition.Read passes this method to GetObject.
	/// </summary>
	public static RiverRules Read(DataObject data) {
		// Arguments bind by position, so their order must match the record's parameters; swapping
		// two double lines, such as depth and max_depth, would still compile.
		return new RiverRules(
			data.GetInt("tile_cells", 4, 1024),
			data.GetInt("tile_margin", 2, 16),
			data.GetDouble("source_chance", 0, 1),
			data.GetDouble("source_min_height", 0, 5000),
			data.GetDouble("source_min_moisture", 0, 1),
			data.GetInt("length_cap", 1, 8192),
			data.GetDouble("half_width", 0.1, 100),
			data.GetDouble("half_width_per_source", 0, 100),
			data.GetDouble("max_half_width", 0.1, 500),
			data.GetDouble("depth", 0.1, 50),
			data.GetDouble("depth_per_source", 0, 50),
			data.GetDouble("max_depth", 0.1, 100),
			data.GetDouble("flow", 0, 10),
			data.GetDouble("flow_per_source", 0, 10),
			data.GetDouble("max_flow", 0, 20),
			data.GetDouble("carve", 0, 100),
			data.GetDouble("min_drop", 0, 0.1),
			data.GetDouble("bank_height", 0, 10),
			data.GetObject("bank", BankDefinition.Read),
			data.GetObject("meander", NoiseDefinition.Read),
			data.GetDouble("meander_distance", 0, 1000),
			data.GetInt("samples_per_cell", 2, 256)
		);
	}
}

/// <summary>a body of standing fresh water.</summary>
public sealed record LakeRules(
	int MaxPoints,
	int MaxRadius,
	double MinDepth,
	double ShoreLift,
	double ShoreWidth
) {
	public static LakeRules Read(DataObject data) {
		// Positional like the river reader; shore_width must be at least 1, while min_depth and
		// shore_lift may be 0.
		return new LakeRules(
			data.GetInt("max_points", 1, 65536),
			data.GetInt("max_radius", 1, 256),
			data.GetDouble("min_depth", 0, 100),
			data.GetDouble("shore_lift", 0, 10),
			data.GetDouble("shore_width", 1, 1000)
		);
	}
}
