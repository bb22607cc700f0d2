/*
 * Describes daylight as a level from 0 to 1 over the day. Read takes four hours, each within 0 to
 * 24, and rejects them out of order; LevelAt gives 0 before dawn and from night on, a straight
 * rise to 1 at day hour, 1 until dusk, and a straight fall to 0 at night.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Simulation.Definitions;

/// <summary>
/// The shape of the day: when the light rises and when it fades.
/// </summary>
/// <remarks>
/// Between the hours the day is a slope, not a step, so the light rises and fades gradually
/// rather than switching at the stroke of an hour.
/// </remarks>
public sealed record DaylightDefinition(double DawnHour, double DayHour, double DuskHour, double NightHour)
{
    /// <summary>The hours must come in order or the light has no slopes to read.</summary>
    public static DaylightDefinition Read(DataObject data)
    {
        var daylight = new DaylightDefinition(
            data.GetDouble("dawn_hour", 0, 24),
            data.GetDouble("day_hour", 0, 24),
            data.GetDouble("dusk_hour", 0, 24),
            data.GetDouble("night_hour", 0, 24));
        // Day may equal dusk, which leaves no plateau, but the strict comparisons keep both slope
        // divisors above zero.
        if (!(daylight.DawnHour < daylight.DayHour && daylight.DayHour <= daylight.DuskHour &&
              daylight.DuskHour < daylight.NightHour))
            throw data.Error("night_hour", "dawn_hour, day_hour, dusk_hour and night_hour must come in that order within one day");
        return daylight;
    }

    /// <summary>The light's strength at an hour of day: 0 at night, 1 by day.</summary>
    public double LevelAt(double hourOfDay)
    {
        if (hourOfDay < DawnHour || hourOfDay >= NightHour)
            return 0;
        if (hourOfDay < DayHour)
            return (hourOfDay - DawnHour) / (DayHour - DawnHour);
        if (hourOfDay < DuskHour)
            return 1;
        // With dusk at 18 and night at 20, hour 19 gives 1 - 1/2 = 0.5.
        return 1 - (hourOfDay - DuskHour) / (NightHour - DuskHour);
    }
}
