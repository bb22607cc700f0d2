/*
 * Holds the two coefficients of the seabed climb allowance, reads them from data, and converts
 * between a distance beyond a ring's edge and the rise allowed there.
 */
using System;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>How sharply the seabed is allowed to climb once a ring has been left behind.</summary>
/// <remarks>
/// The surface is only injective where its gradient stays under 1, so a plain climb rate caps what any island can be shaped like. An
/// allowance that also grows with the distance covered is what lets the land run out: the climb is initially as slack as it may ever be
/// and stiffens the further out the ring sits.
/// </remarks>
public sealed record BankDefinition(double Slope, double Curvature)
{
	/// <summary>How far up a ring starting <paramref name="distanceBeyondEdge"/> behind its covered footprint may rise.</summary>
	/// <remarks>
	/// The downhill side is left unlimited: the surface there is further constrained by lower rings, and never rises by construction.
	/// </remarks>
	public double AllowedDifference(double distanceBeyondEdge) => Slope * distanceBeyondEdge + Curvature * distanceBeyondEdge * distanceBeyondEdge;

	/// <summary>Where <see cref="AllowedDifference"/> has risen to <paramref name="relief"/>.</summary>
	public double ReachFor(double relief)
	{
		// With no curvature the allowance is linear, so the reach is simply relief over slope.
		if (Curvature == 0.0)
			return relief / Slope;
		// Positive root of Curvature·d² + Slope·d - relief = 0; e.g. slope 0.5, curvature 0.1 and
		// relief 3 give (√1.45 - 0.5) / 0.2 ≈ 3.52, where the allowance is 1.76 + 1.24 = 3.
		return (Math.Sqrt(Slope * Slope + 4 * Curvature * relief) - Slope) / (2 * Curvature);
	}

	/// <summary>
	/// Slope is read with bounds 0.01 to 2.0 and curvature with bounds 0 to 1.
	/// </summary>
	public static BankDefinition Read(DataObject data) => new(
		data.GetDouble("slope", 0.01, 2.0),
		data.GetDouble("curvature", 0.0, 1.0));
}
