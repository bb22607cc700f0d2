/*
 * Passes reads through to another IDataSource and keeps the latest text of each path that was
 * found, so that Digest can fold every path and its text into one 64-bit value in ordinal path
 * order. Describe passes through unchanged, and a path that is not found adds nothing.
 */
using System.Globalization;
using System.Text;

using ObroLor.Core.Determinism;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Data;

/// <summary>
/// A data source that folds itself into a short fingerprint of the bytes actually served —
/// the digest serverinfo reports so a caller can tell that the content it reads matches the
/// copy the server is using.
///
/// It wraps another source rather than hashing a directory, so the digest describes what is read
/// and not where it lives: pointed at a checkout and at a shipped tree holding the same files, the
/// two services report the same value. Files are folded in path order, so the value does not
/// depend on the order in which they were read.
/// </summary>
public sealed class DigestingDataSource : IDataSource
{
    private const ulong Namespace = SimulationHashChannels.DataDigest;

    private readonly IDataSource _inner;
    /// <summary>
    /// Ordinal sorting fixes the fold order by the paths' characters, not by culture or by read
    /// order.
    /// </summary>
    private readonly SortedDictionary<string, string> _files = new(StringComparer.Ordinal);

    /// <summary>Wraps a source so everything read through it is folded into the digest.</summary>
    public DigestingDataSource(IDataSource inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <summary>
    /// The fingerprint of every file read through it so far: a lowercase, sixteen-digit hexadecimal
    /// value, independent of read order. Stable across the serving modes, because each mode reads
    /// the same relative paths.
    /// </summary>
    public string Digest
    {
        get
        {
            // With nothing read yet, the digest is sixteen zeros.
            ulong fold = 0;
            foreach (KeyValuePair<string, string> entry in _files)
            {
                fold = Fold(Fold(fold, entry.Key), entry.Value);
            }
            return fold.ToString("x16", CultureInfo.InvariantCulture);
        }
    }

    public string Describe(string relativePath) => _inner.Describe(relativePath);

    public string? TryReadText(string relativePath)
    {
        string? text = _inner.TryReadText(relativePath);
        if (text is not null)
        {
            // A second read of the same path replaces the earlier text, so only the latest content
            // counts.
            _files[relativePath] = text;
        }
        return text;
    }

    // UTF-8 and length-prefixed: encoding makes the value independent of the thread's culture.
    private static ulong Fold(ulong digest, string text)
    {
        // The length goes in first so that different splits differ: "ab" then "c" folds
        // differently from "a" then "bc". Every step uses the same channel, with y set to 0 for
        // the length and 1 for each byte.
        digest = SeededHash.Hash(digest, text.Length, 0, Namespace);
        foreach (byte c in Encoding.UTF8.GetBytes(text))
        {
            digest = SeededHash.Hash(digest, c, 1, Namespace);
        }
        return digest;
    }
}
