/*
 * Reads one species entry of the felling data, checking each number against the bounds passed to
 * its getter.
 */
using System;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Trees.Definitions;

/// <summary>
/// One tree species' entry in felling.json: how tough it is to cut through and what it gives back when it comes down.
/// </summary>
public sealed record SpeciesFellingDefinition(
	/// <summary>The species this entry describes, by the generator's own identifier.</summary>
	TreeSpeciesId Species,
	/// <summary>How much toughness a trunk has per metre of radius.</summary>
	double ToughnessPerTrunkRadius,
	/// <summary>Metres of trunk that one log stands for.</summary>
	double LogLength,
	/// <summary>The most logs one felling yields.</summary>
	int MaxLogs,
	/// <summary>Branch items yielded per metre of canopy radius.</summary>
	double BranchesPerCanopyRadius,
	/// <summary>The most branch items one felling yields.</summary>
	int MaxBranches)
{
	/// <summary>
	/// Builds an entry from its object inside the species array.
	/// </summary>
	public static SpeciesFellingDefinition Read(DataObject data)
	{
		ArgumentNullException.ThrowIfNull(data);

		// Bounds differ per field: max_logs has a lower bound of 1, while max_branches and
		// branches_per_canopy_radius start at 0. A species may therefore yield no branches, but
		// its log cap is at least one. Duplicates across entries are caught by
		// FellingDefinition.Read, not here.
		return new SpeciesFellingDefinition(
			Species: new TreeSpeciesId(data.GetString("species")),
			ToughnessPerTrunkRadius: data.GetDouble("toughness_per_trunk_radius", 0.1, 10_000.0),
			LogLength: data.GetDouble("log_length", 0.5, 50.0),
			MaxLogs: data.GetInt("max_logs", 1, 50),
			BranchesPerCanopyRadius: data.GetDouble("branches_per_canopy_radius", 0.0, 100.0),
			MaxBranches: data.GetInt("max_branches", 0, 100));
	}
}
