using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// The terrain a movement test reads: the height field, water, and the trunks, footprints and
/// faces that stand in a body's way.
/// </summary>
/// <remarks>
/// Coordinates passed to the terrain are local to the <see cref="Origin"/> region's frame.
/// </remarks>
public interface IMovementTerrain
{
    /// <summary>The region whose local frame the coordinates passed to this terrain belong to.</summary>
    RegionCoord Origin { get; }

    /// <summary>The ground height at a local position.</summary>
    double HeightAt(double x, double z);

    /// <summary>Whether the ground at a local position is wadeable.</summary>
    bool IsWadeable(double x, double z);

    /// <summary>
    /// How deep the water stands at a local position, in metres; 0 where there is none, which is
    /// everywhere on a terrain without water.
    /// </summary>
    double WaterDepth(double x, double z) => 0;

    /// <summary>The height of the water's surface there; on dry land, and on a terrain without
    /// water, the ground height.</summary>
    double WaterLevel(double x, double z) => HeightAt(x, z);

    /// <summary>The deepest water a body wades through, in metres.</summary>
    double WadingDepth => 0.5;

    /// <summary>Whether the ground there is mud; a terrain without mud answers no.</summary>
    bool IsMud(double x, double z) => false;

    /// <summary>The water's flow velocity at a local position, metres a second; a terrain without
    /// water has none.</summary>
    (double FlowX, double FlowZ) Current(double x, double z) => (0, 0);

    /// <summary>
    /// Fills <paramref name="results"/> with every climbable face within
    /// <paramref name="range"/> of the point, and answers how many.
    /// </summary>
    /// <remarks>
    /// A terrain with no climbable faces need not override this.
    /// </remarks>
    int QueryEdges(double x, double z, double range, Span<EdgeSegment> results) => 0;

    /// <summary>
    /// Fills <paramref name="results"/> with every tree trunk whose circle reaches
    /// <paramref name="range"/> of the point, and answers how many.
    /// </summary>
    int QueryTrunks(double x, double z, double range, Span<TrunkCircle> results);

    /// <summary>
    /// Fills <paramref name="results"/> with every footprint of an obstacle — a tower's skirt, a
    /// building's walls — whose circle reaches <paramref name="range"/> of the point, and answers how
    /// many.
    /// </summary>
    int QueryObstacles(double x, double z, double range, Span<StructureObstacle> results);
}
