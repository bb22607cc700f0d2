namespace ObroLor.Launcher.Core.Install;

/// <summary>What the extra Play actions do when picked – the window maps these to its own links and buttons.</summary>
public enum PlayMenuItem
{
    /// <summary>Start check and repair of game files.</summary>
    VerifyFiles,

    /// <summary>Opens the game's folder in the operating system.</summary>
    OpenGameFolder,
}
