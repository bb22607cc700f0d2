/*
 * Builds the --window-mode argument for an explicit display mode, and reads back which mode a list
 * of arguments asks for, with the last matching argument winning.
 */
namespace ObroLor.Launcher.Core.Preferences;

/// <summary>
/// How one launch asks the game for a display mode, and what wins when the player has
/// asked differently more than once.
/// </summary>
public static class GameWindowArgument
{
    public const string Name = "--window-mode";

    /// <summary>
    /// The argument for an explicit mode. Null for <see cref="GameWindowMode.GameSetting"/>,
    /// which asks for nothing so the game keeps its own preference.
    /// </summary>
    public static string? For(GameWindowMode mode)
    {
        // GameSetting and any other value give null, so no argument is added to the launch.
        return mode switch
        {
            GameWindowMode.FullScreen => Name + "=fullscreen",
            GameWindowMode.Windowed => Name + "=windowed",
            _ => null,
        };
    }

    /// <summary>
    /// What the last occurrence in <paramref name="arguments"/> asks for.
    ///
    /// The last one wins because that is where a launcher's own additions land, so a
    /// choice made at the button beats one typed by hand. Null when nothing asks and the
    /// game's own preference should decide.
    /// </summary>
    public static bool? FullScreen(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        bool? full = null;
        foreach (string argument in arguments)
        {
            // Only the exact "=" forms match, case-sensitively, and any other argument keeps the
            // previous answer; for windowed followed by fullscreen the result is true.
            full = argument switch
            {
                Name + "=fullscreen" => true,
                Name + "=windowed" => false,
                _ => full,
            };
        }

        return full;
    }
}
