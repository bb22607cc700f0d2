/*
 * Decides whether a teleport may land at a point. Checks run in a fixed order, and the first
 * failure becomes the refusal. Non-finite coordinates are checked first, then water, then slope
 * from four height probes, and last the same obstacle test the movement step uses.
 */
using ObroLor.Core.Networking;
using ObroLor.Core.Simulation.Movement;

namespace ObroLor.Core.Simulation;

/// <summary>
/// What may be stood where a player teleports: somewhere the body can stand, checked
/// against the terrain and the obstacles the movement step checks.
///
/// Kept out of the controllers for the same reason as <see cref="MovementResolver"/>:
/// whether a position is standable is the terrain's answer, not which route asked.
/// </summary>
public static class TeleportRules
{
    /// <summary>
    /// How far to either side of the destination the height is probed, in metres.
    /// </summary>
    private const double SlopeProbe = 0.5;

    /// <summary>
    /// Why a body of the given radius could not stand at the point, or
    /// <see cref="TeleportRefusal.None"/> when it could.
    /// </summary>
    public static TeleportRefusal Check(IMovementTerrain frame, double x, double z, double radius, double maxSlope)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // NaN or infinite coordinates are refused before the terrain is queried at all.
        if (!double.IsFinite(x) || !double.IsFinite(z))
        {
            return TeleportRefusal.NotAPlace;
        }
        // Any point the terrain reports as wadeable is refused as water, even if the body could
        // stand there.
        if (frame.IsWadeable(x, z))
        {
            return TeleportRefusal.Water;
        }
        // maxSlope is compared with rise per metre. With maxSlope 0.5, a rise of 0.6 m per metre
        // is refused.
        if (SlopeAt(frame, x, z) > maxSlope)
        {
            return TeleportRefusal.TooSteep;
        }
        return MovementResolver.IsBlocked(frame, x, z, radius) ? TeleportRefusal.Blocked : TeleportRefusal.None;
    }

    /// <summary>
    /// The steeper rate of rise per metre along the two axes through the point.
    /// </summary>
    private static double SlopeAt(IMovementTerrain frame, double x, double z)
    {
        // These are central differences over a span of 2 × SlopeProbe = 1 m. Heights of 10.4 and
        // 9.6 on either side give a slope of 0.8.
        double across = Math.Abs(frame.HeightAt(x + SlopeProbe, z) - frame.HeightAt(x - SlopeProbe, z)) / (2 * SlopeProbe);
        double along = Math.Abs(frame.HeightAt(x, z + SlopeProbe) - frame.HeightAt(x, z - SlopeProbe)) / (2 * SlopeProbe);
        return Math.Max(across, along);
    }
}
