/*
 * Two checks run before a launcher is published. VersionProblem reads the live feed and returns a
 * message when the version is already offered there. UnsignedFeeds lists the releases feeds in a
 * folder that LauncherFeed.Open rejects. Both hand their expected outcome back as a value, so the
 * caller decides how the run ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Publishing;

/// <summary>
/// Two ways an automatic publishing run ends safely instead of in a halt. Both hit in
/// practice: a release tag still on an unpublished commit, and a manifest whose content
/// went through the release workflow twice.
/// </summary>
public static class LauncherPublishGuard
{
    /// <summary>
    /// Case-insensitive matching lets lower-case "assets" and "version" bind to the properties of
    /// the classes below.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The answer for a version the live feed already offers; null when it is genuinely new.
    /// A published version is never packed again: its launcher has already been built and
    /// signed, and building it again under a new manifest_version would break the chain.
    /// </summary>
    public static string? VersionProblem(byte[]? liveFeed, string version, string channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        // A null feed is taken as nothing published yet, so every version counts as new.
        if (liveFeed is null)
        {
            return null;
        }

        FeedDto? feed;
        try
        {
            feed = JsonSerializer.Deserialize<FeedDto>(liveFeed, Options);
        }
        catch (JsonException error)
        {
            // A feed that does not parse stops the run with ManifestRejectedException instead of
            // being read as empty.
            throw new ManifestRejectedException("The live " + channel + " launcher feed is not valid JSON: " + error.Message);
        }

        // A feed without an assets list counts as empty, and versions match ignoring case, so
        // 1.2.0-RC1 equals 1.2.0-rc1.
        bool published = (feed?.Assets ?? []).Any(
            asset => string.Equals(asset.Version, version, StringComparison.OrdinalIgnoreCase));
        return published
            ? $"Launcher {version} is already in the live {channel} feed. A published version is never packed again; bump the launcher version."
            : null;
    }

    /// <summary>
    /// Every releases feed in <paramref name="folder"/> whose signature does not verify,
    /// by file name. The feed and the launcher build reach this run from different places,
    /// so a feed left behind by an older run can no longer sign the installer it advertises;
    /// every launcher already out would reject it.
    /// </summary>
    public static IReadOnlyList<string> UnsignedFeeds(string folder, byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(publicKey);
        var stale = new List<string>();
        // Only the top level of the folder is searched, and the names come back in ordinal order.
        foreach (string feed in Directory.GetFiles(folder, "releases.*.json").OrderBy(path => path, StringComparer.Ordinal))
        {
            string signature = feed + ".sig";
            try
            {
                // A missing .sig is passed as null; a feed is listed only when Open throws
                // ManifestRejectedException, and any other exception propagates.
                LauncherFeed.Open(File.ReadAllBytes(feed), File.Exists(signature) ? File.ReadAllText(signature) : null, publicKey);
            }
            catch (ManifestRejectedException)
            {
                stale.Add(Path.GetFileName(feed));
            }
        }

        return stale;
    }

    /// <summary>
    /// Holds only the fields the version check reads; anything else in the feed is ignored.
    /// </summary>
    private sealed class FeedDto
    {
        public List<AssetDto>? Assets { get; set; }
    }

    private sealed class AssetDto
    {
        public string? Version { get; set; }
    }
}
