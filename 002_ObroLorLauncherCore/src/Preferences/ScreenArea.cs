/*
 * A desktop rectangle whose Contains test is half-open: with X 0 and Width 1920, x 1919 is inside
 * and 1920 is not.
 */
namespace ObroLor.Launcher.Core.Preferences;

/// <summary>
/// A rectangle in the desktop's coordinate space. Empty means the client could not say,
/// which every caller has to treat as "trust the coordinates saved".
/// </summary>
public readonly record struct ScreenArea(int X, int Y, int Width, int Height)
{
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
}
