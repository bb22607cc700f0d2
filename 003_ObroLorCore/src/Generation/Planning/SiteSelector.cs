/*
 * Picks one coarse-grid node for a site by running the caller's scorer over every node. It tries
 * strict rules first, then each relaxation step in order, and stops at the first pass where any
 * node scores. Lower scores win and a null score rules the node out. If every pass fails,
 * lastResort picks the node with the highest value instead. Either kind of fallback adds a note.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Planning;

// Shared selection loop for the sites the stream does not already provide.
//
// Tried strict first and each relaxation step by turn: relax one thing at a time and say so, rather
// than failing the world or silently placing something it cannot live with.
internal static class SiteSelector
{
    public delegate double? Scorer(int node, RelaxationStep step);

    public static int Select(
        CoarseGrid grid,
        string feature,
        IReadOnlyList<RelaxationStep> relaxation,
        Scorer score,
        Func<int, double> lastResort,
        List<PlanNote> notes)
    {
        for (int pass = 0; pass <= relaxation.Count; pass++)
        {
            // Pass 0 uses Strict and pass p uses relaxation[p-1], so three relaxation steps give
            // four passes in all.
            RelaxationStep step = pass == 0 ? RelaxationStep.Strict : relaxation[pass - 1];
            int best = -1;
            double bestScore = double.MaxValue;
            for (int i = 0; i < grid.Count; i++)
            {
                double? value = score(i, step);
                // The strict comparison keeps the lowest-index node on a tie.
                if (value is null || value.Value >= bestScore) continue;
                best = i;
                bestScore = value.Value;
            }

            if (best >= 0)
            {
                if (pass > 0)
                {
                    notes.Add(new PlanNote(feature,
                        $"strict placement rules found no site; used relaxation step {pass} of {relaxation.Count}"));
                }
                return best;
            }
        }

        // No relaxation step produced anything. Rather than fail, take the site that came closest to
        // being valid, and say so: the note is the only record of why a site ended up somewhere
        // unexpected.
        int fallback = 0;
        double fallbackScore = double.MinValue;
        for (int i = 0; i < grid.Count; i++)
        {
            double value = lastResort(i);
            // The first node wins ties here as well. With an empty grid no node is visited and
            // node 0 is still returned with the note.
            if (value <= fallbackScore) continue;
            fallback = i;
            fallbackScore = value;
        }

        notes.Add(new PlanNote(feature, "no relaxation step found a site; placed at the best remaining location"));
        return fallback;
    }

    // Fixed jitter, keyed on world grid position, so it is the same whatever order the work ran in.
    public static double Jitter(ulong seed, CoarseGrid grid, int node, long feature)
    {
        return SeededHash.ToUnitDouble(SeededHash.Hash(seed, grid.I(node), grid.J(node), feature, HashChannels.SiteTieBreak));
    }
}
