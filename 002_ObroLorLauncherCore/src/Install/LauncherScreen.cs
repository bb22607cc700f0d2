namespace ObroLor.Launcher.Core.Install;

/// <summary>
/// The launcher's window at a given moment – what it is <b>saying</b>, which is not the same thing
/// as what it is doing.
/// </summary>
public enum LauncherScreen
{
    /// <summary>Reading the saved code, preference and build.</summary>
    Checking,

    /// <summary>No code typed here yet.</summary>
    CodeEntry,

    /// <summary>A code is typed; the four groups of five await "Sign in".</summary>
    SignIn,

    /// <summary>The browser is open on Discord's own page and the launcher is waiting for it to come back.</summary>
    SigningIn,

    /// <summary>The account lacks the Tester role.</summary>
    NoRole,

    /// <summary>Getting the build before Play.</summary>
    Updating,

    /// <summary>Play is offered, with the <see cref="PlayMenuItem"/> actions beside it.</summary>
    Ready,

    /// <summary>A different build or channel is published.</summary>
    UpdateAvailable,

    /// <summary>Checking the game files.</summary>
    Verifying,

    /// <summary>The service could not be reached.</summary>
    Offline,

    /// <summary>The game folder is being moved.</summary>
    Moving,
}
