/*
 * How the launcher asks the game's window to open, or leaves that to the game.
 */
namespace ObroLor.Launcher.Core.Preferences;

/// <summary>
/// What to start the game's window as.
/// </summary>
public enum GameWindowMode
{
    /// <summary>Let the game's own setting decide.</summary>
    GameSetting,
    FullScreen,
    Windowed,
}
