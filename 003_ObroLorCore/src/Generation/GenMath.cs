/*
 * Small numeric helpers for generation: clamping, interpolation, two easing curves and planar
 * distance.
 */
using System;

namespace ObroLor.Core.Generation;

internal static class GenMath
{
    public static double Clamp01(double value) => value < 0 ? 0 : (value > 1 ? 1 : value);

    public static double Clamp(double value, double min, double max) =>
        value < min ? min : (value > max ? max : value);

    public static double Lerp(double from, double to, double t) => from + (to - from) * t;

    /// <summary>
    /// Clamps first, then computes 3t^2 - 2t^3: 0.25 gives 0.15625, and anything at or beyond 1
    /// gives 1.
    /// </summary>
    public static double SmoothStep(double t)
    {
        var clamped = Clamp01(t);
        return clamped * clamped * (3 - 2 * clamped);
    }

    /// <summary>
    /// Computes 6t^5 - 15t^4 + 10t^3 without clamping, so 0.25 gives 0.103515625, and t outside 0
    /// to 1 gives values outside 0 to 1.
    /// </summary>
    public static double Quintic(double t) => t * t * t * (t * (t * 6 - 15) + 10);

    public static double Length(double dx, double dz) => Math.Sqrt((dx * dx) + (dz * dz));

    // The distance from a generation-space point to the nearest world edge; the
    // island operates on one morsel, so this is the shore distance at a prototype.
    public static double DistanceToBounds(double x, double z, double size) =>
        Math.Min(Math.Min(x, size - x), Math.Min(z, size - z));
}
