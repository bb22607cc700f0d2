/*
 * Turns an hour and the configured phase hours into four exposure weights, then blends them into
 * one brightness. At wraps the hour onto the day and picks a band from boundaries derived from the
 * daylight hours. It eases the weight across each transition, so the two phases in play always sum
 * to one. Blend then weights per-phase values, such as those read by TimeOfDayValues.Read.
 */
using ObroLor.Core.Simulation.Definitions;

namespace ObroLor.Core.Art;

/// <summary>
/// The day-night rule.
///
/// The bands are normalised brightness multipliers: 0 is dark and 1 is fully exposed. Dawn and
/// dusk are narrow twilight bands; day and night are long full-strength bands.
///
/// Phases here are half-open. Day starts exactly when dawn ends; dusk starts exactly when day
/// ends; night starts exactly when dusk ends.
/// </summary>
public readonly record struct TimeOfDay(double Dawn, double Day, double Dusk, double Night)
{
    /// <summary>The phase exposures at the given hour of a midnight-start cycle.</summary>
    public static TimeOfDay At(DaylightDefinition light, double hour)
    {
        ArgumentNullException.ThrowIfNull(light);

        // C# % keeps the sign of the dividend, so adding 24 and taking the remainder again maps -1
        // to 23 and 25 to 1.
        hour = ((hour % 24) + 24) % 24; // always 0..24

        // Midpoints of the simple cycle; also the centre of the blend interval.
        var dawnEnd = (light.DawnHour + light.DayHour) / 2;
        // With DayHour 6 and DuskHour 18 this is min(7, 12) = 7, so the dawn-to-day fade never
        // lasts beyond an hour after DayHour.
        var dayEnd = Math.Min(light.DayHour + 1d, (light.DayHour + light.DuskHour) / 2); // just after sunrise
        // With DuskHour 18 the fade starts at 17, but it never starts before dayEnd.
        var duskStart = Math.Max(light.DuskHour - 1d, dayEnd); // just before sunset
        var duskEnd = (light.DuskHour + light.NightHour) / 2;

        if (hour < light.DawnHour || hour >= light.NightHour)
        {
            return new TimeOfDay(0, 0, 0, 1);
        }

        if (hour < dawnEnd)
        {
            // Dawn rises as night falls: with DawnHour 5 and DayHour 6, dawnEnd is 5.5, and hour
            // 5.25 gives t 0.5 and the result (0.5, 0, 0, 0.5).
            var dawn = Ease((hour - light.DawnHour) / (dawnEnd - light.DawnHour));

            return new TimeOfDay(dawn, 0, 0, 1 - dawn);
        }

        if (hour < dayEnd)
        {
            // Day takes over from dawn between dawnEnd and dayEnd.
            var day = Ease((hour - dawnEnd) / (dayEnd - dawnEnd));

            return new TimeOfDay(1 - day, day, 0, 0);
        }

        if (hour < duskStart)
        {
            return new TimeOfDay(0, 1, 0, 0);
        }

        if (hour < duskEnd)
        {
            // Dusk replaces day between duskStart and duskEnd.
            var dusk = Ease((hour - duskStart) / (duskEnd - duskStart));

            return new TimeOfDay(0, 1 - dusk, dusk, 0);
        }

        // Night: eased in after the dusk exposure has finished.
        var night = Ease((hour - duskEnd) / (light.NightHour - duskEnd));

        // Dusk fades into night until NightHour, after which the first check returns pure night.
        return new TimeOfDay(0, 0, 1 - night, night);
    }

    /// <summary>
    /// A scalar brightness: each phase exposure weighted by the given per-phase value.
    /// </summary>
    public double Blend(TimeOfDayValues values)
    {
        // The weights sum to one, so this is a weighted average: halfway through dawn, with dawn
        // 0.6 and night 0.2, it gives 0.4.
        return (Dawn * values.Dawn) + (Day * values.Day) + (Dusk * values.Dusk) + (Night * values.Night);
    }

    private static double Ease(double t)
    {
        // The clamp holds fractions outside the band at its ends.
        t = Math.Clamp(t, 0, 1);

        // 3t² − 2t³ is flat at 0 and 1, so bands join without a jump in rate; t 0.25 gives
        // 0.15625.
        return t * t * (3 - (2 * t));
    }
}

/// <summary>
/// An object's exposure in each named phase.
/// </summary>
public readonly record struct TimeOfDayValues(double Dawn, double Day, double Dusk, double Night)
{
    /// <summary>Reads four named phases from configuration, each clamped to <c>[min, max]</c>.</summary>
    public static TimeOfDayValues Read(Data.DataObject data, double min, double max)
    {
        // All four keys are read with the same bounds.
        ArgumentNullException.ThrowIfNull(data);

        return new TimeOfDayValues(
            data.GetDouble("dawn", min, max),
            data.GetDouble("day", min, max),
            data.GetDouble("dusk", min, max),
            data.GetDouble("night", min, max));
    }
}
