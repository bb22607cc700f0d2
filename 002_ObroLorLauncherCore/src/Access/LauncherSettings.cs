/*
 * Turns the values embedded at publish time and the command line into one immutable settings
 * record. Resolve treats the build as a release exactly when the embedded Access address parses as
 * absolute HTTPS. Only outside a release does it read the override switches through Argument,
 * checking addresses with Loopback and sizes with WindowSizeArgument. The chosen key text is
 * base64-decoded last, so a malformed key ends up as an empty array, which Problem reports because
 * it is not 32 bytes. Problem and MovesPreRenameData are read from the finished record.
 */
using System;
using System.Globalization;
using System.IO;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Access;

/// <summary>The launcher's settings, after embedded values and any development switches.</summary>
/// <param name="AccessUrl">The Access service.</param>
/// <param name="LauncherFeed">The private feed for launcher updates.</param>
/// <param name="Channel">The default channel.</param>
/// <param name="PublicKey">The manifest signing key.</param>
/// <param name="LocalSource">A local Velopack source overriding the real feeds.</param>
/// <param name="InstallRoot">Where builds are installed.</param>
/// <param name="CaptureFolder">Where crash capture packages are archived.</param>
/// <param name="IsRelease">Whether this is a release build.</param>
/// <param name="DiscordInvite">A Discord invite, when release builds embed one.</param>
/// <param name="CheckInterval">How often the launcher asks Access for the latest version.</param>
/// <param name="LauncherData">Where launcher state is kept.</param>
/// <param name="AutoPress">A fixed widget to activate, by its <c>data-testid</c>, for unattended runs.</param>
/// <param name="WindowSize">The initial window size.</param>
/// <param name="BridgeFeed">The feed the Bridge is fetched from.</param>
/// <param name="BridgeInstallTo">Where the Bridge is installed.</param>
public sealed record LauncherSettings(
    Uri? AccessUrl,
    Uri? LauncherFeed,
    string Channel,
    byte[] PublicKey,
    string? LocalSource,
    string InstallRoot,
    string? CaptureFolder,
    bool IsRelease,
    Uri? DiscordInvite = null,
    TimeSpan? CheckInterval = null,
    string? LauncherData = null,
    string? AutoPress = null,
    (int Width, int Height)? WindowSize = null,
    Uri? BridgeFeed = null,
    string? BridgeInstallTo = null)
{
    /// <summary>
    /// Command-line switches only a development launcher honors.
    ///
    /// <para>A release must never be redirectable at someone else's feed or key
    /// from a command line, so the embedded values are final there and these are
    /// ignored entirely.</para>
    /// </summary>
    public static readonly string[] DevelopmentSwitches =
        ["--local-source", "--access-url", "--launcher-feed", "--public-key", "--install-root", "--launcher-data", "--check-every", "--auto-press", "--window-size", "--bridge-feed", "--bridge-install-to"];

    /// <summary>
    /// Whether the launcher's user data has to move to its proper home.
    /// </summary>
    /// <param name="installedByVelopack">Whether this copy's update metadata sits beside it.</param>
    public bool MovesPreRenameData(bool installedByVelopack)
        => installedByVelopack && IsRelease && LauncherData is null;

    /// <summary>Why this launcher can fetch builds, when it cannot.</summary>
    public string? Problem
        => PublicKey.Length != ManifestSigning.KeySize
            ? "This launcher has no signing key; it was built without the publish script."
            : AccessUrl is null && LocalSource is null
                ? "This launcher does not know where builds come from."
                : null;

    /// <summary>Builds the settings from embedded values and recognized switches.</summary>
    /// <param name="embedded">Values written into the launcher at publish time.</param>
    /// <param name="arguments">Command-line switches.</param>
    /// <param name="defaultInstallRoot">Where builds go when nothing says otherwise.</param>
    public static LauncherSettings Resolve(EmbeddedLauncherConfig embedded, string[] arguments, string defaultInstallRoot)
    {
        ArgumentNullException.ThrowIfNull(embedded);
        ArgumentNullException.ThrowIfNull(arguments);
        Uri? accessUrl = Https(embedded.AccessUrl);
        Uri? launcherFeed = Https(embedded.LauncherFeed);

        // A release's embedded values are final; a development build may be overridden.
        bool release = accessUrl is not null;
        // A missing embedded key becomes a string, so the value later handed to Decode is never
        // null.
        string key = embedded.PublicKey ?? string.Empty;
        string? localSource = null;
        string installRoot = defaultInstallRoot;
        TimeSpan? checkInterval = null;
        string? launcherData = null;
        string? autoPress = null;
        (int Width, int Height)? windowSize = null;

        // A release carries the Bridge's feed embedded like Access, and like the
        // rest of these developer switches a release ignores the override.
        Uri? bridgeFeed = Https(embedded.BridgeFeed);
        string? bridgeInstallTo = null;
        // Inside this branch the embedded Access address never parsed, which is why accessUrl is
        // still null when its override below falls back to it.
        if (!release)
        {
            // NumberStyles.None allows digits only, with no sign, spaces or separators. For
            // example, "--check-every 90" gives 90 seconds. "0", "-5", "1e3", a value beyond
            // int.MaxValue or an absent switch all leave the interval null.
            int? everySeconds = int.TryParse(
                Argument(arguments, "--check-every"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int s) && s > 0
                    ? s : null;
            checkInterval = everySeconds is null ? null : TimeSpan.FromSeconds(everySeconds.Value);

            // The local source is taken as given, with no check that the path exists.
            localSource = Argument(arguments, "--local-source");
            accessUrl = Loopback(Argument(arguments, "--access-url")) ?? accessUrl;
            launcherFeed = Loopback(Argument(arguments, "--launcher-feed")) ?? launcherFeed;
            // The switch may name a file holding the key or carry the key inline, and ReadKey
            // decides which by whether such a file exists.
            if (Argument(arguments, "--public-key") is { } switchedKey)
            {
                key = ReadKey(switchedKey);
            }

            installRoot = Argument(arguments, "--install-root") ?? installRoot;
            launcherData = Argument(arguments, "--launcher-data");

            // An unattended run presses one widget, named by its `data-testid`.
            autoPress = Argument(arguments, "--auto-press");

            // The window's starting size.
            windowSize = WindowSizeArgument(Argument(arguments, "--window-size"));

            // The embedded Bridge feed stays in force unless a valid override is given, just as
            // the launcher feed does above.
            bridgeFeed = Loopback(Argument(arguments, "--bridge-feed")) ?? bridgeFeed;
            bridgeInstallTo = Argument(arguments, "--bridge-install-to");
        }

        // An empty or missing embedded channel becomes "beta". --capture is read outside the
        // development branch and is not in DevelopmentSwitches, so release builds honor it too.
        return new LauncherSettings(
            accessUrl,
            launcherFeed,
            string.IsNullOrEmpty(embedded.Channel) ? "beta" : embedded.Channel,
            Decode(key),
            localSource,
            installRoot,
            Argument(arguments, "--capture"),
            release,
            Discord(embedded.DiscordInvite),
            checkInterval,
            launcherData,
            autoPress,
            windowSize,
            bridgeFeed,
            bridgeInstallTo);
    }

    /// <summary>Reads <c>--window-size WIDTHxHEIGHT</c>, in application pixels.</summary>
    /// <param name="value">The switch's argument, when one was given.</param>
    private static (int Width, int Height)? WindowSizeArgument(string? value)
    {
        // An absent switch yields no parts and fails the length check. "1280x720" gives (1280,
        // 720), while "1280X720" and "1280x720x2" give null, because the split is on lowercase x
        // and exactly two parts are required.
        string[] parts = value?.Split('x') ?? [];

        // Both dimensions are capped.
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int width) && width is > 0 and <= 16384
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int height) && height is > 0 and <= 16384
                ? (width, height)
                : null;
    }

    /// <summary>Returned only for a genuine Discord invite, so the opener cannot be fed an arbitrary address.</summary>
    /// <param name="value">The embedded invite.</param>
    private static Uri? Discord(string? value)
    {
        Uri? invite = Https(value);
        // Only these three hosts pass, so other subdomains and other HTTPS hosts make the invite
        // null rather than an address the opener would follow.
        return invite is not null && invite.Host is "discord.gg" or "discord.com" or "www.discord.com"
            ? invite
            : null;
    }

    /// <summary>Accepts only absolute HTTPS addresses.</summary>
    /// <param name="value">The address to read.</param>
    private static Uri? Https(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;

    /// <summary>Accepts HTTPS, or plain HTTP on loopback, for a local Access or feed.</summary>
    /// <param name="value">The address to read.</param>
    private static Uri? Loopback(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
                ? uri
                : null;

    /// <summary>Reads a public key given either inline or as a path.</summary>
    /// <param name="value">An inline key, or a path to one.</param>
    private static string ReadKey(string value)
        => File.Exists(value) ? File.ReadAllText(value).Trim() : value;

    /// <summary>Decodes base64, returning empty for anything malformed.</summary>
    /// <param name="base64">The encoded value.</param>
    private static byte[] Decode(string base64)
    {
        try
        {
            // Key text read from a file has already been trimmed by ReadKey, so surrounding
            // whitespace or a trailing newline does not make it malformed.
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            // Returning an empty array instead of throwing lets Resolve always finish; the bad key
            // shows up later through Problem's length check.
            return [];
        }
    }

    /// <summary>Reads a switch's value, supporting both "--name value" and "--name=value".</summary>
    /// <param name="arguments">The command line.</param>
    /// <param name="name">The switch.</param>
    private static string? Argument(string[] arguments, string name)
    {
        // The first occurrence wins, in either form. The following argument is taken as the value
        // even when it starts with "--", so "--access-url --public-key" yields "--public-key".
        for (int i = 0; i < arguments.Length; i++)
        {
            // A bare switch in last position has no value, so it is skipped and the search goes on
            // to later arguments.
            if (arguments[i] == name && i + 1 < arguments.Length)
            {
                return arguments[i + 1];
            }

            // The match is ordinal and case-sensitive, and the "=" is required, so "--access-urlx"
            // does not match "--access-url". "--name=" returns an empty string, not null.
            if (arguments[i].StartsWith(name + "=", StringComparison.Ordinal))
            {
                return arguments[i][(name.Length + 1)..];
            }
        }

        // Null means the switch was absent, which every caller in Resolve turns into its default.
        return null;
    }
}
