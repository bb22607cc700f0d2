/*
 * Decides what the chevron menu beside Play offers and whether each entry can be picked, without
 * touching a button or the disk. IsEnabled combines a LauncherStatus with two facts the caller
 * reads from disk: whether a current build is installed and whether the install folder exists.
 * Label turns each entry into its text.
 */
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Install;

namespace ObroLor.Launcher.Core.Install;

/// <summary>
///     The pieces behind the chevron at the edge of the Play button: what it offers, and when each
///     entry may be picked. Kept pure — no button, no filesystem — so the rule about being offline
///     can be tested without a window, the same shape as <see cref="LauncherStatus" />.
/// </summary>
public static class PlayMenu
{
    /// <summary>
    /// A fixed list with verify first, shared by every caller.
    /// </summary>
    public static IReadOnlyList<PlayMenuItem> Items { get; } = [PlayMenuItem.VerifyFiles, PlayMenuItem.OpenGameFolder];

    /// <summary>
    ///     A scan needs a build there to scan; opening the folder needs only the folder on disk.
    /// </summary>
    public static bool IsEnabled(PlayMenuItem item, LauncherStatus status, bool hasCurrentBuild, bool installFolderExists)
    {
        // Status is required even for the folder entry, which ignores it.
        ArgumentNullException.ThrowIfNull(status);

        return item switch
        {
            // Busy covers every other job; Ready rules out a server that could not be asked.
            PlayMenuItem.VerifyFiles => hasCurrentBuild && status is { Busy: false, Screen: LauncherScreen.Ready },

            // Nothing is downloaded or run, so there is nothing about being online to protect.
            PlayMenuItem.OpenGameFolder => installFolderExists,

            _ => false,
        };
    }

    public static string Label(PlayMenuItem item)
    {
        // An entry with no text of its own shows its enum name rather than a blank.
        return item switch
        {
            PlayMenuItem.VerifyFiles   => "Verify files",
            PlayMenuItem.OpenGameFolder => "Open game folder",
            _                          => item.ToString(),
        };
    }
}
