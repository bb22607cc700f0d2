/*
 * Turns data objects into biome entries, the sea rule and elevation bands of temperature and
 * rainfall cells. Each Read pulls named fields and bounds the numbers to fixed ranges. When an
 * optional key is absent, Read maps it to null or to the value of another field. ClimateRow passes
 * ClimateCell.Read to GetObjectArray, so every cell of a band is built by the same method.
 */
using ObroLor.Core;
using ObroLor.Core.Data;
using ObroLor.Core.Generation;
using System.Collections.Generic;
using System.Text;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// One biome the map can be made of, with the climate it belongs to.
/// </summary>
/// <param name="Fallback">
/// Another biome to take this one as, for cells where this biome itself turns out to be unavailable.
/// Null where there is no such fallback.
/// </param>
public sealed record BiomeEntry(
	string Id,
	string Name,
	BiomeClimate Climate,
	string? Fallback)
{
	/// <summary>
	/// An absent fallback key gives null rather than an error. A present one is read as a plain
	/// string.
	/// </summary>
	public static BiomeEntry Read(DataObject data)
	{
		return new BiomeEntry(
			data.GetString("id"),
			data.GetString("name"),
			data.GetEnum<BiomeClimate>("climate"),
			data.Has("fallback") ? data.GetString("fallback") : null);
	}
}

/// <param name="FrozenBelow">
/// Temperature, in degrees Celsius, below which a submerged cell picks <paramref name="Frozen"/> instead of
/// <paramref name="Biome"/>.
/// </param>
public sealed record SeaRule(string Biome, string Frozen, double FrozenBelow)
{
	public static SeaRule Read(DataObject data)
	{
		// frozen_below is limited to -60..60 degrees.
		return new SeaRule(
			data.GetString("biome"),
			data.GetString("frozen"),
			data.GetDouble("frozen_below", -60, 60));
	}
}

/// <param name="Below">
/// Upper bound on elevation for this band; null where the band has no such bound.
/// </param>
/// <param name="Mountain">
/// Biome on slopes steep enough to read as cliff.
/// </param>
/// <param name="Cells">
/// Biome per Temperature × Rainfall cell of this band.
/// </param>
public sealed record ClimateRow(double? Below, string Mountain, IReadOnlyList<ClimateCell> Cells)
{
	public static ClimateRow Read(DataObject data)
	{
		// A band's bound is checked against -100..100, while a cell's bound is checked against
		// 0..1. When the below key is absent, the band has no upper bound.
		return new ClimateRow(
			data.Has("below") ? data.GetDouble("below", -100, 100) : null,
			data.GetString("mountain"),
			data.GetObjectArray("cells", ClimateCell.Read, 1));
	}
}

/// <param name="Below">
/// Upper bound on temperature/rainfall for this cell, on a 0..1 scale; null where the cell has no such bound.
/// </param>
/// <param name="Biome">Main biome of this cell.</param>
/// <param name="Upland">
/// Biome a chosen slope in this cell takes instead of <paramref name="Biome"/>; defaults to <paramref name="Biome"/>.
/// </param>
/// <param name="Wet">
/// Biome in this cell when the settlement is wet; defaults to <paramref name="Biome"/>.
/// </param>
/// <param name="UplandWet">
/// Biome on a chosen slope in this cell when the settlement is wet; defaults to <paramref name="Wet"/>.
/// </param>
public sealed record ClimateCell(double? Below, string Biome, string Upland, string Wet, string UplandWet)
{
	public static ClimateCell Read(DataObject data)
	{
		// biome is the only required name in a cell, and every optional name defaults back to it,
		// directly or through wet.
		var biome = data.GetString("biome");
		// wet is resolved first because upland_wet falls back to wet and not to biome. For
		// example, if only biome x and upland y are given, Wet and UplandWet are both x, while
		// Upland is y.
		var wet = data.Has("wet") ? data.GetString("wet") : biome;
		return new ClimateCell(
			data.Has("below") ? data.GetDouble("below", 0, 1) : null,
			biome,
			data.Has("upland") ? data.GetString("upland") : biome,
			wet,
			data.Has("upland_wet") ? data.GetString("upland_wet") : wet);
	}
}
