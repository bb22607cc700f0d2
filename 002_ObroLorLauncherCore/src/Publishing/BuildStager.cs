/*
 * Turns an export folder into a staged release. Describe lists, hashes and sorts every file into a
 * format-2 manifest and rejects unsafe paths. Stage builds on that result: it copies each file
 * under its hash, tries a patch against the previous build's copy, then writes the signed manifest
 * and, last of all, the channel pointer. Prunable works over manifests already published: it
 * collects every key the newest builds still reference and returns the other stored game keys.
 * Every write goes through Key under the output folder, so a staged tree mirrors the storage keys
 * one for one.
 */
using System.Security.Cryptography;
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Patching;

namespace ObroLor.Launcher.Core.Publishing;

/// <summary>
/// Everything the launcher needs to know about a build, computed from what is actually
/// on disk. Kept separate from the act of uploading so it can be run and read back
/// without anything touching the network.
/// </summary>
public static class BuildStager
{
    /// <summary>
    /// Files smaller than 64 KiB never get a patch attempt in Stage and always ship whole.
    /// </summary>
    public const long MinPatchSize = 64 * 1024;

    /// <summary>Every file of the export, hashed and sorted, with no patches yet.</summary>
    public static BuildManifest Describe(StageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before anything is hashed, so an unknown platform fails without reading the
        // export.
        if (!GamePlatform.IsKnown(request.Platform))
        {
            throw new InvalidOperationException($"Unknown platform \"{request.Platform}\".");
        }

        string root = Path.GetFullPath(request.ExportFolder);
        // Each file is hashed once here, and the ordinal sort keeps the order independent of
        // culture, so two runs over the same export give the same file list; only on linux-x64 can
        // Executable be true, for the launch file or any file IsElf accepts.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => new ManifestFile(
                ManifestPaths.FromDisk(root, path),
                new FileInfo(path).Length,
                Hashes.FileSha256(path),
                Array.Empty<ManifestPatch>())
            {
                // Shipping linux-x64 keeps the execute bit.
                Executable = request.Platform == "linux-x64"
                             && (ManifestPaths.FromDisk(root, path) == request.Launch || IsElf(path)),
            })
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToList();

        // Safety is checked only after every file has been hashed, and the first unsafe path in
        // sorted order is the one reported.
        foreach (ManifestFile file in files.Where(file => !ManifestPaths.IsSafe(file.Path)))
        {
            throw new InvalidOperationException($"The export contains a file the launcher would refuse: {file.Path}");
        }

        // Every file leaves here with an empty patch list; Stage adds patches to its own copy of
        // the list.
        return new BuildManifest(
            BuildManifest.CurrentFormat,
            request.Channel,
            request.Platform,
            request.Version,
            request.Commit,
            request.PublishedUtc,
            request.Launch,
            request.Changelog,
            files);
    }

    /// <summary>
    /// Writes one staging tree: a manifest per version, a current pointer, and, for every
    /// file that changed, the bytes the player needs. <paramref name="previous"/> may be
    /// null, in which case every file ships whole.
    /// </summary>
    public static StageResult Stage(
        StageRequest request,
        BuildManifest? previous,
        Func<string, string?> previousFile,
        byte[] privateKey,
        string outputFolder)
    {
        // Describe rejects a null request, so only the callback needs its own check here.
        ArgumentNullException.ThrowIfNull(previousFile);
        BuildManifest described = Describe(request);
        // A missing launch file throws before anything is written to the output folder.
        if (described.Find(request.Launch) is null)
        {
            throw new InvalidOperationException($"The export has no {request.Launch}.");
        }

        string root = Path.GetFullPath(request.ExportFolder);
        var reports = new List<PatchReport>();
        var files = new List<ManifestFile>(described.Files.Count);

        foreach (ManifestFile file in described.Files)
        {
            // The whole file is stored once, under its hash. Staging is content-addressed,
            // so staging the same build twice leaves the same bytes.
            string disk = ManifestPaths.ToDisk(root, file.Path);
            // Every file gets its blob even when a patch is also staged, so a player without the
            // old bytes can still fetch it whole.
            string blob = Key(outputFolder, StorageKeys.Blob(file.Sha256));
            Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
            File.Copy(disk, blob, overwrite: true);

            ManifestFile? old = previous?.Find(file.Path);
            // A patch is tried only when the path existed before with a different hash, the new
            // file is at least MinPatchSize, and neither version is over 1 GiB; every other file
            // keeps its empty patch list.
            if (old is null || old.Sha256 == file.Sha256 || file.Size < MinPatchSize
                || file.Size > ZstdPatch.MaxFileSize || old.Size > ZstdPatch.MaxFileSize)
            {
                files.Add(file);
                continue;
            }

            // The callback maps an old hash to a local copy of those bytes; when it returns null
            // the file ships whole and no report is added.
            string? oldPath = previousFile(old.Sha256);
            if (oldPath is null)
            {
                files.Add(file);
                continue;
            }

            string patch = Key(outputFolder, StorageKeys.Patch(old.Sha256, file.Sha256));
            Directory.CreateDirectory(Path.GetDirectoryName(patch)!);
            long size = ZstdPatch.Create(oldPath, disk, patch, ZstdPatch.DefaultLevel);
            // The patch must be smaller than 90% of the new file: for a 1,000,000-byte file the
            // threshold is 900,000, so 899,999 bytes is kept and 900,000 is deleted.
            bool worthIt = size < file.Size * 9 / 10;
            // A report is recorded for every patch attempt, whether the patch is kept or thrown
            // away.
            reports.Add(new PatchReport(file.Path, file.Size, size, worthIt));
            if (worthIt)
            {
                files.Add(file with
                {
                    Patches = new[] { new ManifestPatch(old.Sha256, size, Hashes.FileSha256(patch)) },
                });
            }
            else
            {
                File.Delete(patch);
                files.Add(file);
            }
        }

        var manifest = new BuildManifest(
            described.Format,
            described.Channel,
            described.Platform,
            described.Version,
            described.Commit,
            described.PublishedUtc,
            described.Launch,
            described.Changelog,
            files);

        // The same canonical bytes are written to disk and signed, so the .sig matches the stored
        // file exactly.
        byte[] canonical = manifest.ToJsonBytes();
        string signature = Convert.ToBase64String(ManifestSigning.Sign(canonical, privateKey));
        string history = Key(outputFolder, StorageKeys.History(request.Channel, request.Platform, request.Version));
        Directory.CreateDirectory(Path.GetDirectoryName(history)!);
        File.WriteAllBytes(history, canonical);
        File.WriteAllText(history + ".sig", signature);

        // The pointer is written last, so if any earlier step throws, the pointer still names
        // whatever version it named before.
        string pointer = Key(outputFolder, StorageKeys.ChannelPointer(request.Channel, request.Platform));
        Directory.CreateDirectory(Path.GetDirectoryName(pointer)!);
        File.WriteAllText(pointer, $"{request.Version}\n");

        return new StageResult(manifest, reports, Path.GetFullPath(outputFolder));
    }

    /// <summary>
    /// What falls out of the last <paramref name="keep"/> builds of each channel and platform.
    /// Files of the kept builds stay so an installed launcher always has something to diff against.
    /// </summary>
    public static IReadOnlyList<string> Prunable(
        IEnumerable<BuildManifest> history,
        IEnumerable<string> storedKeys,
        int keep)
    {
        // Builds are grouped per channel and platform, and the keep newest by Version survive; a
        // keep of zero or less keeps nothing.
        var kept = history
            .GroupBy(manifest => (manifest.Channel, manifest.Platform))
            .SelectMany(group => group.OrderByDescending(manifest => manifest.Version).Take(keep))
            .ToList();

        // Collects every key a kept build reads: its manifest and signature, each file's blob, and
        // each patch leading into that file.
        var needed = new HashSet<string>(StringComparer.Ordinal);
        foreach (BuildManifest manifest in kept)
        {
            needed.Add(StorageKeys.History(manifest.Channel, manifest.Platform, manifest.Version));
            needed.Add(StorageKeys.History(manifest.Channel, manifest.Platform, manifest.Version) + ".sig");
            foreach (ManifestFile file in manifest.Files)
            {
                needed.Add(StorageKeys.Blob(file.Sha256));
                foreach (ManifestPatch patch in file.Patches)
                {
                    needed.Add(StorageKeys.Patch(patch.FromSha256, file.Sha256));
                }
            }
        }

        // Only keys under game/ are candidates, and keys ending in /current are never returned,
        // even for a channel with no kept build.
        return storedKeys
            .Where(key => key.StartsWith("game/", StringComparison.Ordinal)
                          && !needed.Contains(key)
                          && !key.EndsWith("/current", StringComparison.Ordinal))
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();
    }

    private static string Key(string folder, string key) => ManifestPaths.ToDisk(folder, key);

    /// <summary>
    /// True only when the first four bytes are the ELF magic; a file shorter than four bytes is
    /// never treated as ELF.
    /// </summary>
    private static bool IsElf(string path)
    {
        Span<byte> header = stackalloc byte[4];
        using FileStream file = File.OpenRead(path);
        return file.Read(header) == 4 && header[0] == 0x7f && header[1] == (byte)'E'
               && header[2] == (byte)'L' && header[3] == (byte)'F';
    }
}
