/*
 * Plans an install by comparing a target build with what is on disk. LocalFiles must first be
 * filled through Add with each installed manifest and its folder. UpdatePlan.Create then walks the
 * target's files and picks reuse, patch or download for each one. PlannedFile derives the storage
 * key, size and expected hash for its action. UpdatePlan removes duplicate downloads by key, so
 * files with identical content are fetched and counted once.
 */
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

/// <summary>
///     What to do with one file of a build.
///     <para>
///     Reuse: already on disk at this hash, keep it, download nothing.
///     Patch: an installed file has this path at another hash; fetch the small delta.
///     Download: fetch the whole file.
/// </para>
/// </summary>
public sealed record PlannedFile(ManifestFile File, PlanAction Action, string? LocalSource, ManifestPatch? Patch)
{
    /// <summary>Where the download lives in the content store; none when the file is reused.</summary>
    public string? Key => Action switch
    {
        PlanAction.Patch => StorageKeys.Patch(Patch!.FromSha256, File.Sha256),
        PlanAction.Download => StorageKeys.Blob(File.Sha256),
        _ => null,
    };

    /// <summary>
    /// A patch is priced at the patch's own size, not the whole file's, and a reused file costs
    /// nothing.
    /// </summary>
    public long DownloadSize => Action switch
    {
        PlanAction.Patch => Patch!.Size,
        PlanAction.Download => File.Size,
        _ => 0,
    };

    /// <summary>The hash the downloaded bytes must have, before anything is applied.</summary>
    public string? DownloadSha256 => Action switch
    {
        PlanAction.Patch => Patch!.Sha256,
        PlanAction.Download => File.Sha256,
        _ => null,
    };
}

/// <summary>
/// A plan can only come from Create, so every instance matches its target file for file.
/// </summary>
public sealed class UpdatePlan
{
    private UpdatePlan(BuildManifest target, IReadOnlyList<PlannedFile> files)
    {
        Target = target;
        Files = files;
        // Reused files have no key and drop out. Two identical 5 MB files that both need
        // downloading share one blob key, so Files has two entries, Downloads one, and
        // DownloadSize is 5 MB. The first in manifest order is kept.
        Downloads = [.. files.Where(file => file.Key is not null).GroupBy(file => file.Key, StringComparer.Ordinal).Select(group => group.First())];
    }

    public BuildManifest Target { get; }

    public IReadOnlyList<PlannedFile> Files { get; }

    /// <summary>The content store needed for this build, one entry per distinct file in it.</summary>
    public IReadOnlyList<PlannedFile> Downloads { get; }

    /// <summary>Bytes the installing client actually transfers: patches are priced at their own size.</summary>
    public long DownloadSize => Downloads.Sum(file => file.DownloadSize);

    /// <summary>What the whole build weighs with nothing installed to reuse.</summary>
    public long FullSize => Target.TotalSize;

    public int Count(PlanAction action)
    {
        // Counts Files, not Downloads, so identical files each count here even though they are
        // fetched once.
        return Files.Count(file => file.Action == action);
    }

    /// <summary>
    ///     Compares a build against what is installed. A file with the target's hash is reused; a file
    ///     at the same path with another hash is patched when the delta is the cheaper of the two;
    ///     everything else is downloaded. Read-only: nothing on disk is touched here.
    /// </summary>
    public static UpdatePlan Create(BuildManifest target, LocalFiles installed)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(installed);

        var files = new List<PlannedFile>(target.Files.Count);

        foreach (ManifestFile file in target.Files)
        {
            // A hash match anywhere on disk wins, even at another path, so a renamed or moved file
            // is reused from where it lives now.
            if (installed.TryFindByHash(file.Sha256, out string? at))
            {
                files.Add(new PlannedFile(file, PlanAction.Reuse, at, null));
                continue;
            }

            // A patch needs an installed file at the same path, a patch in the manifest from that
            // file's hash, and a patch strictly smaller than the file. A 3 MB patch for a 40 MB
            // file is used, while a 40 MB patch means a full download.
            if (installed.TryFindByPath(file.Path, out string? installedSha256, out string? installedPath) &&
                file.PatchFrom(installedSha256) is { } patch && patch.Size < file.Size)
            {
                files.Add(new PlannedFile(file, PlanAction.Patch, installedPath, patch));
                continue;
            }

            files.Add(new PlannedFile(file, PlanAction.Download, null, null));
        }

        return new UpdatePlan(target, files);
    }
}

/// <summary>Everything a build on disk provides, keyed the ways a manifest asks about it.</summary>
public sealed class LocalFiles
{
    /// <summary>
    /// Hashes are matched case-sensitively, while paths below ignore case.
    /// </summary>
    private readonly Dictionary<string, string> _byHash = new(StringComparer.Ordinal);

    private readonly Dictionary<string, (string Sha256, string DiskPath)> _byPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each access gives a new empty index, so planning against it downloads every file.
    /// </summary>
    public static LocalFiles None => new();

    public void Add(BuildManifest manifest, string folder)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        foreach (ManifestFile file in manifest.Files)
        {
            string diskPath = ManifestPaths.ToDisk(folder, file.Path);
            // TryAdd keeps the first entry, so when several manifests are added, the earlier Add
            // wins for a repeated hash or path.
            _byHash.TryAdd(file.Sha256, diskPath);
            _byPath.TryAdd(file.Path, (file.Sha256, diskPath));
        }
    }

    public bool TryFindByHash(string sha256, out string diskPath)
    {
        // When nothing is found, diskPath comes back null despite its non-nullable type, so
        // callers must check the result first.
        return _byHash.TryGetValue(sha256, out diskPath!);
    }

    /// <summary>The hash an installed file has at this path, and where it currently lives.</summary>
    public bool TryFindByPath(string path, out string? sha256, out string? diskPath)
    {
        bool found = _byPath.TryGetValue(path, out (string Sha256, string DiskPath) value);
        // A found path always has a hash, because both are stored together in Add.
        sha256 = found ? value.Sha256 : null;
        diskPath = found ? value.DiskPath : null;
        return found;
    }
}
