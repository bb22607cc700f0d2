/*
 * Holds a simulation tick count and an in-game time in seconds that move independently, and
 * derives the day number, counting from 1, and the hour of that day from the seconds alone.
 */
namespace ObroLor.Core.Simulation;

/// <summary>
/// The clocks of a world, kept apart on purpose.
///
/// The <see cref="Tick"/> counts simulation steps.
/// The <see cref="InGameSeconds"/> count the time of day.
/// </summary>
public readonly record struct WorldClock(long Tick, double InGameSeconds)
{
    /// <summary>Seconds in an in-game day.</summary>
    public const double SecondsPerDay = 86400d;
    private const double SecondsPerHour = 3600d;

    /// <summary>The number of the in-game day, counting from 1.</summary>
    public long Day => (long)Math.Floor(InGameSeconds / SecondsPerDay) + 1L;

    /// <summary>The hour of the current day, 0-24.</summary>
    public double HourOfDay =>
        (InGameSeconds - (Day - 1L) * SecondsPerDay) / SecondsPerHour;

    /// <summary>A clock set to a given hour of the first day.</summary>
    public static WorldClock StartingAt(double hour) =>
        new(0L, hour * SecondsPerHour);

    /// <summary>
    /// Minutes are floored and seconds dropped: 90000 seconds gives "Day 2 01:00", and 1.99 hours
    /// shows as 01:59.
    /// </summary>
    public override string ToString()
    {
        double hour = HourOfDay;
        int whole = (int)Math.Floor(hour);
        int minutes = (int)Math.Floor((hour - whole) * 60d);
        return $"Day {Day} {whole:00}:{minutes:00}";
    }
}
