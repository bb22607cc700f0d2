/*
 * Reads the day clock's time scale, start hour and nested daylight settings from a data object.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Simulation.Definitions;

/// <summary>
/// Every constant of the day: its time scale, the hour it starts at, and the daylight
/// settings.
/// </summary>
public sealed record ClockDefinition(
    double             TimeScale,
    double             StartHour,
    DaylightDefinition Light)
{
    public const string FilePath = "simulation/clock.json";

    public static ClockDefinition Read(DataObject data)
    {
        // Each number is read with bounds; start_hour's upper bound of 23.999 stays below 24.
        return new ClockDefinition(
            data.GetDouble("time_scale", 0.01, 10_000.0),
            data.GetDouble("start_hour", 0.0, 23.999),
            data.GetObject("light", DaylightDefinition.Read));
    }
}
