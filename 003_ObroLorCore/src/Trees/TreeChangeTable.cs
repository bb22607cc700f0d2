/*
 * What chopping has done to generated trees: per tree, the accrued progress, the blows landed,
 * whether it has fallen and which way. Trees nobody has struck have no row. Rows are kept sorted
 * by tree id, so saves, digests and region views enumerate the same way every run.
 */
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Trees;

/// <summary>One tree's chopping state.</summary>
/// <param name="Tree">The generated tree.</param>
/// <param name="Progress">Chop power accrued against its toughness.</param>
/// <param name="Hits">Blows that landed on it.</param>
/// <param name="Felled">True once progress met its toughness.</param>
/// <param name="FallDirection">The unit direction it fell, zero while standing.</param>
public readonly record struct TreeChange(TreeId Tree, double Progress, int Hits, bool Felled, PlanarVector FallDirection);

/// <summary>Every tree that has been struck, sorted by tree id.</summary>
public sealed class TreeChangeTable
{
	private readonly SortedDictionary<TreeId, TreeChange> _changes = new();

	public int Count => _changes.Count;

	/// <summary>Every change, ascending by tree id.</summary>
	public IEnumerable<TreeChange> All => _changes.Values;

	/// <summary>The changes to trees of one region, ascending by slot.</summary>
	public IEnumerable<TreeChange> InRegion(RegionCoord region)
	{
		foreach (var change in _changes.Values)
		{
			int order = change.Tree.Region.CompareTo(region);
			if (order > 0)
			{
				yield break;
			}

			if (order == 0)
			{
				yield return change;
			}
		}
	}

	public bool IsFelled(TreeId tree) => _changes.TryGetValue(tree, out var change) && change.Felled;

	public bool TryGet(TreeId tree, out TreeChange change) => _changes.TryGetValue(tree, out change);

	/// <summary>Stores (or replaces) a tree's change.</summary>
	public void Set(TreeChange change) => _changes[change.Tree] = change;
}
