/*
 * Turns a window or screen size into a whole-number interface scale, where 0 in settings means
 * auto. Step counts how many whole copies of a base size fit, never fewer than one. Auto uses
 * 800x450 and the cap uses 480x270, so on the same window the cap is never below auto. Resolve
 * uses a fixed setting capped to the window, or the auto step otherwise. ResolveOnScreen takes
 * auto from the screen but still caps it to the window: a 3840x2160 screen gives 4, and a 1280x720
 * window caps that at 2. Label shows a fixed setting after capping, so 5 shows as "2" there, while
 * Parse accepts "auto" in any case or an unsigned whole number of at least 1.
 */
using System.Globalization;

namespace ObroLor.Core.Art;

/// <summary>The interface's physical size ladder: which scale a window gets, and how the catalog names it.</summary>
/// <remarks>
/// In core rather than with the client's UI code because the ladder is pure arithmetic, and the
/// settings form needs <see cref="Label"/> without references to either side.
/// </remarks>
public static class GuiScale
{
    /// <summary>The stored value for "derive the scale from the window's size".</summary>
    public const int Auto = 0;

    /// <summary>The window width the auto scale is tuned around.</summary>
    public const int AutoWidth = 800;

    /// <summary>The window height the auto scale is tuned around.</summary>
    public const int AutoHeight = 450;

    /// <summary>The width one step of <see cref="MaxStep"/> needs.</summary>
    public const int LeastWidth = 480;

    /// <summary>The height one step of <see cref="MaxStep"/> needs.</summary>
    public const int LeastHeight = 270;

    /// <summary>The whole-number scale the auto rule gives a window: the most whole multiples of <see cref="AutoWidth"/> by <see cref="AutoHeight"/> that fit, at least one.</summary>
    public static int AutoStep(int windowWidth, int windowHeight) => Step(windowWidth, windowHeight, AutoWidth, AutoHeight);

    /// <summary>The coarsest scale that keeps <see cref="LeastWidth"/> by <see cref="LeastHeight"/> on screen: the most whole multiples of that pair that fit.</summary>
    public static int MaxStep(int windowWidth, int windowHeight) => Step(windowWidth, windowHeight, LeastWidth, LeastHeight);

    /// <summary>
    /// The auto scale of a <paramref name="screenWidth"/> by <paramref name="screenHeight"/> screen, no coarser than the window allows.
    /// </summary>
    public static int AutoStepOnScreen(int screenWidth, int screenHeight, int windowWidth, int windowHeight) =>
        Math.Min(AutoStep(screenWidth, screenHeight), MaxStep(windowWidth, windowHeight));

    /// <summary>How many pixels one logical pixel covers at <paramref name="setting"/> in that window: the setting, or the auto scale.</summary>
    public static int Resolve(int setting, int windowWidth, int windowHeight) =>
        setting > 0 ? Math.Min(setting, MaxStep(windowWidth, windowHeight)) : AutoStep(windowWidth, windowHeight);

    /// <summary>
    /// As <see cref="Resolve"/>, but the auto scale is taken from the screen through <see cref="AutoStepOnScreen"/>;
    /// a fixed setting is clamped to the window's <see cref="MaxStep"/>.
    /// </summary>
    public static int ResolveOnScreen(int setting, int screenWidth, int screenHeight, int windowWidth, int windowHeight) =>
        setting > 0 ? Math.Min(setting, MaxStep(windowWidth, windowHeight)) : AutoStepOnScreen(screenWidth, screenHeight, windowWidth, windowHeight);

    /// <summary>The stored value, unchanged if it is a scale at all, and auto otherwise.</summary>
    public static int Clean(int setting) => setting >= 1 ? setting : Auto;

    /// <summary>How the catalog names a value, for this window: "Auto (n)" for auto, a number for the fixed ones.</summary>
    public static string Label(int setting, int windowWidth, int windowHeight) => Label(setting, AutoStep(windowWidth, windowHeight), windowWidth, windowHeight);

    /// <summary>How the catalog names a value whose auto step is already known.</summary>
    public static string Label(int setting, int autoStep, int windowWidth, int windowHeight) =>
        setting > 0 ? Resolve(setting, windowWidth, windowHeight).ToString(CultureInfo.InvariantCulture) : string.Create(CultureInfo.InvariantCulture, $"Auto ({autoStep})");

    /// <summary>The catalog's text back into a value, <c>null</c> when it is neither "Auto" nor a whole scale of one or more.</summary>
    public static int? Parse(string text) =>
        string.Equals(text, "auto", StringComparison.OrdinalIgnoreCase) ? Auto :
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int step) && step >= 1 ? step : null;

    /// <summary>
    /// The smaller whole quotient of the two axes decides the step. With 800x450, a 1920x1080
    /// window gives min(2, 2) = 2 and 1280x720 gives 1. A 700x400 window gives 0, which becomes 1,
    /// and so do zero or negative sizes. With 480x270, 1920x1080 gives 4.
    /// </summary>
    private static int Step(int windowWidth, int windowHeight, int width, int height) =>
        Math.Max(1, Math.Min(windowWidth / width, windowHeight / height));
}
