/*
 * Holds a value that stays fixed or moves linearly from Low to High as intensity goes from 0 to 1,
 * and reads it from data in either form.
 */
using System.Text.Json;
using ObroLor.Core.Data;

namespace ObroLor.Core.Audio;

/// <summary>
/// A value that is either fixed or interpolated by intensity, 0 to 1. Used for filter cutoff. Read from either a
/// plain JSON number (fixed) or an object with <c>low</c> and <c>high</c> fields.
/// </summary>
public readonly record struct IntensityRange(double Low, double High)
{
    /// <summary>A value that does not vary.</summary>
    public static IntensityRange Fixed(double value) => new(value, value);

    /// <summary>The value at <paramref name="intensity"/> (0 to 1, clamped).</summary>
    public double At(double intensity) => Low + (High - Low) * Math.Clamp(intensity, 0, 1);

    public static IntensityRange Read(DataObject data, string name, double min, double max)
    {
        ArgumentNullException.ThrowIfNull(data);

        // An object value is read as low and high, both held to the same min and max; any other
        // kind is read as one number and fixed. At with Low 200, High 2000 and intensity 0.5 gives
        // 200 + 1800 × 0.5 = 1100, and an intensity of 1.5 is clamped to 1, giving 2000.
        return data.KindOf(name) == JsonValueKind.Object
            ? data.GetObject(name, range => new IntensityRange(
                range.GetDouble("low", min, max),
                range.GetDouble("high", min, max)))
            : Fixed(data.GetDouble(name, min, max));
    }
}
