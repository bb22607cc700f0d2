/*
 * Copies named entries from an old data folder to a new one and checks each copy against its
 * source by length and SHA-256. The old folder stays in place with a note file that marks it as
 * moved, and every entry point first asks WasMoved of the source, so later launches do nothing.
 * MoveRoot tries a single rename when the destination is missing or empty, and otherwise falls
 * back to MoveOnce. MoveOnceIntoReusedFolder first sets aside an earlier build's data in the
 * destination, so MoveOnce does not meet it as conflicts. Entries already identical at the
 * destination are skipped silently, and differing ones are reported, never overwritten.
 */
using System.Security.Cryptography;

namespace ObroLor.Core.Persistence;

/// <param name="Moved">What was copied, verified and now live at the destination.</param>
/// <param name="Conflicts">Entries for which both folders already hold content that differs; never
/// overwritten.</param>
/// <param name="Renamed">The whole old folder was renamed into place in one operation, rather than
/// entry by entry.</param>
public sealed record FolderMoveResult(
    IReadOnlyList<string> Moved, IReadOnlyList<string> Conflicts, bool Renamed = false)
{
    /// <summary>
    /// This is also true when every entry was skipped because it was absent or already identical at
    /// the destination, so it does not mean the destination is empty.
    /// </summary>
    public bool NothingToDo => Moved.Count == 0 && Conflicts.Count == 0;
}

/// <summary>
/// Moves the on-disk directories this build writes from their pre-rename location to their current
/// one, once.
/// </summary>
/// <remarks>
/// Every file the old layout had is kept, and a copy is checked against its original before the old
/// folder is written off as moved.
/// </remarks>
public static class FolderMove
{
    public const string NoteFile = "MOVED-TO-OBROLOR.txt";
    public const string SetAsideFolder = "kept-from-0.1";

    /// <remarks>
    /// Note files written by earlier builds; a folder holding one counts as already moved.
    /// </remarks>
    public static readonly IReadOnlyList<string> EarlierNoteFiles =
        ["MOVED-TO-ANTIQUUS-MUNDUS.txt"];

    /// <summary>
    /// Either the current note or any earlier build's note counts, so a folder moved by an older
    /// build is not moved again.
    /// </summary>
    public static bool WasMoved(string folder) =>
        File.Exists(Path.Combine(folder, NoteFile)) ||
        EarlierNoteFiles.Any(note => File.Exists(Path.Combine(folder, note)));

    /// <summary>
    /// When the folder holds an earlier build's note, moves the given entries and that note into
    /// <see cref="SetAsideFolder"/> inside it. Without such a note nothing is touched.
    /// </summary>
    /// <returns>The entries that were set aside.</returns>
    public static IReadOnlyList<string> SetAsideEarlierBackup(string folder, IReadOnlyList<string> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The earlier note goes along with the entries it describes.
        var note = EarlierNoteFiles.FirstOrDefault(name => File.Exists(Path.Combine(folder, name)));
        // A destination without an earlier note is left alone, even if it holds entries with the
        // same names.
        if (note is null)
        {
            return Array.Empty<string>();
        }

        var aside = Path.Combine(folder, SetAsideFolder);
        Directory.CreateDirectory(aside);

        var setAside = new List<string>();
        // The note is appended last, so it moves after the entries it describes. The clash check
        // runs per entry, so entries moved before a clash stay set aside when the exception is
        // thrown.
        foreach (var entry in entries.Append(note))
        {
            var from = Path.Combine(folder, entry);
            var beside = Path.Combine(aside, entry);
            if ((File.Exists(from) || Directory.Exists(from)) &&
                (File.Exists(beside) || Directory.Exists(beside)))
            {
                throw new IOException($"{beside} already exists; nothing was set aside over it.");
            }

            // Entries missing from the folder are skipped and left out of the returned list.
            if (File.Exists(from))
            {
                File.Move(from, beside);
                setAside.Add(entry);
            }
            else if (Directory.Exists(from))
            {
                Directory.Move(from, beside);
                setAside.Add(entry);
            }
        }
        return setAside;
    }

    /// <summary>
    /// <see cref="MoveOnce"/> into a folder that may hold an earlier build's data: that data is set
    /// aside first. Returns what was set aside too, so a caller reporting the resulting layout can
    /// say it.
    /// </summary>
    public static FolderMoveResult MoveOnceIntoReusedFolder(
        string from, string to, IReadOnlyList<string> entries, out IReadOnlyList<string> setAside)
    {
        setAside = Array.Empty<string>();
        // This is checked here as well as in MoveOnce, so nothing in the destination is set aside
        // when there is nothing to move in.
        if (!Directory.Exists(from) || WasMoved(from))
        {
            return new FolderMoveResult(Array.Empty<string>(), Array.Empty<string>());
        }

        setAside = SetAsideEarlierBackup(to, entries);
        return MoveOnce(from, to, entries);
    }

    /// <summary>
    /// <see cref="MoveOnce"/> for a whole root. A missing or empty destination is taken whole, by a
    /// single rename of the old folder. A destination that already has content is filled entry by
    /// entry, leaving that content where it is.
    /// </summary>
    public static FolderMoveResult MoveRoot(string from, string to, IReadOnlyList<string> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        if (!Directory.Exists(from) || WasMoved(from))
        {
            return new FolderMoveResult(Array.Empty<string>(), Array.Empty<string>());
        }

        // A destination that exists but lists no entries is treated like a missing one.
        if (!Directory.Exists(to) || !Directory.EnumerateFileSystemEntries(to).Any())
        {
            // This list is taken before the rename, while the entries can still be found under the
            // old path. No note is written on this path; the source path no longer existing is
            // what stops later launches from moving again.
            var present = entries.Where(entry =>
                File.Exists(Path.Combine(from, entry)) || Directory.Exists(Path.Combine(from, entry))
            ).ToList();
            try
            {
                if (Directory.Exists(to))
                {
                    // A non-recursive delete only succeeds on the empty directory just checked,
                    // and it clears the path for Directory.Move, which needs the target to be
                    // absent.
                    Directory.Delete(to);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(to))!);
                Directory.Move(from, to);
                return new FolderMoveResult(present, Array.Empty<string>(), Renamed: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Could not clear or rename the empty target; fall through to the per-entry move
                // rather than failing.
            }
        }


        // Also reached when clearing or renaming the empty destination failed.
        return MoveOnce(from, to, entries);
    }

    /// <param name="entries">What to carry across, by the same relative path on both sides.</param>
    /// <returns>What was moved, and what was left because the destination already holds something
    /// different under that name.</returns>
    public static FolderMoveResult MoveOnce(string from, string to, IReadOnlyList<string> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var moved = new List<string>();
        var conflicts = new List<string>();
        if (!Directory.Exists(from) || WasMoved(from))
        {
            return new FolderMoveResult(moved, conflicts);
        }

        foreach (var entry in entries)
        {
            var source = Path.Combine(from, entry);
            var target = Path.Combine(to, entry);
            // A missing source or an empty source directory has nothing to carry, so it counts as
            // neither moved nor a conflict.
            if (!File.Exists(source) && !(Directory.Exists(source) &&
                                          Directory.EnumerateFileSystemEntries(source).Any()))
            {
                continue;
            }

            // An empty target directory is treated as absent, so the copy goes into it.
            if (File.Exists(target) || (Directory.Exists(target) &&
                                        Directory.EnumerateFileSystemEntries(target).Any()))
            {
                // The destination already holds something. Anything identical to what is there is
                // nothing to do; anything that differs is left where it is and said out loud.
                if (!SameContent(source, target))
                {
                    conflicts.Add(entry);
                }

                continue;
            }

            try
            {
                // File.Copy is called without overwrite, so it throws rather than replace anything
                // that appeared at the target after the check above.
                Copy(source, target);
                if (!SameContent(source, target))
                {
                    throw new IOException($"The copy of {entry} does not match the original.");
                }
            }
            catch
            {
                // Never leave a half-copy where the next launch will trust it as a real save.
                Remove(target);
                // The exception ends the loop before the note is written. Entries already moved
                // stay at the destination, and on the next launch they match and are skipped
                // rather than reported.
                throw;
            }

            moved.Add(entry);
        }

        // Written only once there is something the note is true of.
        if (moved.Count > 0)
        {
            // The source folder is not deleted; the note's presence makes WasMoved true from then
            // on. When every entry was skipped, no note is written and later launches repeat the
            // comparison.
            File.WriteAllText(
                Path.Combine(from, NoteFile),
                $"Moved to {to} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC: {string.Join(", ", moved)}.\n" +
                "These files were copied and checked; this folder is kept as a backup and can be deleted.\n");
        }

        return new FolderMoveResult(moved, conflicts);
    }

    static void Copy(string source, string target)
    {
        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            File.Copy(source, target);
            return;
        }

        // Only files are copied, so empty subdirectories are not recreated. SameContent compares
        // files only, so this does not fail verification.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }

    /// <summary>
    /// True when the two entries hold the same content — the same relative files and bytes for a
    /// folder. Anything not shown to be identical is treated as different and left alone.
    /// </summary>
    static bool SameContent(string source, string target)
    {
        if (File.Exists(source))
        {
            return File.Exists(target) && SameFile(source, target);
        }

        if (!Directory.Exists(target))
        {
            return false;
        }

        // Relative paths are sorted and compared ignoring case, so Save.dat and save.dat count as
        // the same name. A different file set, or a file on one side and a folder on the other,
        // means different.
        var sourceFiles = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(source, file))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var targetFiles = Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(target, file))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return sourceFiles.SequenceEqual(targetFiles, StringComparer.OrdinalIgnoreCase) &&
               sourceFiles.All(file => SameFile(Path.Combine(source, file), Path.Combine(target, file)));
    }

    static bool SameFile(string a, string b)
    {
        // Different lengths settle it without reading; otherwise both files are hashed in full and
        // the digests compared.
        if (new FileInfo(a).Length != new FileInfo(b).Length)
        {
            return false;
        }

        using var first = File.OpenRead(a);
        using var second = File.OpenRead(b);
        return SHA256.HashData(first).AsSpan().SequenceEqual(SHA256.HashData(second));
    }

    static void Remove(string target)
    {
        if (File.Exists(target))
        {
            File.Delete(target);
        }
        else if (Directory.Exists(target))
        {
            // Recursive, so a partial directory copy is removed entirely, including a target
            // directory that existed empty before the copy.
            Directory.Delete(target, recursive: true);
        }
    }
}
