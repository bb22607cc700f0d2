/*
 * Builds one lighting keyframe from a data object. Read pulls each colour through Colour and each
 * number through a bounded GetDouble call. It then checks the one rule that spans two fields: fog
 * must end past where it begins. Any failure surfaces as the exception returned by data.Error,
 * naming the offending key, so a keyframe is either built in full or not at all.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;

namespace ObroLor.Core.Art;

/// <summary>
/// The light at one point of the sky's cycle: one keyframe of the lighting.
/// </summary>
/// <param name="Sun">The sun's light colour.</param>
/// <param name="Ambient">Sky light: the fill that keeps shadowed ground readable.</param>
/// <param name="Fog">The fog's colour.</param>
/// <param name="FogDensity">How quickly distant detail gives way to haze.</param>
/// <param name="FogBegin">The distance at which fog starts, in units.</param>
/// <param name="FogEnd">The distance beyond which the far field is fully fogged;
/// it must lie beyond <paramref name="FogBegin"/>.</param>
/// <param name="Exposure">The camera exposure multiplier.</param>
/// <param name="Brightness">The image's brightness.</param>
/// <param name="Contrast">The image's contrast.</param>
/// <param name="Saturation">The image's saturation.</param>
/// <param name="SkySwatch">The <c>sky</c> swatch used behind the world.</param>
/// <param name="HorizonSwatch">The <c>horizon</c> swatch: the sky next to the
/// ground.</param>
/// <param name="Rim">Rim light's colour.</param>
/// <param name="RimStrength">How strongly the rim light is applied.</param>
/// <param name="FigureFill">How much light a character keeps of its own, so that it
/// stays a character rather than a silhouette.</param>
public sealed record LightKey(
    Rgb Sun, double SunEnergy,
    Rgb Ambient, double AmbientEnergy,
    Rgb Fog, double FogDensity, double FogBegin, double FogEnd,
    double Exposure, double Brightness, double Contrast, double Saturation,
    string SkySwatch, string HorizonSwatch,
    Rgb Rim, double RimStrength,
    double FigureFill, double EyeGlint)
{
    /// <summary>Reads one keyframe.</summary>
    public static LightKey Read(DataObject data)
    {
        // A null object is rejected before any key lookup runs.
        ArgumentNullException.ThrowIfNull(data);

        // Arguments follow the record's positional order, and each numeric key carries its own
        // lower and upper bound; fog_begin and fog_end share the same span of -200 to 400, so
        // those bounds alone never order the two.
        var key = new LightKey(
            Colour(data, "sun"), data.GetDouble("sun_energy", 0, 8),
            Colour(data, "ambient"), data.GetDouble("ambient_energy", 0, 8),
            Colour(data, "fog"),
            data.GetDouble("fog_density", 0, 1),
            data.GetDouble("fog_begin", -200, 400),
            data.GetDouble("fog_end", -200, 400),
            data.GetDouble("exposure", 0.05, 8),
            data.GetDouble("brightness", 0.2, 3),
            data.GetDouble("contrast", 0.2, 3),
            data.GetDouble("saturation", 0, 3),
            data.GetString("sky_swatch"), data.GetString("horizon_swatch"),
            Colour(data, "rim"), data.GetDouble("rim_strength", 0, 4),
            data.GetDouble("figure_fill", 0, 1),
            data.GetDouble("eye_glint", 0, 8));

        // This check runs after construction because the separate bounds still allow, say,
        // fog_begin 300 with fog_end 100; equal values are refused too.
        if (key.FogEnd <= key.FogBegin)
            throw data.Error("fog_end", "must be beyond fog_begin");
        return key;
    }

    /// <summary>
    /// Shared colour reader: text that Rgb.TryParse rejects is thrown as an error that names the
    /// key and quotes the text.
    /// </summary>
    internal static Rgb Colour(DataObject data, string name)
    {
        var text = data.GetString(name);
        return Rgb.TryParse(text, out var value)
            ? value : throw data.Error(name, $"\"{text}\" is not a #rrggbb colour");
    }
}
