/*
 * Handles the launcher's own installers rather than game builds. ReadListAsync fetches
 * installers.json and its detached signature from the feed folder and passes both to
 * LauncherInstallers.Open. An entry from that list drives DownloadInstallerAsync, which downloads
 * through the same Downloader the game updater uses and checks the file against the entry twice.
 * The remaining helpers build install paths and rewrite newline-separated development arguments
 * for a launcher started from a new feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

/// <summary>
/// Fetches and checks signed launcher installers, and prepares the arguments a
/// newly installed launcher is started with.
/// </summary>
public static class LauncherBridge
{
    /// <summary>
    /// A relative folder name. Nothing in this class combines it with a root.
    /// </summary>
    public const string DownloadFolder = "bridge";

    /// <summary>
    /// How long a successor must have been alive to count as having opened.
    /// </summary>
    public static readonly TimeSpan StartedAfter = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Reads and loads the signed installer list.
    /// </summary>
    public static async Task<LauncherInstallers> ReadListAsync(HttpClient http, Uri feed, byte[] publicKey, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(http);
        var root = Folder(feed);
        // The list is read as raw bytes, so Open checks exactly the bytes that were served, while
        // the signature is read as text.
        var body = await http.GetByteArrayAsync(new Uri(root, "installers.json"), cancellation).ConfigureAwait(false);
        var signature = await http.GetStringAsync(new Uri(root, "installers.json.sig"), cancellation).ConfigureAwait(false);
        return LauncherInstallers.Open(body, signature, publicKey);
    }

    /// <summary>
    /// Downloads the offered installer into the download folder and checks it
    /// against the signed list.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(HttpClient http, Uri feed, LauncherInstaller installer, string folder, IProgress<long>? progress, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(installer);

        // The file name comes from the signed list and is combined unchanged with the given
        // folder.
        var destination = Path.Combine(folder, installer.File);
        try
        {
            await new Downloader(new HttpObjectSource(http))
                .DownloadAsync(new Uri(Folder(feed), installer.File), destination, installer.Size, installer.Sha256, progress, cancellation)
                .ConfigureAwait(false);
        }
        catch (IntegrityException x)
        {
            // Only integrity failures are turned into a rejection. HTTP errors and cancellation
            // pass through unchanged.
            throw new ManifestRejectedException($"The downloaded {installer.File} did not match the signed installer list: {x.Message}");
        }

        // After the download, the file on disk is checked once more against the signed entry
        // before its path is returned.
        LauncherInstallers.VerifyDownload(destination, installer);
        return destination;
    }

    /// <summary>
    /// The folder a pack is installed to on Windows, named after the pack.
    /// </summary>
    public static string WindowsInstallFolder(string localAppData, string packId) => Path.Combine(localAppData, packId);

    /// <summary>
    /// The program under the "current" folder of an installation folder.
    /// </summary>
    public static string InstalledProgram(string installFolder, string program) => Path.Combine(installFolder, "current", program);

    /// <summary>
    /// Repoints --launcher-feed inside development arguments at a new feed while
    /// leaving the rest untouched, and drops any --bridge-feed and
    /// --bridge-install-to settings.
    /// </summary>
    public static string? DevelopmentArgumentsFor(string? value, Uri newFeed)
    {
        ArgumentNullException.ThrowIfNull(newFeed);
        // Null or whitespace input yields null. Input whose arguments are all removed yields an
        // empty string instead.
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Each line is one argument. Lines are trimmed and blank lines dropped, so the indexes
        // below step over real arguments only.
        var arguments = new List<string>(value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Worked example: the lines --bridge-feed, X, --launcher-feed, Y become --launcher-feed
        // followed by the new feed's AbsoluteUri. A --launcher-feed on the last line has no value
        // to replace and is kept as it is.
        for (int index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (argument == "--bridge-feed" || argument == "--bridge-install-to")
            {
                // The flag and its value are removed together, or the flag alone when it is the
                // last line. The index is then stepped back so the argument that moved into this
                // slot is examined too.
                arguments.RemoveRange(index, Math.Min(2, arguments.Count - index));
                index--;
            }
            else if (arguments[index].StartsWith("--bridge-feed=", StringComparison.Ordinal) ||
                     arguments[index].StartsWith("--bridge-install-to=", StringComparison.Ordinal))
            {
                // The name=value form is a single line, so only that line is removed.
                arguments.RemoveAt(index);
                index--;
            }
            else if (argument == "--launcher-feed" && index + 1 < arguments.Count)
                arguments[index + 1] = newFeed.AbsoluteUri;
            else if (arguments[index].StartsWith("--launcher-feed=", StringComparison.Ordinal))
                arguments[index] = "--launcher-feed=" + newFeed.AbsoluteUri;
        }

        // The result is joined with newline characters, the same separator the input was split on.
        return string.Join("\n", arguments);
    }

    private static Uri Folder(Uri feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        // Adding the trailing slash makes relative resolution append to the feed path. With it, a
        // feed ending in /launcher resolves installers.json to /launcher/installers.json. Without
        // it, the last segment would be replaced.
        return feed.AbsoluteUri.EndsWith('/') ? feed : new Uri(feed.AbsoluteUri + "/");
    }
}

/// <summary>
/// Carries only a message and an optional inner exception.
/// </summary>
public sealed class BridgeFailedException : Exception
{
    public BridgeFailedException() { }
    public BridgeFailedException(string message) : base(message) { }
    public BridgeFailedException(string message, Exception inner) : base(message, inner) { }
}
