/*
 * Wraps Velopack's update source so the release list and every package pass through signature and
 * digest checks. GetReleaseFeed fetches the channel's release list and its .sig file, hands both
 * with the public key to LauncherFeed.Open, and keeps the result in _verified before giving
 * Velopack that feed's text. DownloadReleaseEntry depends on that state: it checks the asset
 * against the stored feed, lets a plain web source fetch it, then checks the file on disk. Calls
 * must go feed first, downloads after.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher;

/// <summary>
/// Velopack's own update source, checking rather than just reading.
///
/// The release feed is accepted only once its signature verifies, and every downloaded file is
/// compared afterwards with the digest carried inside that signed feed.
/// </summary>
public sealed class SignedFeedSource : IUpdateSource
{
    private readonly HttpClient _http;
    private readonly Uri _feed;
    private readonly byte[] _publicKey;
    private readonly SimpleWebSource _downloads;
    /// <summary>
    /// Null until GetReleaseFeed has stored a feed; every download is checked against the value
    /// held here.
    /// </summary>
    private LauncherFeed _verified;

    public SignedFeedSource(HttpClient http, Uri feed, byte[] publicKey)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _publicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));

        // Fetching files is left to Velopack's plain web source at the same address; the checks
        // around it belong to this class.
        _downloads = new SimpleWebSource(feed);
    }

    /// <summary>
    /// Every release the signed feed offers, in Velopack's own feed type.
    /// </summary>
    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger,
        string appId,
        string channel,
        Guid? stagingId = null,
        VelopackAsset latestLocalRelease = null)
    {
        // For example, channel "win" gives releases.win.json, with the signature fetched from
        // releases.win.json.sig.
        var manifestName = "releases." + channel + ".json";

        // The signature first: if the feed is forged or altered nothing is even parsed, and no
        // file is named for a download. The bytes are what *this* client allows Velopack to see,
        // not the server's opinion.
        var feed = await _http.GetByteArrayAsync(new Uri(Base, manifestName)).ConfigureAwait(false);
        var signature = await _http.GetStringAsync(new Uri(Base, manifestName + ".sig")).ConfigureAwait(false);

        // An exception from Open leaves this method before _verified changes and before any feed
        // is returned.
        _verified = LauncherFeed.Open(feed, signature, _publicKey);

        return VelopackAssetFeed.FromJson(_verified.Text);
    }

    /// <summary>
    /// The file, read back and compared with the digest that arrived *inside the signed
    /// manifest*.
    /// </summary>
    public async Task DownloadReleaseEntry(
        IVelopackLogger logger,
        VelopackAsset releaseEntry,
        string localFile,
        Action<int> progress,
        CancellationToken cancelToken = default)
    {
        ArgumentNullException.ThrowIfNull(releaseEntry);

        // A download attempted before any feed was stored is refused rather than fetched
        // unchecked.
        var signed = _verified
                     ?? throw new ManifestRejectedException(
                         "The launcher update feed was not verified before a download.");

        // Check the incoming asset against the signed manifest.
        var expected = signed.Require(
            releaseEntry.FileName,
            releaseEntry.Version.ToString(),
            releaseEntry.SHA256);

        // The fetch starts only after Require has returned; its result, expected, is what the
        // finished file is compared with.
        await _downloads.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken)
            .ConfigureAwait(false);

        // Reads the completed file at localFile, so the check covers exactly the bytes written to
        // disk.
        LauncherFeed.VerifyDownload(localFile, expected);
    }

    /// <summary>
    /// The trailing slash matters: resolving a name against a base ending in …/feed would place it
    /// beside feed instead of inside it.
    /// </summary>
    private Uri Base => _feed.AbsoluteUri.EndsWith('/') ? _feed : new Uri(_feed.AbsoluteUri + "/");
}
