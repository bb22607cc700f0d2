namespace ObroLor.Launcher.Core.Install;

/// <summary>
/// Which stage a progress report belongs to. Kept apart from the presentation on purpose, so a
/// report can be read without running the window.
/// </summary>
public enum UpdateStage
{
    /// <summary>Reading the manifest.</summary>
    Checking,

    /// <summary>Downloading the build's files.</summary>
    Downloading,

    /// <summary>Putting the downloaded files in place.</summary>
    Installing,

    /// <summary>Last pass: are the files right now.</summary>
    Verifying,
}
