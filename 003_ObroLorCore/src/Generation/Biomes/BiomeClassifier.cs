/*
 * Turns one point's climate and ground readings into a weight per biome. The constructor resolves
 * every biome named in the table to an index once. Classify then splits a total weight of one
 * between sea and land, and splits land into temperature rows. It takes each row's mountain share,
 * splits the rest into moisture cells, and divides each cell four ways by upland and wetness.
 * Every split uses the same smooth Above step, shifted by the caller's wobble, so adjacent biomes
 * blend.
 */
namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// Turns climate and ground samples into biome weights, following the biome table.
/// </summary>
public sealed class BiomeClassifier
{
	private readonly BiomeSet _biomes;
	private readonly Climate.ClimateDefinition _climate;

	/// <summary>
	/// Jagged arrays indexed by row, then cell, parallel to the table's rows and their cells, one
	/// array per cell variant.
	/// </summary>
	private readonly int[][] _cellBiome;
	private readonly int[][] _cellUpland;
	private readonly int[][] _cellWet;
	private readonly int[][] _cellUplandWet;
	/// <summary>
	/// Mountain biome index for each temperature row.
	/// </summary>
	private readonly int[] _rowMountain;
	private readonly int _sea;
	private readonly int _frozenSea;

	/// <summary>Biome ids are resolved to indices here, once, so <c>Classify</c> never looks them up per fragment.</summary>
	public BiomeClassifier(BiomeSet biomes, Climate.ClimateDefinition climate)
	{
		ArgumentNullException.ThrowIfNull(biomes);
		ArgumentNullException.ThrowIfNull(climate);
		_biomes = biomes;
		_climate = climate;

		var table = biomes.Table;
		_rowMountain = new int[table.Rows.Count];
		_cellBiome = new int[table.Rows.Count][];
		_cellUpland = new int[table.Rows.Count][];
		_cellWet = new int[table.Rows.Count][];
		_cellUplandWet = new int[table.Rows.Count][];
		for (var i = 0; i < table.Rows.Count; i++)
		{
			var row = table.Rows[i];
			_rowMountain[i] = biomes.IndexOf(row.Mountain);
			_cellBiome[i] = new int[row.Cells.Count];
			_cellUpland[i] = new int[row.Cells.Count];
			_cellWet[i] = new int[row.Cells.Count];
			_cellUplandWet[i] = new int[row.Cells.Count];
			for (var j = 0; j < row.Cells.Count; j++)
			{
				_cellBiome[i][j] = biomes.IndexOf(row.Cells[j].Biome);
				_cellUpland[i][j] = biomes.IndexOf(row.Cells[j].Upland);
				_cellWet[i][j] = biomes.IndexOf(row.Cells[j].Wet);
				_cellUplandWet[i][j] = biomes.IndexOf(row.Cells[j].UplandWet);
			}
		}

		_sea = biomes.IndexOf(table.Sea.Biome);
		_frozenSea = biomes.IndexOf(table.Sea.Frozen);
	}

	public BiomeSet Biomes => _biomes;

	/// <summary>
	/// Fills the weight of every biome for one fragment. Each boundary is a smooth step over the
	/// table's blend width, so neighbouring biomes fade into each other instead of meeting at a hard edge.
	/// </summary>
	public void Classify(in Climate.ClimateSample sample, in GroundSample ground, double wobble, Span<double> weights)
	{
		// Weights are added with +=, so the span is cleared first, and several table entries may
		// name the same biome.
		if (weights.Length < _biomes.Count)
			throw new ArgumentException($"Needs {_biomes.Count} entries.", nameof(weights));
		weights.Clear();

		var table = _biomes.Table;
		var width = table.BlendWidth;

		var land = Above(sample.Continentalness, _climate.Continentalness.SeaLevel, sample.ContinentalnessSlope, wobble, width);
		// Sea gets 1 - land, split between frozen and open by how far temperature sits below the
		// frozen threshold.
		if (land < 1)
		{
			var frozen = 1 - Above(sample.Temperature, table.Sea.FrozenBelow, sample.TemperatureSlope, wobble, width);
			weights[_frozenSea] += (1 - land) * frozen;
			weights[_sea] += (1 - land) * (1 - frozen);
		}
		// A fully sea point has only its two sea weights set.
		if (land <= 0) return;

		var upland = Above(sample.Elevation, _climate.Elevation.UplandFrom, sample.ElevationSlope, wobble, width);
		var lowland = 1 - upland;

		var altitude = table.Altitude;
		// Height and tree line both vary, so the slope of their difference is the sum of both
		// slopes. Mountain needs the point to be above the tree line and above the alpine floor.
		var mountain = Above(ground.Height, ground.TreeLine, ground.HeightSlope + ground.TreeLineSlope, wobble, width)
			* Above(ground.Height, altitude.AlpineFloor, ground.HeightSlope, wobble, width);
		// Wetness is scaled by flatness, so steep ground gets little wet share.
		var wet = Above(ground.Wetness, table.Wetness.Threshold, ground.WetnessSlope, wobble, width) * GenMath.Clamp01(ground.Flatness);
		var dry = 1 - wet;

		var uncovered = 1.0;
		// Rows telescope: uncovered holds the share above the previous threshold, so a row gets
		// the share between the previous threshold and its own. Example: if Above gives 1 for row
		// 0's threshold and 0.5 for row 1's, row 0 gets 0, row 1 gets 0.5, and a last row with no
		// Below takes the remaining 0.5. With ascending thresholds and an open last row, the row
		// weights sum to land.
		for (var row = 0; row < table.Rows.Count; row++)
		{
			var climateRow = table.Rows[row];
			var below = climateRow.Below is { } b ? Above(sample.Temperature, b, sample.TemperatureSlope, wobble, width) : 0;
			var rowWeight = (uncovered - below) * land;
			uncovered = below;
			if (rowWeight <= 0) continue;

			weights[_rowMountain[row]] += rowWeight * mountain;
			// Only the non-mountain remainder is divided among the moisture cells.
			rowWeight *= 1 - mountain;

			var uncoveredCell = 1.0;
			for (var cell = 0; cell < climateRow.Cells.Count; cell++)
			{
				// Moisture cells telescope the same way inside the row.
				var moist = climateRow.Cells[cell].Below is { } m ? Above(sample.Moisture, m, sample.MoistureSlope, wobble, width) : 0;
				var cellWeight = (uncoveredCell - moist) * rowWeight;
				uncoveredCell = moist;
				if (cellWeight <= 0) continue;

				// The four products sum to cellWeight, since lowland plus upland is 1 and wet plus
				// dry is 1.
				weights[_cellBiome[row][cell]] += cellWeight * lowland * dry;
				weights[_cellWet[row][cell]] += cellWeight * lowland * wet;
				weights[_cellUpland[row][cell]] += cellWeight * upland * dry;
				weights[_cellUplandWet[row][cell]] += cellWeight * upland * wet;
			}
		}
	}

	/// <summary>Index of the heaviest weight; the first one wins a tie.</summary>
	public static int Dominant(ReadOnlySpan<double> weights)
	{
		// An empty span returns 0.
		var best = 0;
		for (var i = 1; i < weights.Length; i++)
			if (weights[i] > weights[best]) best = i;
		return best;
	}

	/// <summary>
	/// With zero wobble, the step's argument is 0.5 exactly at the threshold. Dividing the distance
	/// by slope scales it by the local rate of change, and width sets how wide the blend band is.
	/// </summary>
	private static double Above(double value, double threshold, double slope, double wobble, double width) =>
		GenMath.SmoothStep((((value - threshold) / slope) + wobble) / width + .5);
}
