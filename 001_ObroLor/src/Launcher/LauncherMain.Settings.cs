/*
 * Runs once from _Ready, after preferences load. A size forced by the configuration wins over
 * anything saved; otherwise the saved placement is fitted to the monitors connected now, and
 * _windowed is seeded for the next save.
 */
using System;
using System.Linq;
using Godot;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Platform;
using ObroLor.Launcher.Core.Preferences;

namespace ObroLor.Launcher;

/// <summary>
/// The window, across runs: remembered where the player left it, put back
/// within what is still on a monitor.
/// </summary>
public partial class LauncherMain
{
    private void RestoreWindow()
    {
        var window = GetWindow();
        window.MinSize = new Vector2I(960, 720);
        if (_config.WindowSize is var (chosenWidth, chosenHeight))
        {
            // Growth is capped at twice the forced size, and each side is at least 1 before
            // doubling, so 0×0 still gives a 2×2 maximum. The window is pinned to the origin.
            window.MaxSize = new Vector2I(Math.Max(chosenWidth, 1), Math.Max(chosenHeight, 1)) * 2;
            window.Size = new Vector2I(chosenWidth, chosenHeight);
            window.Position = Vector2I.Zero;
            return;
        }

        if (_preferences.Window is not { } saved) return;
        // Each monitor's usable rect, which leaves out taskbars and panels, goes to FitTo, and
        // FitTo decides the placement.
        var screens = Enumerable.Range(0, DisplayServer.GetScreenCount())
            .Select(DisplayServer.ScreenGetUsableRect)
            .Select(rect => new ScreenArea(rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y))
            .ToList();
        var placed = saved.FitTo(screens);

        window.Size = new Vector2I(placed.Width, placed.Height);
        window.Position = new Vector2I(placed.X, placed.Y);
        // Seeded with the restored rect before any maximise, so the windowed bounds survive even
        // if the player never leaves full screen.
        _windowed = new Rect2I(window.Position, window.Size);

        if (placed.FullScreen) window.Mode = Window.ModeEnum.Fullscreen;
        else if (placed.Maximised) window.Mode = Window.ModeEnum.Maximized;
    }

    /// <summary>
    /// Saves the preferences with the window's placement: the last windowed bounds, and whether it
    /// is full screen or maximised now.
    /// </summary>
    private void SavePreferences()
    {
        var window = GetWindow();
        // _windowed is null only before the first frame of a start with nothing saved.
        var bounds = _windowed ?? new Rect2I(window.Position, window.Size);
        _preferences = _preferences with
        {
            Window = new WindowPlacement(bounds.Position.X, bounds.Position.Y, bounds.Size.X, bounds.Size.Y,
                window.Mode is Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen,
                window.Mode == Window.ModeEnum.Maximized),
        };
        _preferences.Save(LauncherData);
    }
}
