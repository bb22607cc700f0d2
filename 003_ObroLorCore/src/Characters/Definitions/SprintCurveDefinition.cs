/*
 * Turns a sprint speed into a slower one in two stages, each blending toward jog speed: first by
 * carried load against a share of the carry threshold, then by stamina below a share of the pool.
 * A share of zero skips its stage, so Flat returns the sprint speed unless it is below jog speed.
 */
using ObroLor.Core.Data;
using System;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// The character sprint's speed, derived from how heavily loaded it is and how much stamina it has.
/// Unset, this changes nothing.
/// </summary>
public sealed record SprintCurveDefinition(double JogAtCarryShare, double LowStaminaShare)
{
    /// <summary>No curve. A held sprint runs at full speed, the previous behavior.</summary>
    public static SprintCurveDefinition Flat { get; } = new(0.0, 0.0);

    /// <summary>The sprint speed this gives, which never goes below jogging.</summary>
    public double SpeedFor(
        double sprintSpeed, double jogSpeed,
        double carried, double carryThreshold,
        double stamina, double maxStamina)
    {
        var speed = sprintSpeed;

        // Example: threshold 40 and share 0.5 give carryAt 20, so carrying 10 gives t 0.5; sprint
        // 8 and jog 4 then give 6.
        var carryAt = carryThreshold * JogAtCarryShare;
        if (carryAt > 0.0)
            speed = Lerp(sprintSpeed, jogSpeed, Math.Clamp(carried / carryAt, 0.0, 1.0));

        // Below LowStaminaShare of the pool the speed falls toward jogging, reaching it at stamina `0`.
        var exhaustedAt = maxStamina * LowStaminaShare;
        // Example: max 100 and share 0.5 give exhaustedAt 50, so stamina 25 moves a speed of 6
        // halfway back to jog, giving 5.
        if (exhaustedAt > 0.0
            && stamina < exhaustedAt)
                speed = Lerp(jogSpeed, speed, Math.Clamp(stamina / exhaustedAt, 0.0, 1.0));

        // Sets the floor at jog speed even when sprintSpeed was passed in below it.
        return Math.Max(jogSpeed, speed);
    }

    /// <summary>Reads the curve.</summary>
    public static SprintCurveDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new(
            data.GetDouble("jog_at_carry_share", 0.0, 10.0),
            data.GetDouble("low_stamina_share", 0.0, 1.0));
    }

    /// <summary>Linear interpolation, with `t` free to leave the `[0, 1]` range.</summary>
    private static double Lerp(double a, double b, double t) => a + ((b - a) * t);
}
