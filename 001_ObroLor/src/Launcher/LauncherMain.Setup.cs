/*
 * Builds the launcher once the node is ready: it loads the configuration, opens the log, restores
 * preferences and window placement, creates the window and ties each of its events to a handler,
 * then picks the code stores and starts the first check. The order matters: the log opens before
 * anything that logs, preferences load before the window is restored and scaled, and _install and
 * the stores exist before Present reads them. Two test aids hook the window's ScreenShown event:
 * one saves a PNG of each screen, the other presses buttons by itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace ObroLor.Launcher;

public partial class LauncherMain
{
    public override void _Ready()
    {
        if (_isVelopackHook) return;

        _config = LauncherConfig.Load(LauncherConfig.Arguments());

        // Data from before the rename moves only when the configuration calls for it, given how
        // the launcher was installed. The returned text is logged, and it is empty when nothing
        // moved.
        var migratedFrom = _config.MovesPreRenameData(LauncherConfig.InstalledByVelopack())
            ? LauncherConfig.MovePreRenameData()
            : string.Empty;
        // First, so everything below can log.
        _log = Core.Platform.LauncherLog.Open(LauncherData);
        if (migratedFrom.Length > 0) Log(migratedFrom);
        // Replaces the placeholder status with one that knows the configured check interval.
        _status = new(_config.CheckInterval);
        _platform = Core.Manifests.GamePlatform.Current;
        Log($"Launcher starting on {_platform ?? "an unsupported system"}: channel {_config.Channel}, " +
            $"{(_config.IsRelease ? "release" : "dry run")}, launcher feed " +
            $"{_config.LauncherFeed?.AbsoluteUri ?? "none"}");
        _preferences = Core.Preferences.LauncherPreferences.Load(LauncherData);
        _notes = new(LauncherData);
        RestoreWindow();
        ObroLor.Game.Art.UiTheme.SetGuiScale(_preferences.GuiScale);
        // The window moves between monitors: keep the art fitted to the one
        // it is on.
        ObroLor.Game.Art.UiTheme.AutoScreen = () => DisplayServer.ScreenGetSize(GetWindow().CurrentScreen);
        // The starting monitor, so the per-frame check refits the art only after a real move.
        _screen = GetWindow().CurrentScreen;

        SharedLook.Install(GetTree().Root);

        _window = new LauncherWindow
        {
            Name = "Window",
            HasDiscord = _config.DiscordInvite is not null,
            CanSignIn = _config.LocalSource is null && _config.AccessUrl is not null,
        };
        AddChild(_window);
        // The handlers are started and not awaited. The checks return early while _status is busy,
        // so a second press during a check does nothing.
        _window.CodeSubmitted += code => _ = SubmitCodeAsync(code);
        _window.SignInRequested += () => _ = SignInAsync();
        _window.SignInCancelled += () => _signIn?.Cancel();
        _window.SignOutRequested += () => _ = SignOutAsync();
        _window.UseCodeRequested += useCode =>
        {
            // Switches between the code screen and the sign-in screen without touching anything
            // stored.
            if (useCode) _status.CodeNeeded();
            else _status.SignInNeeded();
            Present();
        };
        _window.PlayRequested += () => _ = PlayOrUpdateAsync();
        _window.PlayMenuChosen += item => _ = PlayMenuAsync(item);
        // Takes effect on the next launch.
        _window.GameWindowModeChosen += mode =>
        {
            _preferences = _preferences with { GameWindow = mode };
            SavePreferences();
        };
        _window.GuiScaleChosen += setting =>
        {
            _preferences = _preferences with { GuiScale = setting };
            ObroLor.Game.Art.UiTheme.SetGuiScale(setting);
            SavePreferences();
        };
        _window.SetLauncherVersion(_launcherVersion);
        // Retry also installs, but only when no version has been offered yet.
        _window.RetryRequested += () => _ = CheckAsync(_status.OfferedVersion is null);
        _window.QuitRequested += Quit;
        _window.DiscordRequested += () =>
        {
            if (_config.DiscordInvite is { } invite) OS.ShellOpen(invite.AbsoluteUri);
        };

        if (_config.CaptureFolder is { } capture)
            _window.ScreenShown += name => Capture(capture, name);
        if (_config.AutoPress is { } presses) DriveScreens(presses);

        _install = new(_config.InstallRoot, _config.PublicKey);
        // On Windows the tester code and the Discord session go into DpapiCodeStore .bin files,
        // elsewhere into FileCodeStore files; all of them sit under LauncherData.
        _codes = OperatingSystem.IsWindows()
            ? new Core.Platform.DpapiCodeStore(Path.Combine(LauncherData, "tester-code.bin"))
            : new Core.Platform.FileCodeStore(Path.Combine(LauncherData, "tester-code"));
        _sessions = OperatingSystem.IsWindows()
            ? new Core.Platform.DpapiCodeStore(Path.Combine(LauncherData, "discord-session.bin"))
            : new Core.Platform.FileCodeStore(Path.Combine(LauncherData, "discord-session"));
        // A remembered session shows as signed in at once, before any check proves it still works.
        if (Session() is { } remembered) _status.SignedIn(remembered.Name);
        _window.SetFooter(InstalledText() is { } version ? $"Installed: {version}" : "No build installed yet");
        _window.SetSettings(_preferences.GameWindow, _install.Root);

        // The player's last build still carries its notes, offline too.
        if (_install.LaunchTarget() is { Manifest: { } installed })
        {
            _window.SetPatchNotes(installed.DisplayVersion, installed.Changelog);
            _window.SetEarlierNotes(_notes.Before(installed.Version));
        }
        else _window.SetEarlierNotes(_notes.All);

        Present();
        // Not awaited: _Ready returns and the window draws while StartAsync runs.
        _ = StartAsync();
    }

    /// <summary>Presses buttons by itself: comma-separated "screen:button"
    /// pairs, each pressed a second after its screen is shown, in order.</summary>
    private void DriveScreens(string presses)
    {
        Queue<string[]> queue = new();
        // For "main:play, ready:quit" the queue holds [main, play] then [ready, quit]. Only the
        // head pair is matched, so presses happen strictly in order and a screen shown out of turn
        // is ignored. "a:b:c" splits into a and "b:c".
        foreach (var press in presses.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            queue.Enqueue(press.Split(':', 2));

        _window.ScreenShown += screen =>
        {
            if (queue.Count == 0 || queue.Peek() is not [var name, var button] || name != screen) return;
            // Dequeued at once, so the same screen shown again before the timer fires does not
            // press twice.
            queue.Dequeue();
            GetTree().CreateTimer(1).Timeout += () => GD.Print($"auto-press {button}: {_window.Press(button)}");
        };
    }

    /// <summary>Saves what the window shows as a PNG, named for the system and the screen.</summary>
    private void Capture(string folder, string screen)
    {
        Directory.CreateDirectory(folder);
        // Anything but Windows is named linux in the file name.
        var system = OperatingSystem.IsWindows() ? "windows" : "linux";
        GetViewport().GetTexture().GetImage().SavePng(Path.Combine(folder, $"launcher-{system}-{screen}.png"));
    }
}
