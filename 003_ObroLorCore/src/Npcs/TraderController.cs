/*
 * Decides, each time it is asked, what a trader NPC does from the clock and its current activity.
 * Decide switches between staying at home, staying at work and the two walking activities, and
 * passes every walk to Walk. The plan's Route runs from home at index 0 to the workplace at its
 * last index. The Waypoint in the returned NpcState marks the point now aimed at, so each call
 * carries on from the state the previous one returned.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Networking;
using ObroLor.Core.Npcs.Definitions;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Npcs;

/// <summary>The trader: walks its planned route to work during working hours and home again after them.</summary>
///
/// <remarks>
/// Every leg aims at the next plan point, and reaching one just moves the marker on. How close
/// counts as reached comes from the role's definition.
/// </remarks>
internal sealed class TraderController : INpcController
{
	/// <inheritdoc />
	public NpcDecision Decide(NpcState npc, CharacterState character, PlannedNpc plan, NpcRoleDefinition role, WorldClock clock)
	{
		bool working = role.IsWorkingHour(clock.HourOfDay);
		IReadOnlyList<PlanPoint> route = plan.Route;

		switch (npc.Activity)
		{
			case NpcActivity.AtHome:
				if (working)
				{
					npc = npc with { Activity = NpcActivity.GoingToWork, Waypoint = 1 };
					// Leaving home places the body at route[0], facing route[1], and aims at index
					// 1, so the route must hold at least two points.
					return new NpcDecision(npc, Stand(), false, route[0], Toward(route[0], route[1]));
				}

				return Stay(npc, indoors: true);

			case NpcActivity.AtWork:
				if (!working)
				{
					// Count - 2 is the point just before the workplace, so with four points the
					// walk home aims first at index 2.
					npc = npc with { Activity = NpcActivity.GoingHome, Waypoint = route.Count - 2 };
					return Walk(npc, character, plan, role);
				}

				return Stay(npc, indoors: false);

			// The hours can change with a leg still unfinished. Turn around and head for the
			// point just passed.
			case NpcActivity.GoingToWork when !working:
				npc = npc with { Activity = NpcActivity.GoingHome, Waypoint = Math.Max(npc.Waypoint - 1, 0) };
				return Walk(npc, character, plan, role);

			case NpcActivity.GoingHome when working:
				npc = npc with { Activity = NpcActivity.GoingToWork, Waypoint = Math.Min(npc.Waypoint + 1, route.Count - 1) };
				return Walk(npc, character, plan, role);

			default:
				return Walk(npc, character, plan, role);
		}
	}

	/// <summary>Walks toward the marker, passing every leg already covered.</summary>
	private static NpcDecision Walk(NpcState npc, CharacterState character, PlannedNpc plan, NpcRoleDefinition role)
	{
		IReadOnlyList<PlanPoint> route = plan.Route;
		bool toWork = npc.Activity == NpcActivity.GoingToWork;

		double x = character.Position.WorldX;
		double z = character.Position.WorldZ;

		// The loop has no end test. A point within reach moves i on, so several legs can be passed
		// in one call. It stops by returning at the first point still out of reach, or at either
		// end of the route.
		for (int i = npc.Waypoint; ; i += toWork ? 1 : -1)
		{
			PlanPoint point = route[i];

			// The last point of the way there is the workplace, the first point of the way back is home.
			bool held = toWork ? i == route.Count - 1 : i == 0;
			// Only arrival at the workplace uses ArriveReach; home and every point between use
			// WaypointReach.
			double reach = held && toWork ? role.ArriveReach : role.WaypointReach;

			double dx = point.X - x;
			double dz = point.Z - z;

			// Squared lengths are compared, so no square root is needed. With reach 0.5, a point
			// 0.4 away in x and 0.2 in z gives 0.2 against 0.25, so it counts as reached and the
			// loop moves on.
			if (dx * dx + dz * dz > reach * reach)
			{
				PlanarVector direction = new PlanarVector((float)dx, (float)dz);
				npc = npc with { Waypoint = i };
				return new NpcDecision(npc, WalkToward(direction), false);
			}

			if (held && toWork)
			{
				npc = npc with { Activity = NpcActivity.AtWork, Waypoint = i };
				return Stay(npc, indoors: false);
			}

			if (held)
			{
				npc = npc with { Activity = NpcActivity.AtHome, Waypoint = 0 };
				// Arriving home puts the body indoors and passes the plan's HomeInterior back with
				// the decision.
				return new NpcDecision(npc, Stand(), true, plan.HomeInterior);
			}
		}
	}

	/// <summary>Holds the body where it is.</summary>
	private static NpcDecision Stay(NpcState npc, bool indoors) => new(npc, Stand(), indoors);

	/// <summary>Standing still.</summary>
	private static MoveIntent Stand() => WalkToward(PlanarVector.Zero);

	/// <summary>
	/// Every intent is a plain walk with no aim or guard and a sequence number of 0.
	/// </summary>
	private static MoveIntent WalkToward(PlanarVector direction) => new(
		Sequence: 0,
		Direction: direction,
		Gait.Walk,
		Aim: false,
		Facing: PlanarVector.Zero);

	private static PlanarVector Toward(PlanPoint from, PlanPoint to)
		=> new PlanarVector((float)(to.X - from.X), (float)(to.Z - from.Z)).NormalisedOrZero(1e-06);
}
