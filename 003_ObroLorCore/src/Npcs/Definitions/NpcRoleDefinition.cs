/*
 * Reads one role from its data object: its name, schedule and walk reaches, optional apron and hat
 * colours, and an optional trader name. It rejects a schedule that ends at or before its start,
 * and any colour text that does not parse.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;

namespace ObroLor.Core.Npcs.Definitions;

/// <summary>One NPC role: its working hours, how close counts as reached, and how it is dressed.</summary>
public sealed record NpcRoleDefinition(
	string Role,
	string DisplayName,
	double WorkStartHour,
	double WorkEndHour,
	double WaypointReach,
	double ArriveReach,
	Rgb? Apron,
	Rgb? Hat,
	string? Trader)
{
	/// <summary>
	/// Working hours are half-open: with 8 and 17, hour 8.0 counts and 17.0 does not. Since the end
	/// must be later than the start, a shift cannot wrap past midnight.
	/// </summary>
	public bool IsWorkingHour(double hourOfDay) => hourOfDay >= WorkStartHour && hourOfDay < WorkEndHour;

	public static NpcRoleDefinition Read(DataObject data)
	{
		string role = data.GetString("role");
		string displayName = data.GetString("display_name");

		(double workStart, double workEnd) = data.GetObject<(double, double)>("schedule", schedule =>
		{
			double start = schedule.GetDouble("work_start_hour", 0d, 24d);
			double end = schedule.GetDouble("work_end_hour", 0d, 24d);

			if (end <= start)
			{
				throw schedule.Error("work_end_hour", "must be later than work_start_hour");
			}

			return (start, end);
		});

		(double waypointReach, double arriveReach) = data.GetObject<(double, double)>("walk", walk =>
			(walk.GetDouble("waypoint_reach", 0.05, 5d), walk.GetDouble("arrive_reach", 0.02, 5d)));

		Rgb? apron;
		Rgb? hat;

		// A missing appearance object, or a missing colour inside it, leaves that colour null.
		if (!data.Has("appearance"))
		{
			apron = null;
			hat = null;
		}
		else
		{
			(apron, hat) = data.GetObject<(Rgb?, Rgb?)>("appearance", appearance =>
				(Colour(appearance, "apron"), Colour(appearance, "hat")));
		}

		string? trader = data.Has("trader") ? data.GetString("trader") : null;

		return new NpcRoleDefinition(role, displayName, workStart, workEnd, waypointReach, arriveReach, apron, hat, trader);
	}

	private static Rgb? Colour(DataObject data, string field)
	{
		if (!data.Has(field))
		{
			return null;
		}

		string text = data.GetString(field);

		// Colour text that is present but fails to parse throws an error naming the field instead
		// of falling back to null.
		if (!Rgb.TryParse(text, out Rgb colour))
		{
			throw data.Error(field, $"\"{text}\" is not a colour; write it as \"#rrggbb\"");
		}

		return colour;
	}
}
