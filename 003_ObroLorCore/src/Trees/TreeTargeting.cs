/*
 * Chooses the trunk a swing hits. The terrain fills a fixed stack buffer with trunks near the
 * creature's position. Each candidate is kept only if its surface is within reach and, unless its
 * centre is on the creature, it lies inside the facing cone. The one with the smallest surface gap
 * wins.
 */
using System;
using ObroLor.Core.Simulation;
using ObroLor.Core.Simulation.Movement;

namespace ObroLor.Core.Trees;

/// <summary>
/// Picks the living trunk a creature would hit with a swung weapon, out of every trunk it could reach with it this tick.
///
/// The terrain is asked which trunks lie within striking distance, and the one whose surface lies closest is chosen.
/// </summary>
public static class TreeTargeting
{
	/// <summary>
	/// The most trunks one creature is ever offered for a single strike.
	/// </summary>
	private const int MaxCandidates = 32;

	/// <summary>
	/// Below this distance between the creature and a trunk's centre the facing test is skipped, since the direction to the
	/// trunk is undefined.
	/// </summary>
	private const double CentreDistance = 1e-6;

	/// <summary>
	/// Finds the trunk a swing reaches first.
	///
	/// Of the trunks close enough to be struck at all, the one to be worked on is the one whose <i>surface</i> lies nearest
	/// the creature: its surface must lie within <paramref name="reach"/>, and unless its centre is under the creature it must
	/// lie inside the cone whose half-angle cosine is <paramref name="coneHalfAngleCosine"/> around <paramref name="facing"/>.
	///
	/// The candidates arrive in terrain order; ties on the surface gap go to the earliest candidate.
	/// </summary>
	public static bool TryFind(IMovementTerrain terrain, double x, double z, PlanarVector facing, double reach, double coneHalfAngleCosine, out TrunkCircle target)
	{
		ArgumentNullException.ThrowIfNull(terrain);

		target = default;

		// Stack buffer of MaxCandidates entries; only the first count entries written by
		// QueryTrunks are read below.
		Span<TrunkCircle> candidates = stackalloc TrunkCircle[MaxCandidates];

		int count = terrain.QueryTrunks(x, z, reach, candidates);

		double bestGap = double.PositiveInfinity;
		bool found = false;

		for (int index = 0; index < count; index++)
		{
			TrunkCircle circle = candidates[index];

			double offsetX = circle.X - x;
			double offsetZ = circle.Z - z;
			double distance = Math.Sqrt((offsetX * offsetX) + (offsetZ * offsetZ));

			// Gap from the creature to the trunk's surface, negative when the creature stands
			// inside the circle; a centre 2 m away with radius 0.5 gives 1.5, which is skipped
			// when reach is 1.0.
			double gap = distance - circle.Radius;

			if (gap > reach)
			{
				continue;
			}

			// A trunk centred on the creature is struck whichever way it is facing; the cone only governs the others.
			if (distance > CentreDistance)
			{
				// Cosine of the angle between facing and the direction to the trunk, provided
				// facing has unit length; a trunk straight ahead gives 1.
				double facingDot = ((offsetX * facing.X) + (offsetZ * facing.Z)) / distance;

				if (facingDot < coneHalfAngleCosine)
				{
					continue;
				}
			}

			// The comparison is strictly less, so an equal gap never replaces the earlier
			// candidate.
			if (gap < bestGap)
			{
				bestGap = gap;
				target = circle;
				found = true;
			}
		}

		return found;
	}
}
