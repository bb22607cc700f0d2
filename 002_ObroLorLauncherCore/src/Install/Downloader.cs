/*
 * Fetches one object from an IObjectSource through a sibling .part file, so an interrupted
 * transfer leaves its bytes behind for the next call to resume from. An existing destination is
 * kept only if its length and SHA-256 both match. Otherwise the part file is extended or
 * restarted, depending on the offset the source actually served, and capped at the expected size.
 * Only a part whose hash matches is moved onto the destination.
 */
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

/// <summary>
/// Fetches objects into a staged install, resumably and verifiably.
/// </summary>
/// <remarks>
/// Both halves matter and neither is optional. A resume that trusts the size alone will happily
/// stitch a half-written file from one build onto a half-written file from another; only the
/// hash proves the bytes are the ones the manifest signed. And a hash with no resume means a
/// dropped connection throws away hundreds of megabytes, which is how a launcher teaches people
/// to give up and ask for a full installer instead.
/// </remarks>
public sealed class Downloader
{
    /// <summary>How many bytes are moved between the network and the disk at a time.</summary>
    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// Returns a body for a link starting at a requested offset, together with the offset it really
    /// starts at, which may differ from the one asked for.
    /// </summary>
    private readonly IObjectSource _source;

    /// <summary>Creates a downloader over an object source.</summary>
    public Downloader(IObjectSource source) =>
        _source = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>
    /// Downloads a verified span to a file, resuming a partial download when it can.
    /// </summary>
    /// <returns>The bytes actually transferred, which is less than <paramref name="size"/> on a resume.</returns>
    public async Task<long> DownloadAsync(
        Uri link, string destination, long size, string sha256,
        IProgress<long>? progress, CancellationToken cancellation)
    {
        // A file already at full length only passes if its content is what was signed; a file that
        // carries the right name but different bytes is exactly what this fetch exists to repair,
        // and skipping it on size alone would leave it in place forever.
        if (File.Exists(destination))
        {
            if (new FileInfo(destination).Length == size &&
                await Hashes.FileSha256Async(destination, cancellation).ConfigureAwait(false) == sha256)
            {
                // Zero because nothing was fetched; a matching file is left untouched.
                return 0;
            }

            // Removed before the part file is considered, so a wrong or short file does not stay
            // in place while a fresh copy is fetched.
            File.Delete(destination);
        }

        var part = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);

        // The part file's length is where the resume starts; with no part file the request starts
        // at zero.
        var have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part longer than the object cannot be a prefix of it, so it is discarded and the fetch
        // restarts from zero.
        if (have > size)
        {
            File.Delete(part);
            have = 0;
        }

        var transferred = 0L;
        // When have equals size the network is skipped, and the existing part goes straight to the
        // hash check below.
        if (have < size)
        {
            var (body, offset) = await _source.OpenAsync(link, have, cancellation)
                .ConfigureAwait(false);
            await using var bodyScope = body.ConfigureAwait(false);

            // The server is allowed to ignore the range. Appending when it did is how a resume
            // corrupts a file: the start arrives where the end was expected, and the hash fails.
            var mode = offset == have && have > 0 ? FileMode.Append : FileMode.Create;

            await using var stream = new FileStream(part, mode, FileAccess.Write,
                FileShare.None, BufferSize, FileOptions.Asynchronous);

            var buffer = new byte[BufferSize];
            // Starts at the appended length, or at zero after Create, so the cap below counts
            // bytes already on disk; for example, have 4096 with a served offset of 0 gives Create
            // and written 0.
            var written = stream.Length;
            while (written < size)
            {
                var read = await body.ReadAsync(buffer, cancellation).ConfigureAwait(false);
                if (read <= 0)
                {
                    // Ending short is not success: keeping the partial file is what lets the next
                    // launch continue rather than start over.
                    break;
                }

                // A server that sends more than was asked for writes past the span another file owns.
                var keep = (int)Math.Min(read, size - written);
                await stream.WriteAsync(buffer.AsMemory(0, keep), cancellation).ConfigureAwait(false);
                written += keep;
                transferred += keep;
                progress?.Report(keep);
            }

            await stream.FlushAsync(cancellation).ConfigureAwait(false);
        }

        // An empty object with no part file on disk needs no fetch; an empty part stands in for it.
        if (!File.Exists(part))
        {
            File.Create(part).Dispose();
        }

        // Measured from disk rather than from written, so the path that skipped the network is
        // checked the same way.
        var got = new FileInfo(part).Length;
        if (got < size)
        {
            throw new IOException(
                $"The download stopped at {got} of {size} bytes; it resumes from there on the next try.");
        }

        var actual = await Hashes.FileSha256Async(part, cancellation).ConfigureAwait(false);
        if (actual != sha256)
        {
            // Deleted so the next attempt starts from zero instead of resuming bytes known to be
            // wrong.
            File.Delete(part);
            throw new IntegrityException(
                $"A downloaded file did not match its signed hash and was thrown away " +
                $"(expected {sha256[..12]}, got {actual[..12]}).");
        }

        // The destination is written only here, after the hash has matched.
        File.Move(part, destination, overwrite: true);
        // Counts only the bytes written in this call; bytes resumed from an earlier part are not
        // included.
        return transferred;
    }
}

/// <summary>A downloaded span did not match the hash the signed manifest recorded for it.</summary>
public sealed class IntegrityException : Exception
{
    /// <summary>Creates the exception.</summary>
    public IntegrityException(string message) : base(message)
    {
    }

    /// <summary>Creates the exception.</summary>
    public IntegrityException()
    {
    }

    /// <summary>Creates the exception.</summary>
    public IntegrityException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
