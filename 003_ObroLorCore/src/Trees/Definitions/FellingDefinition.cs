/*
 * Holds the felling settings read from the data file and looks up one species' entry among them.
 * Read pulls each field within its allowed bounds and reads every species entry through
 * SpeciesFellingDefinition.Read. It then rejects the whole file if two entries share a species, so
 * Find on a definition built by Read has at most one match.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Items;

namespace ObroLor.Core.Trees.Definitions;

/// <summary>
/// What striking a trunk down gives back, and the per-species settings for it.
/// </summary>
public sealed record FellingDefinition(
	/// <summary>The least toughness a felling works with.</summary>
	double MinimumToughness,
	/// <summary>The item a felled trunk yields as logs.</summary>
	ItemDefinitionId LogItem,
	/// <summary>The item the canopy yields as branches.</summary>
	ItemDefinitionId BranchItem,
	/// <summary>How far apart the logs are cut, in metres.</summary>
	double LogSpacing,
	/// <summary>How far the branches scatter, in metres.</summary>
	double BranchScatter,
	/// <summary>One entry per species.</summary>
	IReadOnlyList<SpeciesFellingDefinition> Species)
{
	/// <summary>The data file this definition is read from.</summary>
	public const string FilePath = "vegetation/felling.json";

	/// <summary>
	/// The first of the species' entries that names <paramref name="species"/>, or <see langword="null"/> when there is none.
	/// </summary>
	public SpeciesFellingDefinition? Find(TreeSpeciesId species)
	{
		// Linear scan in list order; an empty list or an unknown species falls through to null.
		foreach (SpeciesFellingDefinition candidate in Species)
		{
			if (candidate.Species == species)
			{
				return candidate;
			}
		}

		return null;
	}

	/// <summary>
	/// Builds a definition from its data file, validating as it goes: a value out of range or two entries for one species
	/// is an error.
	/// </summary>
	public static FellingDefinition Read(DataObject data)
	{
		ArgumentNullException.ThrowIfNull(data);

		FellingDefinition definition = new(
			MinimumToughness: data.GetDouble("minimum_toughness", 0.1, 10_000.0),
			LogItem: new ItemDefinitionId(data.GetString("log_item")),
			BranchItem: new ItemDefinitionId(data.GetString("branch_item")),
			LogSpacing: data.GetDouble("log_spacing", 0.1, 10.0),
			BranchScatter: data.GetDouble("branch_scatter", 0.0, 10.0),
			Species: data.GetObjectArray("species", SpeciesFellingDefinition.Read, 1));

		// Each entry is compared with every earlier one, so the error names the later of the two;
		// with oak, pine, oak it is reported at species[2].
		for (int index = 0; index < definition.Species.Count; index++)
		{
			for (int earlier = 0; earlier < index; earlier++)
			{
				if (definition.Species[earlier].Species == definition.Species[index].Species)
				{
					// The error is thrown rather than returned, so Read never hands back a
					// definition with duplicate species.
					throw data.Error($"species[{index}].species", $"duplicate species \"{definition.Species[index].Species}\"");
				}
			}
		}

		return definition;
	}
}
