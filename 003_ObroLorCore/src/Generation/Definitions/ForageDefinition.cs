/*
 * Reads a region's forage rules as three nested objects, one each for branches, bank flint and
 * ground flint. Each nested record has its own Read, which ForageDefinition.Read hands to
 * GetObject. The flint reader adds cross-field checks on top of the per-value ranges.
 * CellsPerRegionEdge is derived from the checked cell size against a 64 m region edge.
 */
using System;
using ObroLor.Core.Data;
using ObroLor.Core.Items;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// Where a region's forage comes from: branches under trees and flint on
/// exposed banks.
/// </summary>
/// <param name="Branches">
/// What a tree holds on the ground around it.
/// </param>
/// <param name="Flint">Where flint can be found.</param>
/// <param name="GroundFlint">
/// Loose flint picked up off the ground.
/// </param>
public sealed record ForageDefinition(
	BranchForageRules Branches,
	FlintForageRules Flint,
	GroundFlintRules GroundFlint)
{
	/// <summary>Where this is read from.</summary>
	public const string FilePath = "generation/forage.json";

	/// <summary>
	/// Reads the forage rules.
	/// </summary>
	public static ForageDefinition Read(DataObject data)
	{
		// A null object is refused here, before any of the nested readers run.
		ArgumentNullException.ThrowIfNull(data);
		// Each nested record is built by its own reader from the object under its key.
		return new ForageDefinition(
			data.GetObject("branches", BranchForageRules.Read),
			data.GetObject("flint", FlintForageRules.Read),
			data.GetObject("ground_flint", GroundFlintRules.Read));
	}
}

/// <summary>
/// What a tree lets go.
/// </summary>
/// <param name="Item">The item that drops.</param>
/// <param name="DrawsPerTree">
/// How many draws are made per tree.
/// </param>
/// <param name="TrunkGap">
/// How close to a trunk a draw may land.
/// </param>
/// <param name="CanopyReach">How far a draw may reach under the canopy.</param>
public sealed record BranchForageRules(
	ItemDefinitionId Item,
	int DrawsPerTree,
	double TrunkGap,
	double CanopyReach)
{
	/// <summary>
	/// Reads the branch rules, range-checking each value.
	/// </summary>
	public static BranchForageRules Read(DataObject data) => new(
		new ItemDefinitionId(data.GetString("item")),
		data.GetInt("draws_per_tree", 0, 4),
		data.GetDouble("trunk_gap", 0, 10),
		data.GetDouble("canopy_reach", 0, 2));
}

/// <summary>
/// What an exposed bank lets go.
/// </summary>
/// <param name="Item">The item a flint-bearing cell carries.</param>
/// <param name="CellSize">
/// The grid the region is broken up into, in metres. It must divide the
/// region's edge exactly, so every cell is the same size.
/// </param>
/// <param name="Chance">
/// The share of cells that carry flint, 0..1.
/// </param>
/// <param name="BankMin">
/// The lowest height a flint cell may sit at, in metres.
/// </param>
/// <param name="BankMax">The highest a flint cell may sit at, in metres.</param>
public sealed record FlintForageRules(
	ItemDefinitionId Item,
	int CellSize,
	double Chance,
	double BankMin,
	double BankMax)
{
	/// <summary>How many cells run along one edge of a region.</summary>
	public int CellsPerRegionEdge => RegionCoord.SizeInMetres / CellSize;

	/// <summary>
	/// Reads the flint rules, refusing a cell size that does not divide the
	/// region and a height band that is upside down.
	/// </summary>
	public static FlintForageRules Read(DataObject data)
	{
		// Each value is first range-checked on its own; the checks below compare values against
		// each other and against the region edge.
		FlintForageRules rules = new(
			new ItemDefinitionId(data.GetString("item")),
			data.GetInt("cell_size", 1, RegionCoord.SizeInMetres),
			data.GetDouble("chance", 0, 1),
			data.GetDouble("bank_min", 0, 50),
			data.GetDouble("bank_max", 0, 50));

		// The cell size is already held to 1..64, so this never divides by zero. A size of 8
		// passes and gives 8 cells per edge, while 10 leaves 64 % 10 = 4 and is refused.
		if (RegionCoord.SizeInMetres % rules.CellSize != 0)
		{
			// The error is raised against the cell_size key.
			throw data.Error("cell_size", $"must divide the region size ({RegionCoord.SizeInMetres} m) exactly");
		}

		// Equal bounds are accepted and leave a single height at which flint may sit.
		if (rules.BankMax < rules.BankMin)
		{
			// The error names bank_max even though either bound may be the misread one.
			throw data.Error("bank_max", "must not be less than bank_min");
		}

		// The record is returned only after both checks pass.
		return rules;
	}
}
