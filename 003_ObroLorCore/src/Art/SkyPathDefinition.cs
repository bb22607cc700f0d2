/*
 * Reads a sky path from a data object with one bounded GetDouble call per field and no checks
 * across fields, so the rise and set azimuths may be any pair within 0 to 360.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Art;

/// <summary>
/// The sun's path across the day, and where the moon stands.
/// </summary>
/// <param name="MoonElevation">The moon's height, in degrees.</param>
public sealed record SkyPathDefinition(
    double NoonElevation,
    double LowestElevation,
    double RiseAzimuth,
    double SetAzimuth,
    double MoonElevation,
    double MoonAzimuth,
    double SwapHours)
{
    /// <summary>Reads the path a world places its sky on.</summary>
    public static SkyPathDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Key order matches the record's parameters; the moon gets one elevation and azimuth, and
        // swap_hours is never below 0.01.
        return new SkyPathDefinition(
            data.GetDouble("noon_elevation_degrees", 10, 90),
            data.GetDouble("lowest_elevation_degrees", 1, 60),
            data.GetDouble("rise_azimuth_degrees", 0, 360),
            data.GetDouble("set_azimuth_degrees", 0, 360),
            data.GetDouble("moon_elevation_degrees", 5, 90),
            data.GetDouble("moon_azimuth_degrees", 0, 360),
            data.GetDouble("swap_hours", 0.01, 3));
    }
}
