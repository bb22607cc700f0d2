/*
 * The Godot node that runs the whole launcher; its parts share the state held here and keep out
 * the runs that Velopack's hooks start. _Ready wires the window, StartAsync updates the launcher
 * itself before it checks the game, the button handlers change _status, and _Process polls each
 * frame. Every path ends in Present, which draws _status into _window.
 */
using System;
using System.Threading;
using Godot;

namespace ObroLor.Launcher;

/// <summary>
/// Entry point for the Godot launcher.
/// </summary>
public partial class LauncherMain : Node
{
    /// <summary>
    /// Cancelled when the launcher leaves or hands over to an update, so pending downloads and
    /// waits stop. Several catch filters read IsCancellationRequested to tell this shutdown apart
    /// from other cancellation.
    /// </summary>
    private readonly CancellationTokenSource _quit = new();

    private ObroLor.Launcher.Core.Access.LauncherSettings _config;
    private LauncherWindow _window;
    private ObroLor.Launcher.Core.Install.GameInstall _install;
    private ObroLor.Launcher.Core.Platform.ICodeStore _codes;
    private ObroLor.Launcher.Core.Platform.ICodeStore _sessions;
    /// <summary>
    /// Set only while a Discord sign-in waits, so the cancel button has something to cancel; null
    /// otherwise.
    /// </summary>
    private CancellationTokenSource? _signIn;
    /// <summary>The game's platform, or null on a system no build supports.</summary>
    private string? _platform;
    private ObroLor.Launcher.Core.Install.LauncherStatus _status = new();
    private string _launcherVersion = "dev";
    private ObroLor.Launcher.Core.Preferences.LauncherPreferences _preferences =
        ObroLor.Launcher.Core.Preferences.LauncherPreferences.Default;
    private bool _isVelopackHook;
    private bool _focusGained;
    private int _screen = -1;
    private bool _started;
    private ObroLor.Launcher.Core.Install.UpdateCheck? _offer;
    private ObroLor.Launcher.Core.Preferences.PatchNotesHistory? _notes;
    /// <summary>
    /// The last windowed position and size, kept apart because a maximised or full-screen window no
    /// longer shows them.
    /// </summary>
    private Rect2I? _windowed;
    private ObroLor.Launcher.Core.Platform.LauncherLog? _log;
    /// <summary>
    /// Written by download callbacks that may run off the main thread and read every frame, so
    /// every access takes _progressLock. Null means no progress bar is drawn.
    /// </summary>
    private ObroLor.Launcher.Core.Install.UpdateProgress? _progress;
    private readonly object _progressLock = new();

    /// <summary>
    /// One client shared by the feeds, sign-in and access calls; each request is cut off after 30
    /// seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Velopack's install and update hooks start this process with --veloapp-
    // arguments: those runs quit before anything else happens.
    public override void _EnterTree()
    {
        var arguments = Godot.OS.GetCmdlineArgs();
        if (Array.Exists(arguments, argument => argument.StartsWith("--veloapp-", StringComparison.Ordinal)))
        {
            // Makes _Ready, _Process and the close handling do nothing while the tree quits.
            _isVelopackHook = true;
            GetTree().Quit();
            return;
        }

        // Ordinary runs still pass their arguments through Velopack's startup before the scene is
        // ready.
        Velopack.VelopackApp.Build().SetArgs(arguments).Run();
    }
}
