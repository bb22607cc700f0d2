/*
 * Builds one ramp from its JSON object. Each shade string is parsed to an Rgb, and the ramp is
 * checked as it goes: the shade count must be within the palette's limits, each shade must have
 * strictly higher relative luminance than the one before it, and a World ramp must keep every
 * shade at or below the saturation cap. Luminance linearises each sRGB channel before weighting
 * them, while Saturation works on the raw channel values.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;

namespace ObroLor.Core.Art;

/// <summary>
/// One ramp of the palette, from <c>data/art/palette.json</c>: shades from dark to light.
/// </summary>
/// <param name="Shades">The shades, darkest first.</param>
/// <param name="Role">What the ramp is for; it decides the cap below.</param>
public sealed record PaletteRamp(string Name, PaletteRole Role, IReadOnlyList<Rgb> Shades)
{
    /// <summary>Reads one ramp, enforcing the shade count and the world cap.</summary>
    public static PaletteRamp Read(DataObject data)
    {
        string name = data.GetString("name");
        PaletteRole role = data.GetEnum<PaletteRole>("role");
        // Only the upper limit on shades is checked here, against MaxShades.
        IReadOnlyList<string> raw = data.GetStringArray("shades", PaletteDefinition.MinShades);
        if (raw.Count > PaletteDefinition.MaxShades)
        {
            throw data.Error("shades", $"must hold {PaletteDefinition.MinShades} to {PaletteDefinition.MaxShades} shades, found {raw.Count}");
        }

        Rgb[] shades = new Rgb[raw.Count];
        for (int i = 0; i < raw.Count; i++)
        {
            // TryParse writes straight into the array slot, so a shade that parses is already in
            // place for the luminance comparison that follows.
            if (!Rgb.TryParse(raw[i], out shades[i]))
            {
                throw data.Error($"shades[{i}]", $"\"{raw[i]}\" is not a colour; write it as \"#rrggbb\"");
            }

            // The test is strict, so two neighbouring shades of equal luminance are also rejected.
            if (i > 0 && Luminance(shades[i]) <= Luminance(shades[i - 1]))
            {
                throw data.Error($"shades[{i}]", $"{raw[i]} is not lighter than {raw[i - 1]}; list shades from dark to light");
            }

            // The 1e-9 margin keeps a shade that sits exactly on the cap from failing through
            // floating-point rounding. Ramps with any role other than World are not capped.
            if (role is PaletteRole.World && Saturation(shades[i]) > PaletteDefinition.WorldSaturationCap + 1e-9)
            {
                throw data.Error(
                    $"shades[{i}]",
                    $"{raw[i]} is {Saturation(shades[i]):P0} saturated; world ramps stay at or below {PaletteDefinition.WorldSaturationCap:P0} (art direction §5.2), or mark the ramp \"accent\"");
            }
        }

        return new PaletteRamp(name, role, shades);
    }

    /// <summary>Relative luminance in 0 to 1 (WCAG 2.x weights).</summary>
    public static double Luminance(Rgb colour)
        => 0.2126 * Linear(colour.R) + 0.7152 * Linear(colour.G) + 0.0722 * Linear(colour.B);

    /// <summary>
    /// Saturation in 0 to 1, the HSV definition: zero for a grey, one for the purest colour.
    /// </summary>
    public static double Saturation(Rgb colour)
    {
        int max = Math.Max(colour.R, Math.Max(colour.G, colour.B));
        int min = Math.Min(colour.R, Math.Min(colour.G, colour.B));
        // A max of zero means black, which is treated as grey to avoid dividing by zero. For
        // example, (200, 100, 100) gives (200 − 100) / 200 = 0.5, which is under the 0.55 cap.
        return max == 0 ? 0 : (max - min) / (double)max;
    }

    private static double Linear(byte channel)
    {
        double c = channel / 255.0;
        // This is the sRGB transfer curve: a straight segment for dark values and a power curve
        // above the 0.04045 threshold. A channel of 255 gives 1.0, and 0 gives 0.
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
