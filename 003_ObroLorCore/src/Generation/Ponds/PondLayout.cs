/*
 * Describes a pond as a record of its centre, several radii measured outwards from that centre,
 * one flat water level and the obstacles inside it. The derived members read only these stored
 * values. OuterRadius adds BankWidth to MaxShoreRadius, so a shore ending at 8 m with a 2 m bank
 * gives 10 m. InDeepWater uses a strict comparison, so a point exactly DeepRadius from the centre
 * is not deep. DepthOver subtracts the ground height from the one water level: with WaterLevel
 * 12.5, ground at 11.0 gives 1.5 m and ground at 13.0 gives 0. Record equality compares Obstacles
 * by list reference, not by its items.
 */
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Ponds;

/// <summary>
/// A pond, held by the settlement plan as one of its members.
///
/// <para>
/// The shore is measured outwards from <see cref="Centre"/> as a radius, with an
/// <b>inner</b> and an <b>outer</b> boundary (see <see cref="MinShoreRadius"/> and
/// <see cref="MaxShoreRadius"/>). The bank lies beyond the outer boundary, out to
/// <see cref="OuterRadius"/>.
/// </para>
///
/// <para>
/// The water level is <b>flat</b> - one surface for the whole pond - which
/// is what a body of standing water is. The water counts as deep within
/// <see cref="DeepRadius"/> of the centre.
/// </para>
/// </summary>
/// <param name="Id">The structure id of the pond.</param>
/// <param name="Centre">The pond's deepest point, which lies under
/// <see cref="WaterLevel"/>.</param>
/// <param name="Radius">The furthest the pond reaches from
/// <paramref name="Centre"/>.</param>
/// <param name="MinShoreRadius">The <b>inner</b> boundary of the shore,
/// measured outwards from <paramref name="Centre"/>. Less than or equal to
/// <paramref name="MaxShoreRadius"/>.</param>
/// <param name="MaxShoreRadius">The <b>outer</b> boundary of the shore,
/// measured outwards from <paramref name="Centre"/>.</param>
/// <param name="DeepRadius">The radius within which the water counts as deep;
/// see <see cref="InDeepWater"/>.</param>
/// <param name="BankWidth">The width of the bank beyond
/// <paramref name="MaxShoreRadius"/>; see <see cref="OuterRadius"/>.</param>
/// <param name="WaterLevel">The <b>flat</b> water surface, in world y.</param>
/// <param name="MaxDepth">The deepest the basin runs below the flat
/// <paramref name="WaterLevel"/>.</param>
/// <param name="WadingDepth">The depth of water that can still be waded.</param>
/// <param name="Obstacles">Standing trees or the tile's solid rock within the
/// pond and its shore line.</param>
public sealed record PondLayout(
    StructureId Id,
    PlanPoint Centre,
    double Radius,
    double MinShoreRadius,
    double MaxShoreRadius,
    double DeepRadius,
    double BankWidth,
    double WaterLevel,
    double MaxDepth,
    double WadingDepth,
    IReadOnlyList<StructureObstacle> Obstacles)
{
    /// <summary>
    /// The outside of the bank, measured from <see cref="Centre"/>.
    /// </summary>
    public double OuterRadius => MaxShoreRadius + BankWidth;

    /// <summary>
    /// Whether a point lies within <see cref="DeepRadius"/> of the centre.
    /// </summary>
    public bool InDeepWater(double x, double z) =>
        Centre.DistanceTo(new PlanPoint(x, z)) < DeepRadius;

    /// <summary>
    /// How deep the water stands over ground at the given height; zero where the
    /// ground is at or above <see cref="WaterLevel"/>.
    /// </summary>
    public double DepthOver(double groundHeight) =>
        groundHeight < WaterLevel ? WaterLevel - groundHeight : 0.0;

    /// <summary>
    /// Replaces the record's default text, so Id, Radius, BankWidth, the depths and the obstacles
    /// are not shown. Positions and radii print to one decimal place and the water level to two,
    /// using the current culture's decimal separator; a centre at (3.24, 7) prints as (3.2, 7.0).
    /// </summary>
    public override string ToString() =>
        $"pond at ({Centre.X:0.0}, {Centre.Z:0.0}), water at {WaterLevel:0.00} m, shore {MinShoreRadius:0.0} to {MaxShoreRadius:0.0} m, deep within {DeepRadius:0.0} m";
}
