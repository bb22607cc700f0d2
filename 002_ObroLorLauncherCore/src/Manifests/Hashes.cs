/*
 * SHA-256 as lowercase hex, the one spelling both the publishing and the installing side write and
 * compare.
 */
using System.Security.Cryptography;

namespace ObroLor.Launcher.Core.Manifests;

/// <summary>The content hashes manifests name files by.</summary>
public static class Hashes
{
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static string FileSha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static async Task<string> FileSha256Async(string path, CancellationToken cancellation)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false));
    }

    /// <summary>Whether the text is 64 lowercase hex digits, as <see cref="Sha256Hex"/> writes them.</summary>
    public static bool IsSha256Hex(string? text) =>
        text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
