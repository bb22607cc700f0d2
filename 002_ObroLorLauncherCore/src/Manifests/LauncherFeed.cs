/*
 * A Velopack releases feed that verified under the launcher's key. Open checks the detached base64
 * signature before anything is parsed; Require then answers only for an asset the signed feed
 * lists with that exact version and digest, and VerifyDownload compares the file written to disk
 * with that signed entry.
 */
using System.Text;
using System.Text.Json;

namespace ObroLor.Launcher.Core.Manifests;

/// <summary>The launcher's own releases feed, as signed.</summary>
public sealed class LauncherFeed
{
    private readonly IReadOnlyList<LauncherAsset> _assets;

    private LauncherFeed(string text, IReadOnlyList<LauncherAsset> assets)
    {
        Text = text;
        _assets = assets;
    }

    /// <summary>The feed's JSON exactly as signed.</summary>
    public string Text { get; }

    /// <summary>
    /// Verifies <paramref name="feed"/> against the base64 signature text and reads its assets.
    /// </summary>
    /// <exception cref="ManifestRejectedException">The signature is missing or wrong ("not signed"), or the feed is not a releases feed.</exception>
    public static LauncherFeed Open(byte[] feed, string? signatureText, byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(feed);
        if (!SignedText.Verifies(feed, signatureText, publicKey))
        {
            throw new ManifestRejectedException("The launcher update feed is not signed with this launcher's key.");
        }

        try
        {
            using var document = JsonDocument.Parse(feed);
            var assets = new List<LauncherAsset>();
            if (SignedText.Property(document.RootElement, "Assets") is { ValueKind: JsonValueKind.Array } list)
            {
                foreach (JsonElement asset in list.EnumerateArray())
                {
                    assets.Add(new LauncherAsset(
                        SignedText.String(asset, "FileName") ?? string.Empty,
                        SignedText.String(asset, "Version") ?? string.Empty,
                        SignedText.String(asset, "SHA256") ?? string.Empty,
                        SignedText.Property(asset, "Size") is { ValueKind: JsonValueKind.Number } size ? size.GetInt64() : -1));
                }
            }

            return new LauncherFeed(Encoding.UTF8.GetString(feed), assets);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            throw new ManifestRejectedException("The launcher update feed is not a releases feed: " + exception.Message);
        }
    }

    /// <summary>The signed entry for a file about to be downloaded, which must match what was asked for.</summary>
    /// <exception cref="ManifestRejectedException">The signed feed does not list this file at this version and digest.</exception>
    public LauncherAsset Require(string fileName, string version, string sha256) =>
        _assets.FirstOrDefault(asset => asset.FileName == fileName
                                        && string.Equals(asset.Version, version, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(asset.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
        ?? throw new ManifestRejectedException($"The signed launcher feed does not list {fileName} {version} with that digest.");

    /// <summary>Checks the downloaded file against its signed entry.</summary>
    /// <exception cref="ManifestRejectedException">The file's size or SHA-256 differs from the signed entry.</exception>
    public static void VerifyDownload(string localFile, LauncherAsset expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        if ((expected.Size >= 0 && new FileInfo(localFile).Length != expected.Size)
            || !string.Equals(Hashes.FileSha256(localFile), expected.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new ManifestRejectedException($"The downloaded {expected.FileName} does not match the signed launcher feed.");
        }
    }
}

/// <summary>One package the signed launcher feed lists; a <paramref name="Size"/> of -1 means the feed gave none.</summary>
public sealed record LauncherAsset(string FileName, string Version, string Sha256, long Size);

/// <summary>The detached-signature and JSON reading the launcher's signed lists share.</summary>
internal static class SignedText
{
    /// <summary>Whether the base64 signature text verifies these bytes; missing or malformed text does not.</summary>
    public static bool Verifies(byte[] body, string? signatureText, byte[] publicKey)
    {
        try
        {
            return signatureText is not null
                   && ManifestSigning.Verify(body, Convert.FromBase64String(signatureText.Trim()), publicKey);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>A property by name ignoring case, or null.</summary>
    public static JsonElement? Property(JsonElement element, string name) =>
        element.ValueKind != JsonValueKind.Object
            ? null
            : element.EnumerateObject().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(p => (JsonElement?)p.Value).FirstOrDefault();

    public static string? String(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
}
