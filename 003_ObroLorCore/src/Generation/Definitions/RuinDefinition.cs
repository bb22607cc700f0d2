/*
 * Describes a ruin room's size in wall blocks, the chances that shape its floor and walls, and the
 * part names for the floor, a whole wall, a broken wall and the chest. Read takes the part names
 * from a nested object, reads the numbers within their limits, then rejects wall chances that
 * overlap.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// A ruin is a small hand-laid shape: a rectangular room, its floor and
/// walls, and a chest in whatever walling survived.
///
/// <paramref name="CellsX"/> and <paramref name="CellsZ"/> are measured in
/// wall blocks, not metres.
///
/// <paramref name="ChestWallGap"/> is the share of a wall's blocks withheld
/// from the random roll.
/// </summary>
public sealed record RuinDefinition(
	string Id,
	int CellsX,
	int CellsZ,
	double FloorChance,
	double MissingWallChance,
	double BrokenWallChance,
	double ChestWallGap,
	string Floor,
	string Wall,
	string BrokenWall,
	string Chest)
{
	/// <summary>
	/// Relative to the current working directory.
	/// </summary>
	public const string FilePath = "settlements/ruin.json";

	public static RuinDefinition Read(DataObject data)
	{
		// The four part names sit together under "parts" and come back as a tuple, so they can be
		// passed straight into the constructor below.
		var parts = data.GetObject("parts", parts => (
			Floor:   parts.GetString("floor"),
			Wall:    parts.GetString("wall"),
			Broken:  parts.GetString("broken_wall"),
			Chest:   parts.GetString("chest")));

		// These arguments are positional, so their order must match the record's parameters.
		// Swapping two of the double reads would swap their values with no error.
		var definition = new RuinDefinition(
			data.GetString("id"),
			data.GetInt("cells_x", 3, 8),
			data.GetInt("cells_z", 3, 8),
			data.GetDouble("floor_chance", 0, 1),
			data.GetDouble("missing_wall_chance", 0, 1),
			data.GetDouble("broken_wall_chance", 0, 1),
			data.GetDouble("chest_wall_gap", 0, 1),
			parts.Floor,
			parts.Wall,
			parts.Broken,
			parts.Chest);

		// the two chances carve one draw into three outcomes, and a wall that
		// was not missing and not broken is standing at full height - add past
		// one and there is nothing left for a wall to be.
		if (definition.MissingWallChance + definition.BrokenWallChance > 1)
			throw data.Error("broken_wall_chance",
				"missing_wall_chance and broken_wall_chance must not add up to more than 1");

		// For example, a missing chance of 0.3 and a broken chance of 0.5 pass and leave 0.2 for
		// standing walls, but 0.6 and 0.5 would have thrown above.
		return definition;
	}
}
