/*
 * The reach half of the home checker: every reach biome must stand within its distance of the home
 * tile, on ground the walk reaches.
 */
namespace ObroLor.Core.Generation.Climate;

public sealed partial record HomePlacement
{
    private sealed partial class Checker
    {
        /// <summary>True when every reach biome occurs within its distance, on a square the walk reaches.</summary>
        private bool HasReach(double originX, double centreX, double centreZ, CoarseWalk walk)
        {
            throw new NotImplementedException();
        }
    }
}
