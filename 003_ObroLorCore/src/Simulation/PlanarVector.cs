/*
 * A two-component float direction across the ground, used for both facing and velocity. It offers
 * arithmetic, finiteness and zero tests, and normalisation that returns zero rather than NaN.
 */
using System;

namespace ObroLor.Core.Simulation;

/// <summary>
/// A direction across the ground. <b>Not</b> a world position: a position is a
/// <see cref="World.WorldPosition"/>; a direction is just two components.
/// </summary>
/// <remarks>
/// This holds velocity as well as facing. It is <see langword="float"/>, and lives
/// in the core because the simulation decides what motion means.
/// </remarks>
public readonly record struct PlanarVector(float X, float Z)
{
    public static PlanarVector Zero { get; } = default;

    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Z);

    public bool IsZero => X == 0f && Z == 0f;

    /// <summary>
    /// Squares are taken in double so that large float components cannot overflow to infinity.
    /// </summary>
    public double Length => Math.Sqrt((double)X * X + (double)Z * Z);

    public static PlanarVector operator +(PlanarVector a, PlanarVector b) => new(a.X + b.X, a.Z + b.Z);

    public static PlanarVector operator -(PlanarVector a, PlanarVector b) => new(a.X - b.X, a.Z - b.Z);

    public static PlanarVector operator *(PlanarVector v, float scale) => new(v.X * scale, v.Z * scale);

    /// <summary>Unit length, or <see cref="Zero"/> when shorter than the dead zone — a stick at rest, or noise near it; a zero-length direction must never become a NaN.</summary>
    public PlanarVector NormalisedOrZero(double deadZone)
    {
        // A NaN or infinite component returns Zero before any division.
        if (!IsFinite) return Zero;
        var length = Length;
        // A vector of (3, 4) has length 5 and becomes (0.6, 0.8). With a dead zone of 0.1, (0.05,
        // 0) becomes Zero.
        return length <= deadZone ? Zero : new PlanarVector((float)(X / length), (float)(Z / length));
    }

    public override string ToString() => $"({X:0.###}, {Z:0.###})";
}
