/*
 * Reads a trail's colour and its light and heavy arcs from a data object. TrailDefinition.Read
 * reads the trail-wide length and width first and passes them into TrailArc.Read for each arc, so
 * an arc that omits either one inherits it. The colour string is parsed as one hex number and
 * split into red, green and blue values from 0 to 1. ArcFor then picks the stored arc for a
 * strike.
 */
using System.Globalization;
using ObroLor.Core.Data;

namespace ObroLor.Core.Combat.Definitions;

/// <summary>
/// One coloured arc of a combatant's trail. It has a start angle, an end angle, a tilt, a length and a
/// width. If the arc does not set its own length or width, it takes the trail's values. If it does not
/// set a tilt, the tilt is zero.
/// </summary>
public sealed record TrailArc(
    double StartDegrees, double EndDegrees, double TiltDegrees, double Length, double Width)
{
    /// <summary>
    /// Tilt falls back to zero rather than to any trail value; only length and width are inherited
    /// from the arguments.
    /// </summary>
    public static TrailArc Read(DataObject data, double length, double width) => new(
        data.GetDouble("start_degrees", -360, 360),
        data.GetDouble("end_degrees", -360, 360),
        data.Has("tilt_degrees") ? data.GetDouble("tilt_degrees", -90, 90) : 0,
        data.Has("length") ? data.GetDouble("length", 0.05, 5) : length,
        data.Has("width") ? data.GetDouble("width", 0.005, 1) : width);
}

/// <summary>
/// The colour of a combatant's trail and the arcs it draws for light and heavy strikes.
/// </summary>
public sealed record TrailDefinition(double Red, double Green, double Blue, TrailArc Light, TrailArc Heavy)
{
    public static TrailDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // These are read before the arcs because both arc lambdas below capture them as fallbacks.
        var length = data.GetDouble("length", 0.05, 5);
        var width = data.GetDouble("width", 0.005, 1);
        var colour = data.GetString("colour");
        // The string must be exactly '#' plus six characters that parse as hex, so "#e8eef5"
        // becomes 0xE8EEF5.
        if (colour.Length != 7 || colour[0] != '#'
            || !int.TryParse(colour.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out var rgb))
        {
            throw data.Error("colour", "must be a colour like \"#e8eef5\"");
        }

        // Each channel is one byte divided by 255: for 0xE8EEF5, red is 232/255 ≈ 0.91, green
        // 238/255 ≈ 0.93 and blue 245/255 ≈ 0.96.
        return new TrailDefinition(
            ((rgb >> 16) & 255) / 255.0, ((rgb >> 8) & 255) / 255.0, (rgb & 255) / 255.0,
            data.GetObject("light", arc => TrailArc.Read(arc, length, width)),
            data.GetObject("heavy", arc => TrailArc.Read(arc, length, width)));
    }

    /// <summary>
    /// True gives the heavy arc and false the light arc.
    /// </summary>
    public TrailArc ArcFor(bool heavy) => heavy ? Heavy : Light;
}
