/*
 * The numbers of felling, from the felling data: how much chop power a tree takes, and the wood it
 * gives when it comes down. Logs lie one by one along the fall, LogSpacing apart; branches are
 * scattered around where the crown lands. Scatter is drawn from the world seed, the tree's id and
 * the FellingScatter channel, so the same tree always drops the same way.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Items;
using ObroLor.Core.Simulation;
using ObroLor.Core.Trees.Definitions;

namespace ObroLor.Core.Trees;

/// <summary>How tough a tree is, and what it drops when felled.</summary>
public static class TreeFelling
{
	/// <summary>
	/// The chop power a tree takes to fell: its species' toughness per metre of trunk radius times its
	/// trunk radius, never below the minimum toughness. A species without an entry takes the minimum.
	/// </summary>
	public static double Toughness(TreeRecord tree, FellingDefinition felling)
	{
		ArgumentNullException.ThrowIfNull(felling);
		var species = felling.Find(tree.Species);
		double toughness = species is null ? 0d : species.ToughnessPerTrunkRadius * tree.TrunkRadius;
		return Math.Max(felling.MinimumToughness, toughness);
	}

	/// <summary>
	/// The wood a felled tree leaves, with where each stack lies (in the same frame as
	/// <paramref name="trunkX"/>, <paramref name="trunkZ"/>): one log per <c>LogLength</c> metres
	/// of its height (at least one, at most <c>MaxLogs</c>) laid along <paramref name="fallDirection"/>,
	/// and <c>BranchesPerCanopyRadius</c> branches per metre of canopy radius (at most
	/// <c>MaxBranches</c>) within <c>BranchScatter</c> of where the crown lands.
	/// </summary>
	public static IEnumerable<(ItemStack Stack, double X, double Z)> Drops(TreeRecord tree, double trunkX, double trunkZ,
		PlanarVector fallDirection, ulong seed, FellingDefinition felling)
	{
		ArgumentNullException.ThrowIfNull(felling);
		var species = felling.Find(tree.Species);
		if (species is null)
		{
			yield break;
		}

		int logs = Math.Clamp((int)Math.Floor(tree.Height / species.LogLength), 1, species.MaxLogs);
		for (int i = 0; i < logs; i++)
		{
			double along = felling.LogSpacing * (i + 1);
			yield return (ItemStack.Stack(felling.LogItem, 1), trunkX + (fallDirection.X * along), trunkZ + (fallDirection.Z * along));
		}

		int branches = Math.Min(species.MaxBranches, (int)Math.Floor(species.BranchesPerCanopyRadius * tree.CanopyRadius));
		// The crown lands halfway between the canopy's base and the tree's top.
		double crown = (tree.CanopyBase + tree.Height) * 0.5;
		double crownX = trunkX + (fallDirection.X * crown);
		double crownZ = trunkZ + (fallDirection.Z * crown);
		long treeKey = (tree.Id.Region.X * 31) ^ tree.Id.Region.Z;
		for (int i = 0; i < branches; i++)
		{
			double angle = SeededHash.ToUnitDouble(SeededHash.Hash(seed, treeKey, tree.Id.Slot, i * 2L, SimulationHashChannels.FellingScatter)) * Math.Tau;
			double radius = felling.BranchScatter * Math.Sqrt(SeededHash.ToUnitDouble(
				SeededHash.Hash(seed, treeKey, tree.Id.Slot, (i * 2L) + 1, SimulationHashChannels.FellingScatter)));
			yield return (ItemStack.Stack(felling.BranchItem, 1), crownX + (Math.Cos(angle) * radius), crownZ + (Math.Sin(angle) * radius));
		}
	}
}
