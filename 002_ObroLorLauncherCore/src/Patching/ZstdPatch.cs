/*
 * Writes a new file version as one zstd frame compressed against the whole old version as its
 * reference prefix, and rebuilds it by decompressing against that same prefix. Both directions
 * read the old file fully into memory and pin it, with the chunk buffers, for the length of the
 * native calls. The rest streams through 1 MB reads and output buffers of zstd's recommended size.
 * Create sizes the window to cover the old and new bytes together, and Apply accepts windows up to
 * the same 2 GB ceiling, so Apply can open any patch Create writes. Every zstd result passes
 * through Check, which turns error codes into InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using ZstdSharp.Unsafe;

namespace ObroLor.Launcher.Core.Patching;

/// <summary>
/// Makes and applies the launcher's update patches: zstd-compressed differences between two versions
/// of the same file.
///
/// A patch uses the file it patches as its <see cref="Methods.ZSTD_CCtx_refPrefix">reference
/// prefix</see>. To apply one you need the same bytes the patch was made against, which is why every
/// patch in the manifest names the hash of its <i>source</i> version as well as its result.
/// </summary>
public static class ZstdPatch
{
    /// <summary>Patches are made only for files up to this size.</summary>
    public const long MaxFileSize = 1024L * 1024 * 1024;

    /// <summary>The compression level used unless the caller asks for another.</summary>
    public const int DefaultLevel = 19;

    /// <summary>The largest window a patch may use (2 GB).</summary>
    private const int MaxWindowLog = 31;

    /// <summary>zstd's own floor.</summary>
    private const int MinWindowLog = 10;

    /// <summary>How much of a file one call reads at a time: plenty to be quick, little to hold.</summary>
    private const int ChunkSize = 1024 * 1024;

    /// <summary>Compresses <paramref name="newPath"/> against <paramref name="oldPath"/> into <paramref name="patchPath"/>.</summary>
    /// <returns>The size of the patch in bytes.</returns>
    public static unsafe long Create(string oldPath, string newPath, string patchPath,
        int level = DefaultLevel)
    {
        byte[] reference = File.ReadAllBytes(oldPath);
        long sourceSize = new FileInfo(newPath).Length;
        // Each file is capped at 1 GB on its own, so the span given to WindowLog is at most 2 GB,
        // which log 31 still covers.
        if (reference.Length > MaxFileSize || sourceSize > MaxFileSize)
        {
            throw new ArgumentException($"Patches are made only for files up to {MaxFileSize} bytes.");
        }

        ZSTD_CCtx_s* cctx = Methods.ZSTD_createCCtx();
        try
        {
            Check(Methods.ZSTD_CCtx_setParameter(cctx, ZSTD_cParameter.ZSTD_c_compressionLevel, level));
            // The window has to reach back across the reference and the new data together, or
            // matches against the start of the old file would fall out of range.
            Check(Methods.ZSTD_CCtx_setParameter(cctx, ZSTD_cParameter.ZSTD_c_windowLog, WindowLog(reference.Length + sourceSize)));
            // Long-distance matching is the whole point at this size: a game's pack files change in
            // scattered places far apart.
            Check(Methods.ZSTD_CCtx_setParameter(cctx, ZSTD_cParameter.ZSTD_c_enableLongDistanceMatching, 1));
            // Adds a content checksum to the frame, which zstd verifies when Apply reaches the
            // frame's end.
            Check(Methods.ZSTD_CCtx_setParameter(cctx, ZSTD_cParameter.ZSTD_c_checksumFlag, 1));
            // The frame records this size, and zstd reports an error if the bytes read from
            // newPath add up to anything else.
            Check(Methods.ZSTD_CCtx_setPledgedSrcSize(cctx, (ulong)sourceSize));

            using FileStream input = new(newPath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.SequentialScan);
            using FileStream output = new(patchPath, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize);
            byte[] inChunk = new byte[ChunkSize];
            byte[] outChunk = new byte[(int)Methods.ZSTD_CStreamOutSize()];

            // fixed stops the arrays from moving while zstd holds raw pointers to them. The prefix
            // must stay in place until the frame is finished, so everything up to the last flush
            // happens inside this block.
            fixed (byte* dictionary = reference)
            fixed (byte* src = inChunk)
            fixed (byte* dst = outChunk)
            {
                Check(Methods.ZSTD_CCtx_refPrefix(cctx, dictionary, (nuint)reference.Length));

                bool finished = false;
                do
                {
                    int read = input.Read(inChunk, 0, inChunk.Length);
                    // Example: a 2.5 MB file is read as 1 MB, 1 MB and 0.5 MB. The third read
                    // brings Position to 2.5 MB, so that chunk goes with e_end. An empty file
                    // reads 0 on the first pass and ends the frame at once.
                    bool last = input.Position >= sourceSize || read == 0;
                    ZSTD_EndDirective end = last ? ZSTD_EndDirective.ZSTD_e_end : ZSTD_EndDirective.ZSTD_e_continue;
                    ZSTD_inBuffer_s inBuffer = new() { src = src, size = (nuint)read, pos = 0 };
                    bool flushed;
                    do
                    {
                        ZSTD_outBuffer_s outBuffer = new() { dst = dst, size = (nuint)outChunk.Length, pos = 0 };
                        // Each call may fill only part of outChunk, or even none of it, and
                        // whatever it produced is written out before the loop decides whether to
                        // call again.
                        nuint rest = Check(Methods.ZSTD_compressStream2(cctx, &outBuffer, &inBuffer, end));
                        output.Write(outChunk, 0, (int)outBuffer.pos);
                        // When ending, a non-zero result means there is still more to flush.
                        flushed = last ? rest == 0 : inBuffer.pos == inBuffer.size;
                    } while (!flushed);
                    finished = last;
                } while (!finished);
            }

            output.Flush(true);
            return output.Length;
        }
        finally
        {
            Methods.ZSTD_freeCCtx(cctx);
        }
    }

    /// <summary>
    /// Rebuilds a file from its patch. The output is not hashed here — the caller compares it against
    /// the new file's hash before swapping anything in.
    /// </summary>
    public static unsafe void Apply(string oldPath, string patchPath, string outputPath)
    {
        byte[] reference = File.ReadAllBytes(oldPath);

        ZSTD_DCtx_s* dctx = Methods.ZSTD_createDCtx();
        try
        {
            // The decoder refuses frames whose window exceeds its limit, so the limit is raised to
            // the largest window Create can choose.
            Check(Methods.ZSTD_DCtx_setParameter(dctx, ZSTD_dParameter.ZSTD_d_windowLogMax, MaxWindowLog));

            using FileStream input = new(patchPath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.SequentialScan);
            using FileStream output = new(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize);
            byte[] inChunk = new byte[ChunkSize];
            byte[] outChunk = new byte[(int)Methods.ZSTD_DStreamOutSize()];

            // zstd returns 0 only once a frame is fully decoded and flushed. Starting at 1 means
            // "frame not finished", so the first chunk is not mistaken for trailing data.
            nuint lastResult = 1;
            bool started = false;
            fixed (byte* dictionary = reference)
            fixed (byte* src = inChunk)
            fixed (byte* dst = outChunk)
            {
                Check(Methods.ZSTD_DCtx_refPrefix(dctx, dictionary, (nuint)reference.Length));

                int read;
                while ((read = input.Read(inChunk, 0, inChunk.Length)) > 0)
                {
                    if (lastResult == 0)
                    {
                        throw new InvalidDataException("The patch has data after its end.");
                    }
                    ZSTD_inBuffer_s inBuffer = new() { src = src, size = (nuint)read, pos = 0 };
                    while (inBuffer.pos < inBuffer.size || lastResult > 0)
                    {
                        ZSTD_outBuffer_s outBuffer = new() { dst = dst, size = (nuint)outChunk.Length, pos = 0 };
                        lastResult = Check(Methods.ZSTD_decompressStream(dctx, &outBuffer, &inBuffer));
                        started = true;
                        output.Write(outChunk, 0, (int)outBuffer.pos);
                        // The loop stops when the frame is complete. It also stops when this
                        // chunk's input is used up and zstd left room in the output, which means
                        // it had nothing more to hand over. A full output buffer loops again
                        // because more decoded bytes may be waiting.
                        if (lastResult == 0 || inBuffer.pos == inBuffer.size && outBuffer.pos < outBuffer.size)
                        {
                            break;
                        }
                    }
                    // The frame ended with input left over: there is trailing data.
                    if (lastResult == 0 && inBuffer.pos < inBuffer.size)
                    {
                        throw new InvalidDataException("The patch has data after its end.");
                    }
                }
            }

            // started stays false only when the patch file gave no bytes at all. A non-zero
            // lastResult means the input ran out in the middle of the frame.
            if (!started || lastResult != 0)
            {
                throw new InvalidDataException("The patch ended early (it is truncated).");
            }

            output.Flush(true);
        }
        finally
        {
            Methods.ZSTD_freeDCtx(dctx);
        }
    }

    /// <summary>The smallest window (log 10 = 1 KB … 31 = 2 GB) that still covers the file pair.</summary>
    private static int WindowLog(long span)
    {
        // Doubles from 1 KB until it reaches the span or the cap. For a span of 5,000 bytes it
        // steps through 1,024, 2,048, 4,096 and 8,192, and returns 13.
        int log = MinWindowLog;
        while (log < MaxWindowLog && ((long)1 << log) < span)
        {
            log++;
        }
        return log;
    }

    private static nuint Check(nuint result)
    {
        if (Methods.ZSTD_isError(result))
        {
            throw new InvalidDataException("zstd: " + Methods.ZSTD_getErrorName(result));
        }
        return result;
    }
}
