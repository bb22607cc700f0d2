/*
 * Turns a signed build offer into an installed game version and keeps that version intact.
 * CheckAsync opens the signed manifest and refuses offers for another channel, another platform or
 * an older version. InstallAsync consumes the UpdateCheck it returns, so checking comes first.
 * InstallAsync plans every file against what is on disk, fetches all planned downloads into the
 * staging folder, assembles the build in a sibling .building folder and commits it. RepairAsync
 * rehashes the current version and overwrites damaged files in place. Every written file passes
 * through VerifyAsync, and staged blobs are located by the key-to-name mapping in Staged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Patching;

namespace ObroLor.Launcher.Core.Install;

/// <param name="Reused">Files taken from the installed build because their bytes were already there.</param>
/// <param name="Patched">Files rebuilt with a binary patch instead of being downloaded whole.</param>
/// <param name="Downloaded">Files downloaded whole.</param>
public sealed record UpdateResult(GameVersion Version, long BytesDownloaded, long FullSize,
                                  int Reused, int Patched, int Downloaded);

/// <summary>
/// Checked is the file count of the installed manifest, and Repaired is how many of those files
/// were replaced.
/// </summary>
public sealed record RepairResult(GameVersion Version, int Checked, int Repaired, long BytesDownloaded);

/// <summary>
/// Installs, updates and repairs the game.
///
/// Access decides where bytes come from; everything here is verified against the
/// signed build manifest afterwards, no matter who served them. Downloads go
/// through a staging folder, so an interrupt never leaves a half-written build
/// behind, and nothing visible is removed until the new one is whole.
///
/// Instead of downloading a full package, the updater builds each file of the new
/// build from what is already installed wherever it can, and downloads only a
/// zstd patch for the rest. Reusing, patching and downloading are alternatives
/// per file, and a patch that fails falls back to the full blob.
/// </summary>
public sealed partial class GameUpdater
{
    private const int Attempts = 4;

    private readonly GameInstall _install;
    private readonly IBuildAccess _access;
    private readonly Downloader _downloader;
    private readonly byte[] _publicKey;
    private readonly string _channel;
    private readonly string _platform;

    /// <summary>
    /// Every argument is required. The Downloader is built once here around the object source.
    /// </summary>
    public GameUpdater(GameInstall install, IBuildAccess access, IObjectSource objects,
                       byte[] publicKey, string channel, string platform)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _install = install ?? throw new ArgumentNullException(nameof(install));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _downloader = new Downloader(objects ?? throw new ArgumentNullException(nameof(objects)));
        _publicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
    }

    public async Task<UpdateCheck> CheckAsync(CancellationToken cancellation)
    {
        var build = await _access.GetBuildAsync(cancellation).ConfigureAwait(false);
        // The manifest is opened with the public key before any of its fields are read, so
        // channel, platform and version are only compared on a manifest that got through Open.
        var manifest = build.Manifest.Open(_publicKey);
        if (!string.Equals(manifest.Channel, _channel, StringComparison.Ordinal))
            throw new ManifestRejectedException($"The update service offered a build for the \"{manifest.Channel}\" channel; this launcher follows \"{_channel}\". The installed build was kept.");
        if (!string.Equals(manifest.Platform, _platform, StringComparison.Ordinal))
            throw new ManifestRejectedException($"The update service offered a build for {manifest.Platform}; this launcher runs on {_platform}. The installed build was kept.");
        var installed = _install.Current;
        // Only an older offer is refused. An equal version passes and sets the third UpdateCheck
        // argument to true, and the version comparison is skipped when nothing is installed.
        if (installed is { } current && manifest.Version < current)
            throw new ManifestRejectedException($"The update service offered {manifest.Version}, older than the installed {current}. The installed build was kept.");

        return new UpdateCheck(build.Manifest, manifest, installed == manifest.Version, build.LaunchTicket);
    }

    public async Task<UpdateResult> InstallAsync(UpdateCheck check, IProgress<UpdateProgress>? progress, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(check);
        var manifest = check.Manifest;
        var plan = UpdatePlan.Create(manifest, _install.LocalFiles());

        Directory.CreateDirectory(_install.StagingFolder);
        long downloaded = 0;
        var total = plan.DownloadSize;
        // Each reported value is added to the running total, which is reported against the plan's
        // DownloadSize. Fallback blobs fetched later in the assembly loop feed the same counter.
        var counter = new Counter(bytes => { downloaded += bytes; progress?.Report(new UpdateProgress(UpdateStage.Downloading, downloaded, total)); });

        // Links for every planned download are resolved in one request.
        var links = plan.Downloads.Count == 0
            ? new Dictionary<string, Uri>()
            : await _access.GetLinksAsync(plan.Downloads.Select(file => file.Key).ToList(), cancellation).ConfigureAwait(false);

        long transferred = 0;
        // Every planned download is fetched before the .building folder is even created, so a
        // failed transfer leaves the installed build untouched.
        foreach (var file in plan.Downloads)
        {
            transferred += await FetchAsync(links[file.Key], file.Key, file.DownloadSize, file.DownloadSha256, counter, cancellation).ConfigureAwait(false);
        }

        // Assemble the whole build in a side folder and only then move it into place.
        // A crash cannot leave versions/<version>/ half-built.
        var building = Path.Combine(_install.VersionsFolder, manifest.Version + ".building");
        // A .building folder left by an interrupted earlier run is removed first, so stale files
        // from it cannot slip into this build.
        if (Directory.Exists(building)) Directory.Delete(building, recursive: true);
        Directory.CreateDirectory(building);

        try
        {
            long assembled = 0;
            foreach (var file in plan.Files)
            {
                var destination = ManifestPaths.ToDisk(building, file.File.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

                // Only a failed patch makes TryBuildAsync return false. The whole blob is then
                // fetched with its own single-key link request and copied over whatever the patch
                // wrote, and the result is verified again.
                if (!await TryBuildAsync(file, destination, cancellation).ConfigureAwait(false))
                {
                    var key = StorageKeys.Blob(file.File.Sha256);
                    var link = await _access.GetLinksAsync(new[] { key }, cancellation).ConfigureAwait(false);
                    transferred += await FetchAsync(link[key], key, file.File.Size, file.File.Sha256, counter, cancellation).ConfigureAwait(false);
                    File.Copy(Staged(key), destination, overwrite: true);
                    await VerifyAsync(file.File, destination, cancellation).ConfigureAwait(false);
                }

                // The executable mark is applied only after the file has passed verification.
                if (file.File.Executable) GameInstall.MarkExecutable(destination);

                assembled += file.File.Size;
                // Installing progress counts manifest file sizes against TotalSize and is separate
                // from the downloaded byte count.
                progress?.Report(new UpdateProgress(UpdateStage.Installing, assembled, manifest.TotalSize));
            }

            // Commit receives the signed manifest together with the parsed one and the assembled
            // folder.
            _install.Commit(check.Signed, manifest, building);
        }
        catch
        {
            // Any failure, including cancellation, removes only the .building folder. The staging
            // folder and the committed version stay as they were.
            if (Directory.Exists(building)) Directory.Delete(building, recursive: true);
            throw;
        }

        // The staging folder is deleted only after Commit has returned.
        Directory.Delete(_install.StagingFolder, recursive: true);

        // transferred includes the bytes of fallback blobs. The counts come from the plan, so a
        // patch that fell back to a full download is still counted as Patched.
        return new UpdateResult(manifest.Version, transferred, plan.FullSize,
            plan.Count(PlanAction.Reuse), plan.Count(PlanAction.Patch), plan.Count(PlanAction.Download));
    }

    /// <summary>
    /// Checks every installed file against the signed manifest and replaces what does
    /// not match with a verified download.
    /// </summary>
    public async Task<RepairResult?> RepairAsync(IProgress<UpdateProgress>? progress, CancellationToken cancellation)
    {
        // Returns null when no current version is recorded or that version's manifest cannot be
        // loaded.
        if (_install.RecordedCurrent is not { } version || _install.Installed(version) is not { } manifest) return null;

        var damaged = await _install.DamagedFilesAsync(manifest, progress, cancellation).ConfigureAwait(false);
        // When nothing is damaged, no staging folder is created and no links are requested.
        if (damaged.Count == 0) return new RepairResult(version, manifest.Files.Count, 0, 0);

        Directory.CreateDirectory(_install.StagingFolder);
        var total = damaged.Sum(file => file.Size);
        long downloaded = 0;
        var counter = new Counter(bytes => { downloaded += bytes; progress?.Report(new UpdateProgress(UpdateStage.Downloading, downloaded, total)); });

        // Two damaged files with the same hash share one storage key, so Distinct makes the link
        // request list each key once, while the loop below looks up each file's key.
        var keys = damaged.Select(file => StorageKeys.Blob(file.Sha256)).Distinct(StringComparer.Ordinal).ToList();
        var links = await _access.GetLinksAsync(keys, cancellation).ConfigureAwait(false);

        long transferred = 0;
        // Repair writes directly into the live version folder, file by file, without a side
        // folder.
        var folder = _install.VersionFolder(version);
        foreach (var file in damaged)
        {
            var key = StorageKeys.Blob(file.Sha256);
            transferred += await FetchAsync(links[key], key, file.Size, file.Sha256, counter, cancellation).ConfigureAwait(false);

            var destination = ManifestPaths.ToDisk(folder, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(Staged(key), destination, overwrite: true);
            await VerifyAsync(file, destination, cancellation).ConfigureAwait(false);
            if (file.Executable) GameInstall.MarkExecutable(destination);
        }

        Directory.Delete(_install.StagingFolder, recursive: true);
        return new RepairResult(version, manifest.Files.Count, damaged.Count, transferred);
    }

    /// <summary>Builds one file of the new build, returning whether it did.</summary>
    /// <remarks>
    /// A patch that fails is a fallback, not an error: a patch that will not decode
    /// into a matching file means the blob is fetched instead. Cancellation still
    /// flows straight through.
    /// </remarks>
    private async Task<bool> TryBuildAsync(PlannedFile file, string destination, CancellationToken cancellation)
    {
        // Reuse and Download copy the file and then fall through to the shared verification below.
        // An IntegrityException there propagates, because only the Patch case catches it.
        switch (file.Action)
        {
            case PlanAction.Reuse:
                File.Copy(file.LocalSource!, destination, overwrite: true);
                break;

            case PlanAction.Download:
                File.Copy(Staged(file.Key), destination, overwrite: true);
                break;

            case PlanAction.Patch:
                try
                {
                    // The patch is applied to the installed local source, with the staged patch
                    // blob as input, writing the new file to the destination.
                    ZstdPatch.Apply(file.LocalSource!, Staged(file.Key), destination);
                    await VerifyAsync(file.File, destination, cancellation).ConfigureAwait(false);
                    return true;
                }
                catch (Exception x) when (x is InvalidDataException or IntegrityException)
                {
                    // Only InvalidDataException and IntegrityException become a fallback.
                    // Cancellation and I/O errors still propagate.
                    return false;
                }
        }

        await VerifyAsync(file.File, destination, cancellation).ConfigureAwait(false);
        return true;
    }

    private static async Task VerifyAsync(ManifestFile file, string path, CancellationToken cancellation)
    {
        // The length is compared first, and || short-circuits, so the SHA-256 is computed only for
        // files of the right size.
        if (new FileInfo(path).Length != file.Size || await Hashes.FileSha256Async(path, cancellation).ConfigureAwait(false) != file.Sha256)
            throw new IntegrityException($"{file.Path} did not match its signed hash after installing; the update was abandoned and the previous build kept.");
    }

    /// <summary>
    /// Slashes in a key become underscores, so a key such as a/b is staged as the flat file a_b.
    /// </summary>
    private string Staged(string key) => Path.Combine(_install.StagingFolder, key.Replace('/', '_'));

    /// <summary>
    /// Adapts a delegate to IProgress&lt;long&gt; and invokes it synchronously on the reporting
    /// thread, so the captured running total is updated inline.
    /// </summary>
    private sealed class Counter : IProgress<long>
    {
        private readonly Action<long> _report;
        public Counter(Action<long> report) => _report = report;
        public void Report(long value) => _report(value);
    }
}
