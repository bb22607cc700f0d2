/*
 * Reads a biome's data object into a record of trees, low plants, forage, ground, palette swaps
 * and wet ground, each read by its own type's Read method.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// A biome as read from its data file.
/// </summary>
public sealed record BiomeDefinition(
	string Id,
	BiomeTrees Trees,
	BiomeLowPlants LowPlants,
	BiomeForage Forage,
	BiomeGround Ground,
	IReadOnlyList<PaletteSwap> Palette,
	BiomeWetGround WetGround)
{
	/// <summary>
	/// Maps an id to its data path, so "forest" gives biomes/forest.json.
	/// </summary>
	public static string FilePathOf(string id) => $"biomes/{id}.json";

	/// <summary>
	/// wet_ground is optional, and when it is absent the biome gets None, with no pools or mud.
	/// </summary>
	public static BiomeDefinition Read(DataObject data) => new(
		data.GetString("id"),
		data.GetObject("trees", BiomeTrees.Read),
		data.GetObject("low_plants", BiomeLowPlants.Read),
		data.GetObject("forage", BiomeForage.Read),
		data.GetObject("ground", BiomeGround.Read),
		data.GetObjectArray("palette", PaletteSwap.Read, 0),
		data.Has("wet_ground") ? data.GetObject("wet_ground", BiomeWetGround.Read) : BiomeWetGround.None);
}

public sealed record BiomeWetGround(double Pools, double Mud)
{
	public static BiomeWetGround Read(DataObject data) => new(
		data.GetDouble("pools", 0, 1),
		data.GetDouble("mud", 0, 1));

	/// <summary>No pools and no mud.</summary>
	public static BiomeWetGround None { get; } = new(0, 0);
}
