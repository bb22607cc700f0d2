/*
 * Manages one save folder and three siblings named by suffix: .tmp for staging, .prev for the last
 * intact save, and .damaged for one that failed its check. Write fills .tmp, flushes and verifies
 * it, moves the current folder aside, then renames .tmp into place. TryRead tries the folder first
 * and .prev second, so a stop after the move aside but before the rename still loads the
 * predecessor. A leftover .tmp is deleted by the next Write.
 */
using System.Diagnostics;

namespace ObroLor.Core.Persistence;

/// <summary>
/// One directory's worth of save, owning every rule about how that directory is
/// written, retired, and read back — so the two hosts have exactly one answer to
/// "did this reach the disk, and is there still one to load afterward", and neither
/// has a path-handling rule of its own to get wrong at the worst moment.
///
/// <para>Writing is a three-step promote, never a write in place: the save goes to a
/// sibling temporary folder, is read back and verified, and only then replaces what
/// was there. A crash, a full disk, or a yanked drive at any step leaves the previous
/// save as it was.</para>
/// </summary>
public sealed class SaveSlot
{
    public const string ManifestFile = "manifest.json";
    public const string WorldFile = "world.bin";

    public SaveSlot(string directory)
    {
        // A name made only of slashes trims to empty, which Path.GetFullPath also rejects.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Trailing separators are trimmed so the suffixes attach to the folder name: "saves/w/"
        // becomes ".../saves/w", giving ".../saves/w.prev" and not a .prev folder inside the save.
        Directory = Path.GetFullPath(directory.TrimEnd('/', '\\'));
    }

    public string Directory { get; }

    /// <summary>The save before the last SaveNow — kept so one bad save does not end the game.</summary>
    public string PreviousDirectory => Directory + ".prev";

    /// <summary>Where an incoming save is staged before it is verified and put in place.</summary>
    public string TempDirectory => Directory + ".tmp";

    /// <summary>A save that failed verification after it was moved aside, kept for inspection.</summary>
    public string DamagedDirectory => Directory + ".damaged";

    /// <summary>True when there is something intact-looking to start from — the save or its predecessor.</summary>
    public bool HasSave => HasFiles(Directory) || HasFiles(PreviousDirectory);

    /// <summary>
    /// Test seam: runs at each named step of Write, so a test can force a failure
    /// exactly there — which is the only way to prove the promotion contract rather
    /// than assume it. Left null in production.
    /// </summary>
    internal Action<string>? BeforeStep { get; set; }

    public SaveResult Write(WorldSave save)
    {
        ArgumentNullException.ThrowIfNull(save);
        Stopwatch watch = Stopwatch.StartNew();

        byte[] manifest = save.Manifest.ToJson();
        // Summed as long so two large blobs cannot overflow int; the size is reported even when
        // the write fails.
        long bytes = manifest.Length + (long)save.WorldArray.Length;

        try
        {
            // A leftover folder from a write that died mid-way is not part of the
            // save; it is discarded before anything is written, never promoted.
            DeleteIfPresent(TempDirectory);
            System.IO.Directory.CreateDirectory(TempDirectory);

            Step("world");
            WriteDurably(Path.Combine(TempDirectory, WorldFile), save.WorldArray);
            Step("manifest");
            WriteDurably(Path.Combine(TempDirectory, ManifestFile), manifest);
            // World first, manifest second: the manifest names the world's size and
            // checksum, so a folder that has only the manifest does not look complete
            // to a reader that only checks for files.

            Step("verify");
            // Throws on any mismatch or undecodable blob, and the catch below turns that into a
            // failed result before the current save is touched.
            Verify(TempDirectory, save.WorldArray, manifest);

            Step("retire");
            // Retire must come before the move, because Directory.Move fails when the destination
            // exists; if the process stops between the two, TryRead finds no current folder and
            // falls back to .prev.
            Retire();

            Step("promote");
            System.IO.Directory.Move(TempDirectory, Directory);
            return new SaveResult(true, string.Empty, bytes, save.CaptureMilliseconds,
                watch.Elapsed.TotalMilliseconds, save.Counts);
        }
        catch (Exception error) when
            (error is IOException or UnauthorizedAccessException or SaveLoadException or InvalidOperationException)
        {
            // Only these exception types become a failed result; any other type, or anything
            // ToJson throws before the try, propagates to the caller.
            return new SaveResult(false, error.Message, bytes, save.CaptureMilliseconds,
                watch.Elapsed.TotalMilliseconds, save.Counts);
        }
    }

    /// <summary>
    /// The freshest readable copy of this slot: the save, or its predecessor when the
    /// save itself could not be read back — one bad promotion does not end the game.
    /// </summary>
    public bool TryRead(out WorldSave? save, out LoadRefusal refusal, out string message)
    {
        save = null;
        refusal = LoadRefusal.NoSave;
        message = "There is no saved world.";

        foreach (string folder in new[] { Directory, PreviousDirectory })
        {
            if (!HasFiles(folder))
            {
                continue;
            }

            try
            {
                save = ReadIntact(folder);
                return true;
            }
            catch (SaveLoadException error)
            {
                // The current folder's failure always sets the reported reason; the predecessor's
                // does so only when the current folder had no files. For example, a checksum
                // mismatch in the current folder and an unreadable predecessor report
                // ChecksumMismatch.
                if (folder == Directory || refusal == LoadRefusal.NoSave)
                {
                    refusal = error.Reason;
                    message = error.Message;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                if (folder == Directory || refusal == LoadRefusal.NoSave)
                {
                    refusal = LoadRefusal.Unreadable;
                    message = "The save could not be read: " + error.Message;
                }
            }
        }

        // With no files in either folder the defaults report NoSave; exception types not caught
        // above propagate.
        return false;
    }

    /// <summary>The manifest of the intact save, for the hosts that report what is on disk.</summary>
    public SaveManifest? TryReadManifest()
    {
        // Both files are read and checked in full, so the manifest may come from the predecessor
        // when the current save is damaged.
        return TryRead(out WorldSave? save, out _, out _) ? save!.Manifest : null;
    }

    /// <summary>
    /// Set this slot's save aside without writing a new one. The same retirement a
    /// SaveNow uses: an intact save becomes the new predecessor, a damaged one is set aside.
    /// </summary>
    public void Archive() => Retire();

    private static bool HasFiles(string folder) =>
        File.Exists(Path.Combine(folder, ManifestFile)) && File.Exists(Path.Combine(folder, WorldFile));

    private static WorldSave ReadIntact(string folder)
    {
        SaveManifest manifest = SaveManifest.Parse(File.ReadAllBytes(Path.Combine(folder, ManifestFile)));
        byte[] world = File.ReadAllBytes(Path.Combine(folder, WorldFile));

        // Size is compared first, so a truncated file is refused without its CRC being computed.
        if (manifest.WorldBytes != world.Length || manifest.WorldCrc != Crc32.Of(world))
        {
            throw new SaveLoadException(LoadRefusal.ChecksumMismatch,
                "The world file does not match its manifest (size or checksum): it is damaged.");
        }

        // Prove the envelope opens at all before this slot is chosen, so a file whose
        // checksum matches its own corrupt envelope does not pass as intact.
        SaveInput.Open(world, null);
        // Counts and capture time are known only when a world is captured, so a save read back
        // carries default counts and zero.
        return new WorldSave(manifest, world, default, 0);
    }

    /// <summary>
    /// Set the current save folder aside: an intact save becomes the new
    /// predecessor, everything else is set aside for inspection. A lone
    /// predecessor is never redirected or deleted.
    /// </summary>
    private void Retire()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return;
        }

        // A folder that exists but lacks either file, or that fails ReadIntact, goes to .damaged;
        // every retirement reads and checks the whole save again.
        if (HasFiles(Directory) && IsIntact(Directory))
        {
            // The older predecessor is deleted first because Directory.Move fails when its
            // destination exists; the same holds for .damaged below.
            DeleteIfPresent(PreviousDirectory);
            System.IO.Directory.Move(Directory, PreviousDirectory);
        }
        else
        {
            DeleteIfPresent(DamagedDirectory);
            System.IO.Directory.Move(Directory, DamagedDirectory);
        }
    }

    private static bool IsIntact(string folder)
    {
        try
        {
            // Only these three exception types mean not intact; any other type propagates to
            // Retire's caller.
            ReadIntact(folder);
            return true;
        }
        catch (Exception error) when (error is SaveLoadException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void WriteDurably(string path, byte[] bytes)
    {
        using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        // flushToDisk asks the operating system to push the bytes to the device, not only out of
        // the stream's buffer, before Verify reads them back.
        stream.Flush(flushToDisk: true);
    }

    private static void Verify(string folder, byte[] world, byte[] manifest)
    {
        byte[] worldBack = File.ReadAllBytes(Path.Combine(folder, WorldFile));
        byte[] manifestBack = File.ReadAllBytes(Path.Combine(folder, ManifestFile));

        if (!worldBack.AsSpan().SequenceEqual(world) || !manifestBack.AsSpan().SequenceEqual(manifest))
        {
            throw new IOException("The save read back differs from what was written.");
        }

        SaveManifest.Parse(manifestBack);
        // Both blobs must be readable before they replace what was there: a world
        // file that cannot be decoded would fail on the next load.
        WorldSaveCodec.Decode(worldBack, null);
    }

    private static void DeleteIfPresent(string folder)
    {
        if (System.IO.Directory.Exists(folder))
        {
            System.IO.Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Does nothing when no hook is set; a hook that throws stops Write at that named step.
    /// </summary>
    private void Step(string name) => BeforeStep?.Invoke(name);
}
