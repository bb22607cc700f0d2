/*
 * Loads the lighting tuning and blends values across the day. Load fetches the text of FilePath
 * from an IDataSource and gives it to DataObject.ReadRoot with the private Read. That Read builds
 * the four LightKey values from the "keys" object, and builds the sky, torch, local light and glow
 * records from objects that sit beside "keys". Each record has its own static Read, which rejects
 * a null object and then reads each field between fixed bounds. After loading, Blend combines one
 * number per key using the four weights of a TimeOfDay.
 */
namespace ObroLor.Core.Art;

using ObroLor.Core.Characters;
using ObroLor.Core.Data;

/// <summary>
/// The torch light's tuning: its colour, its strength, and how it eases off as the scene
/// grows brighter. It is kept in <c>daylight.json</c> beside the lighting keys, so it can be
/// tuned together with them.
/// </summary>
/// <remarks>
/// How strongly the torch reads against the world depends on the light already there. In
/// the dark it is fully in force. As the scene brightens it eases off, and its glow fades
/// with it.
/// </remarks>
/// <param name="Colour">The lamp's own colour.</param>
/// <param name="Energy">The lamp's strength at the eye.</param>
/// <param name="Range">How far the lamp lights the world ahead of the eye.</param>
/// <param name="Flicker">The depth of the flame's flicker — zero holds the light steady, one swings it down to nothing between beats.</param>
/// <param name="FlickerRate">How quickly the flame changes, in steps a second.</param>
/// <param name="LitBelow">The amount of light below which the torch is fully in force.
/// Above this the torch eases off.</param>
/// <param name="ShadowWithin">How far around the torch a shadow is taken back by its light.</param>
/// <param name="FlameGlow">The amount of torch light the flame itself casts onto the thing
/// it lights. Zero disables the glow; colour and priority remain.</param>
public sealed record TorchLightDefinition(
    Rgb Colour,
    double Energy,
    double Range,
    double Flicker,
    double FlickerRate,
    double LitBelow,
    double ShadowWithin,
    double FlameGlow)
{
    /// <summary>Reads the torch's tunables from their object.</summary>
    public static TorchLightDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The two numbers after each key are the smallest and largest accepted value. Flicker and
        // LitBelow share the zero-to-one span described for them. The minimum of 0.5 on range
        // means the torch always reaches some distance.
        return new TorchLightDefinition(
            LightKey.Colour(data, "colour"),
            data.GetDouble("energy", 0, 16),
            data.GetDouble("range", 0.5, 60),
            data.GetDouble("flicker", 0, 1),
            data.GetDouble("flicker_rate", 0.1, 30),
            data.GetDouble("lit_below", 0, 1),
            data.GetDouble("shadow_within", 0, 200),
            data.GetDouble("flame_glow", 0, 16));
    }
}

/// <summary>
/// The companion lamps' tuning — colour, strength, and how much of the
/// wider world each one reaches. Every lamp shares the same tuning. Like the
/// <see cref="TorchLightDefinition"/>, they are lit only where the scene is dark enough.
/// </summary>
/// <param name="Colour">The lamp's own colour.</param>
/// <param name="Energy">The lamp's strength at the eye.</param>
/// <param name="Range">How far the lamp lights the world around it.</param>
/// <param name="Height">How high above the ground the lamp rides.</param>
/// <param name="Below">The amount of light below which the surrounding lamps are
/// lit. Above it there is daylight enough and they're off, the same as the torch's
/// own <c>LitBelow</c>.</param>
public sealed record LocalLightDefinition(
    Rgb Colour,
    double Energy,
    double Range,
    double Height,
    double Below)
{
    /// <summary>Reads the light's tunables from their object.</summary>
    public static LocalLightDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Energy is capped at 8 and range at 30, which is half the torch's caps. The "below" value
        // has the same 0–1 bounds as the torch's "lit_below", so the two cut-offs can be tuned
        // against each other.
        return new LocalLightDefinition(
            LightKey.Colour(data, "colour"),
            data.GetDouble("energy", 0, 8),
            data.GetDouble("range", 0.5, 30),
            data.GetDouble("height", 0, 10),
            data.GetDouble("below", 0, 1));
    }
}

/// <summary>
/// How hard a thing that's lit by the torch glows above that light. Where light
/// exceeds <c>Threshold</c>, the difference is amplified by <c>Intensity</c>.
/// Zero intensity turns it off.
/// </summary>
/// <param name="Threshold">The lighting above which the glow starts.</param>
/// <param name="Intensity">How much harsher the light reads above the threshold.</param>
public sealed record GlowDefinition(double Threshold, double Intensity)
{
    /// <summary>Reads the glow's settings from their object.</summary>
    public static GlowDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The threshold has a minimum of 0.5, so the glow can never start at zero light. Intensity
        // may be exactly zero, which is the documented way to switch the glow off.
        return new GlowDefinition(
            data.GetDouble("threshold", 0.5, 8),
            data.GetDouble("intensity", 0, 4));
    }
}

/// <summary>
/// Everything tuned against the time of day: the four keys the lighting fades between at dawn, day, dusk,
/// and night, and the path the sun traces across the sky while it does.
/// </summary>
/// <param name="Dawn">The lighting at dawn — very low sun.</param>
/// <param name="Day">The lighting at midday — high sun.</param>
/// <param name="Dusk">The lighting at dusk — very low sun.</param>
/// <param name="Night">The lighting below the horizon.</param>
/// <param name="Sky">The sun's path across the sky.</param>
/// <param name="Torch">The torch light's tuning.</param>
/// <param name="LocalLight">The companion lamps' tuning.</param>
/// <param name="Glow">How hard the torch's pool shows, and where it begins.</param>
public sealed record LightingDefinition(
    LightKey Dawn,
    LightKey Day,
    LightKey Dusk,
    LightKey Night,
    SkyPathDefinition Sky,
    TorchLightDefinition Torch,
    LocalLightDefinition LocalLight,
    GlowDefinition Glow)
{
    /// <summary>Where the document is taken from, in the core's data files.</summary>
    public const string FilePath = "lighting/daylight.json";

    /// <summary>Loads the document, or refuses a data source that does not carry it.</summary>
    public static LightingDefinition Load(IDataSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The described name is given both to the not-found exception and to ReadRoot. This lets
        // every failure while loading name the source in the same way.
        string name = source.Describe(FilePath);
        // TryReadText returns null when the file is absent, and that null becomes a
        // DataLoadException. Without this step, a missing file would not fail with that exception.
        string? text = source.TryReadText(FilePath)
            ?? throw new DataLoadException(name, string.Empty, "file not found");

        return DataObject.ReadRoot(name, text, Read);
    }

    /// <summary>Blends any four-stop quantity together the way the keys blend their lighting.</summary>
    public double Blend(TimeOfDay time, Func<LightKey, double> value)
    {
        // Only the selector is checked for null. The time's four weights are used exactly as
        // given.
        ArgumentNullException.ThrowIfNull(value);
        // The result is a weighted sum, and value is called once per key in the order dawn, day,
        // dusk, night. For example, with weights Dawn 0.25 and Day 0.75 and per-key values 0.4 and
        // 1.0, the result is 0.1 + 0.75 = 0.85. The code does not rescale the weights, so weights
        // that do not add up to one scale the result by the same amount.
        return (time.Dawn * value(Dawn)) + (time.Day * value(Day)) + (time.Dusk * value(Dusk)) + (time.Night * value(Night));
    }

    /// <summary>
    /// Everything is built inside the callback for "keys", which takes data from the enclosing
    /// object. Dawn, day, dusk and night are read from the nested "keys" object. Sky, torch,
    /// local_light and glow are read from the root object, next to "keys". C# evaluates arguments
    /// from left to right, so these parts are read in the order written.
    /// </summary>
    private static LightingDefinition Read(DataObject data) =>
        data.GetObject("keys", keys => new LightingDefinition(
            keys.GetObject("dawn", LightKey.Read),
            keys.GetObject("day", LightKey.Read),
            keys.GetObject("dusk", LightKey.Read),
            keys.GetObject("night", LightKey.Read),
            data.GetObject("sky", SkyPathDefinition.Read),
            data.GetObject("torch", TorchLightDefinition.Read),
            data.GetObject("local_light", LocalLightDefinition.Read),
            data.GetObject("glow", GlowDefinition.Read)));
}
