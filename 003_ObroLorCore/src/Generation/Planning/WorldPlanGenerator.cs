/*
 * Decides the whole slice before any terrain is built: the stream, the road, fords where they
 * cross, the sites and the spawn.
 */
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Planning;

/// <summary>Builds a <see cref="WorldPlan"/> over the coarse grid of the home relief.</summary>
internal static class WorldPlanGenerator
{
    /// <summary>Plans the slice from its relief and the coarse grid sampled from it.</summary>
    public static WorldPlan Generate(GenerationContext context, NaturalTerrain terrain, CoarseGrid grid)
    {
        throw new NotImplementedException();
    }

    /// <summary>The unit direction of the road through the village.</summary>
    public static (double X, double Z) StreetAxis(PlannedSite village, PlannedPath road)
    {
        throw new NotImplementedException();
    }
}
