/*
 * Holds the launcher's self-update rules outside the UI: a marker file for a downloaded but
 * unapplied version, a fallback download address, and short status phrases for failures.
 * MarkPending writes the version into the marker in a folder, and a later TakeUnapplied in that
 * same folder reads it and deletes it, so each marker is reported at most once. DownloadPage and
 * ShortReason are pure and only shape what the window shows when an update cannot go ahead.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

/// <summary>Rules for the launcher updating itself, kept apart from the UI so they stay testable.</summary>
public static class LauncherSelfUpdate
{
    /// <summary>
    ///     Left in the launcher folder when an update downloads, because its new files cannot take
    ///     the place of the copy already running. The next start finds it and checks again.
    /// </summary>
    public const string PendingFile = "launcher-update-pending";

    /// <summary>
    ///     Where to send somebody when the download is refused: the root of the site the feed is
    ///     served from.
    /// </summary>
    public static Uri DownloadPage(Uri feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        // A relative "/" resolves against the feed to the root path and keeps the scheme, host and
        // port, so a feed at a nested path on port 8443 gives the site root on port 8443, with no
        // query.
        return new Uri(feed, "/");
    }

    /// <summary>
    ///     A short reason for the status line. The detail stays in the log.
    /// </summary>
    public static string ShortReason(Exception exception)
    {
        // Arms are tried in order and the first match wins. A 404 is caught before the general
        // status-code arm, and an HttpRequestException with no status code, such as a failed
        // connection, falls through to "could not be reached". Any cancellation, including
        // HttpClient's TaskCanceledException on a timeout, reads as no answer in time.
        return exception switch
        {
            BridgeFailedException bridge => bridge.Message,
            HttpRequestException { StatusCode: HttpStatusCode.NotFound } => "the update files are missing on the server",
            HttpRequestException { StatusCode: not null } => "the update server refused the download",
            HttpRequestException or SocketException or TimeoutException => "the update server could not be reached",
            OperationCanceledException => "the update server did not answer in time",
            ManifestRejectedException rejected when rejected.Message.Contains("not signed", StringComparison.Ordinal) =>
                "the update feed is not signed with this launcher's key",
            ManifestRejectedException => "the downloaded update did not match its signature",
            IOException or UnauthorizedAccessException => "the update could not be saved on this PC",
            _ => "something went wrong, see launcher.log",
        };
    }

    /// <summary>
    /// Creates the folder if needed and overwrites any earlier marker, so only the last version
    /// written is kept. The version is stored as given, and TakeUnapplied trims it.
    /// </summary>
    public static void MarkPending(string folder, string version)
    {
        ArgumentNullException.ThrowIfNull(folder);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, PendingFile), version);
    }

    /// <summary>
    ///     Takes the version off file when an update has downloaded but is yet to apply.
    ///     Returns it once, and nothing when it is the version already running.
    /// </summary>
    public static string? TakeUnapplied(string folder, string currentVersion)
    {
        ArgumentNullException.ThrowIfNull(folder);
        string path = Path.Combine(folder, PendingFile);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // The marker is deleted before the version is compared, so it is consumed even when it
            // names the running version or is blank. A blank file gives null, and so does "1.4-RC"
            // when "1.4-rc" is running, because the comparison ignores case.
            string version = File.ReadAllText(path).Trim();
            File.Delete(path);
            return version.Length == 0 || string.Equals(version, currentVersion, StringComparison.OrdinalIgnoreCase) ? null : version;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed read or delete gives null. If only the delete failed, the marker stays and
            // is read again on the next start.
            return null;
        }
    }
}
