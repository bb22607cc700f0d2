/*
 * The reach half of the home checker. It mirrors HasNorth over the rules' Reach entries: each
 * reach biome must be dominant somewhere along one of the north lines within its distance, sampled
 * every ReachStep. A reach biome may be ground the walk never enters (a range's flank), so the
 * sample only needs the walk to stand within one walk step of it (ReachesFoot).
 */
namespace ObroLor.Core.Generation.Climate;

public sealed partial record HomePlacement
{
    private sealed partial class Checker
    {
        /// <summary>True when every reach biome occurs along some north line within its distance, at the walk's foot.</summary>
        private bool HasReach(double originX, double centreX, double centreZ, CoarseWalk walk)
        {
            Span<double> weights = stackalloc double[_biomes.Count];

            foreach (NorthBiome entry in _rules.Reach)
            {
                // An unknown name resolves to -1, which no sample matches, so the entry fails.
                int biome = _biomes.IndexOf(entry.Biome);
                bool found = false;
                foreach (double offset in _rules.NorthLines)
                {
                    for (double depth = _rules.ReachStep; depth <= entry.Within + 1e-9 && !found; depth += _rules.ReachStep)
                    {
                        found = ReachesFoot(walk, centreX + offset, centreZ - depth) && DominantAt(originX, centreX + offset, centreZ - depth, weights) == biome;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
