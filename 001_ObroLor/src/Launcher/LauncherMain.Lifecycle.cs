/*
 * Runs every frame and at shutdown. Each frame it refits the art after a monitor change, draws
 * download progress, remembers the windowed bounds, and starts a background check, without
 * installing, when the interval is due or focus has come back. Preferences are saved on a close
 * request and on Quit.
 */
using System;
using Godot;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher;

public partial class LauncherMain
{
    public override void _Process(double delta)
    {
        if (_isVelopackHook) return;

        // Follow the window from monitor to monitor, and refit the art.
        var screen = GetWindow().CurrentScreen;
        if (screen != _screen)
        {
            _screen = screen;
            ObroLor.Game.Art.UiTheme.Refit();
        }

        UpdateProgress? progress;
        lock (_progressLock) progress = _progress;
        if (progress is { } current)
            _window!.SetProgress(current.Stage == UpdateStage.Downloading ? "Downloading" : "Installing", current.Done, current.Total);

        // Kept while windowed only: a restore belongs to the monitor it
        // happened on.
        var window = GetWindow();
        if (window.Mode == Window.ModeEnum.Windowed)
            _windowed = new Rect2I(window.Position, window.Size);

        var gained = _focusGained;
        // Consumed each frame, so one focus-in counts once.
        _focusGained = false;

        // _started keeps this off until StartAsync reaches the game check.
        if (_started && _status.CheckDue(DateTimeOffset.UtcNow, gained))
            _ = CheckAsync(installIfNewer: false);
    }

    /// <summary>Focus coming back is checked like an interval coming due.</summary>
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusIn) _focusGained = true;
        else if (what == NotificationWMCloseRequest && !_isVelopackHook) SavePreferences();
    }

    public override void _ExitTree()
    {
        // Stops remaining downloads and waits before the log closes.
        _quit.Cancel();
        if (!_isVelopackHook) Log("Launcher exiting");
        _log?.Dispose();
    }

    private void Quit()
    {
        // Saved here because this way out goes straight to GetTree().Quit and not through the
        // close-request handler.
        SavePreferences();
        GetTree().Quit();
    }
}
