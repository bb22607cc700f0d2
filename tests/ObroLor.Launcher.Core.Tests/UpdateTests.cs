/*
 * Drives the player side of updating against builds staged by the Kit: planning which files to
 * reuse, patch or download, resuming downloads, installing, repairing, rolling back and pruning
 * versions. It also covers refusing a wrong channel, a wrong platform or an older build.
 * GameUpdater reads the staged folder through FolderAccess and fetches bytes through an
 * IObjectSource. MemorySource replaces the HTTP source where a test needs to watch offsets or cut
 * a transfer short.
 */
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    private static readonly byte[] Program = "#!/bin/sh\necho hi\n"u8.ToArray();
    private readonly Kit _kit = new();

    public void Dispose() => _kit.Dispose();

    /// <summary>
    /// The folder is always served as beta on linux-x64, while channel and platform are what the
    /// updater expects, so passing other values makes the two disagree.
    /// </summary>
    private GameUpdater Updater(GameInstall install, string channel = "beta", string platform = GamePlatform.LinuxX64, string? staged = null,
        IObjectSource? source = null) =>
        new(install, new FolderAccess(staged ?? _kit.Staged, "beta", GamePlatform.LinuxX64), source ?? new HttpObjectSource(new HttpClient()),
            _kit.PublicKey, channel, platform);

    [Fact]
    public void PlanReusesPatchesOrDownloadsEachFileAndFetchesIdenticalContentOnce()
    {
        // Each fake hash is 64 copies of one letter, so sha(0) is all a's and sha(4) all e's.
        string sha(byte b) => new((char)('a' + b), 64);
        var installed = new BuildManifest(2, "beta", "linux-x64", Kit.Version("0.1.0"), "", default, "game",
            "", [new ManifestFile("game", 10, sha(0), []), new ManifestFile("data/pack", 100, sha(1), [])]);
        var local = new LocalFiles();
        local.Add(installed, "/old");
        var target = new BuildManifest(2, "beta", "linux-x64", Kit.Version("0.2.0"), "", default, "moved/game", "", [
            new ManifestFile("moved/game", 10, sha(0), []),
            new ManifestFile("data/pack", 100, sha(2), [new ManifestPatch(sha(1), 7, sha(3))]),
            new ManifestFile("a", 50, sha(4), []),
            new ManifestFile("b", 50, sha(4), []),
        ]);

        var plan = UpdatePlan.Create(target, local);

        // moved/game matches installed content by hash although its path changed, so it is reused
        // from /old. data/pack has a patch starting from the installed hash. a and b share one
        // hash, so both are downloads but only one blob is fetched.
        Assert.Equal([PlanAction.Reuse, PlanAction.Patch, PlanAction.Download, PlanAction.Download], plan.Files.Select(f => f.Action));
        Assert.Equal(ManifestPaths.ToDisk("/old", "game"), plan.Files[0].LocalSource);
        Assert.Equal([StorageKeys.Patch(sha(1), sha(2)), StorageKeys.Blob(sha(4))], plan.Downloads.Select(f => f.Key));
        // 57 is the 7-byte patch plus one 50-byte blob.
        Assert.Equal(57, plan.DownloadSize);
        // With no local files the patch has nothing to start from, so data/pack falls back to a
        // download.
        Assert.Equal(PlanAction.Download, UpdatePlan.Create(target, LocalFiles.None).Files[1].Action);
    }

    [Fact]
    public async Task DownloaderResumesAPartFileAndKeepsOnlyMatchingBytes()
    {
        byte[] data = Kit.Noise(200_000, 4);
        string sha = Hashes.Sha256Hex(data);
        string destination = Path.Combine(_kit.Folder("dl"), "blob");
        var source = new MemorySource(data);
        // A .part file holding the first 50,000 bytes is resumed: only the remaining 150,000 are
        // fetched, starting at offset 50,000.
        File.WriteAllBytes(destination + ".part", data[..50_000]);

        long fetched = await new Downloader(source).DownloadAsync(new Uri("mem:blob"), destination, data.Length, sha, null, default);

        Assert.Equal(150_000, fetched);
        Assert.Equal(50_000, source.Offsets.Single());
        Assert.Equal(data, File.ReadAllBytes(destination));
        // A finished destination with the right hash needs no bytes at all.
        Assert.Equal(0, await new Downloader(source).DownloadAsync(new Uri("mem:blob"), destination, data.Length, sha, null, default));

        // A server that ignores the range restarts the part; bytes that do not match are thrown away.
        File.WriteAllBytes(destination + "2.part", data[..10]);
        // The 10 part bytes are discarded and all 200,000 are counted as fetched.
        Assert.Equal(data.Length, await new Downloader(new MemorySource(data) { IgnoresRange = true }).DownloadAsync(new Uri("mem:x"), destination + "2", data.Length, sha, null, default));
        File.Delete(destination);
        // A wrong expected hash throws, and neither the destination nor its part file is left
        // behind.
        await Assert.ThrowsAsync<IntegrityException>(() => new Downloader(source).DownloadAsync(new Uri("mem:blob"), destination, data.Length, new string('0', 64), null, default));
        Assert.False(File.Exists(destination) || File.Exists(destination + ".part"));
    }

    [Fact]
    public async Task InstallsUpdatesWithAPatchRepairsAndRollsBack()
    {
        byte[] big = Kit.Noise(150_000, 5);
        byte[] changed = [.. big[..1000], 9, 9, 9, .. big[1000..]];
        var install = new GameInstall(_kit.Folder("game"), _kit.PublicKey);
        // The first install has nothing local, so both files are downloaded.
        var v1 = _kit.Stage(Kit.Request(_kit.Export("v1", ("ObroLor.x86_64", Program), ("data/pack.bin", big)), "0.1.0"));

        var check = await Updater(install).CheckAsync(default);
        var first = await Updater(install).InstallAsync(check, null, default);

        Assert.Equal((0, 0, 2), (first.Reused, first.Patched, first.Downloaded));
        Assert.Equal(Kit.Version("0.1.0"), install.Current);
        var target = install.LaunchTarget()!.Value;
        Assert.Equal(Program, File.ReadAllBytes(target.ExecutablePath));
        // The program file ends up with the user-execute bit set.
        Assert.True((File.GetUnixFileMode(target.ExecutablePath) & UnixFileMode.UserExecute) != 0);
        Assert.True((await Updater(install).CheckAsync(default)).UpToDate);

        // Staging against v1's manifest yields a patch for the pack, which differs by three
        // inserted bytes.
        _kit.Stage(Kit.Request(_kit.Export("v2", ("ObroLor.x86_64", Program), ("data/pack.bin", changed)), "0.2.0"), v1.Manifest);
        var second = await Updater(install).InstallAsync(await Updater(install).CheckAsync(default), null, default);

        // The unchanged program is reused and the pack is patched, so well under 10,000 bytes are
        // fetched, and the staging folder is gone afterwards.
        Assert.Equal((1, 1, 0), (second.Reused, second.Patched, second.Downloaded));
        Assert.True(second.BytesDownloaded < 10_000);
        Assert.Equal((Kit.Version("0.2.0"), Kit.Version("0.1.0")), (install.Current, install.Previous));
        string pack = ManifestPaths.ToDisk(install.VersionFolder(Kit.Version("0.2.0")), "data/pack.bin");
        Assert.Equal(changed, File.ReadAllBytes(pack));
        Assert.False(Directory.Exists(install.StagingFolder));

        // A file that kept its length but lost its bytes is found and replaced.
        File.WriteAllBytes(pack, new byte[changed.Length]);
        // IsPlayable still accepts the zeroed file. RepairAsync checks both files and rewrites the
        // one that differs.
        Assert.True(install.IsPlayable(Kit.Version("0.2.0")));
        var repair = await Updater(install).RepairAsync(null, default);
        Assert.Equal((2, 1), (repair!.Checked, repair.Repaired));
        Assert.Equal(changed, File.ReadAllBytes(pack));

        // Rolling back swaps current and previous.
        Assert.True(install.RollBack());
        Assert.Equal((Kit.Version("0.1.0"), Kit.Version("0.2.0")), (install.Current, install.Previous));
        File.Delete(pack);
        // Once 0.2.0 loses a file it no longer counts as playable, Previous reads null, and there
        // is nothing left to roll back to.
        Assert.False(install.IsPlayable(Kit.Version("0.2.0")));
        Assert.Null(install.Previous);
        Assert.False(install.RollBack());

        // Committing another build keeps the playable outgoing one as the fallback and prunes the rest.
        _kit.Stage(Kit.Request(_kit.Export("v3", ("ObroLor.x86_64", Program)), "0.3.0"));
        // 0.3.0 is staged without a previous manifest, so it carries no patches.
        await Updater(install).InstallAsync(await Updater(install).CheckAsync(default), null, default);
        Assert.Equal((Kit.Version("0.3.0"), Kit.Version("0.1.0")), (install.Current, install.Previous));
        Assert.False(Directory.Exists(install.VersionFolder(Kit.Version("0.2.0"))));
    }

    [Fact]
    public async Task AnEmptyFileInstallsAndIsRepaired()
    {
        var install = new GameInstall(_kit.Folder("game"), _kit.PublicKey);
        // A zero-length file must install, and after deletion be restored by repair, still at zero
        // length.
        _kit.Stage(Kit.Request(_kit.Export("v1", ("ObroLor.x86_64", Program), ("data/empty.bin", [])), "0.1.0"));

        await Updater(install).InstallAsync(await Updater(install).CheckAsync(default), null, default);
        string empty = ManifestPaths.ToDisk(install.VersionFolder(Kit.Version("0.1.0")), "data/empty.bin");
        Assert.Equal(0, new FileInfo(empty).Length);

        File.Delete(empty);
        var repair = await Updater(install).RepairAsync(null, default);
        Assert.Equal((2, 1), (repair!.Checked, repair.Repaired));
        Assert.Equal(0, new FileInfo(empty).Length);
    }

    [Fact]
    public async Task CheckRefusesAnotherChannelPlatformOrAnOlderBuild()
    {
        var install = new GameInstall(_kit.Folder("game"), _kit.PublicKey);
        _kit.Stage(Kit.Request(_kit.Export("v2", ("ObroLor.x86_64", Program)), "0.2.0"));
        await Updater(install).InstallAsync(await Updater(install).CheckAsync(default), null, default);
        string older = _kit.Folder("older");
        // The older build goes into its own folder so the updater can be pointed at it after 0.2.0
        // is installed.
        _kit.Stage(Kit.Request(_kit.Export("v1", ("ObroLor.x86_64", Program)), "0.1.0"), into: older);

        // Each case is refused at check time: the channel or platform differs from what the folder
        // serves, or the offered 0.1.0 is older than the installed 0.2.0. A folder with nothing
        // staged reports access as unavailable.
        await Assert.ThrowsAsync<ManifestRejectedException>(() => Updater(install, channel: "alpha").CheckAsync(default));
        await Assert.ThrowsAsync<ManifestRejectedException>(() => Updater(install, platform: GamePlatform.WindowsX64).CheckAsync(default));
        await Assert.ThrowsAsync<ManifestRejectedException>(() => Updater(install, staged: older).CheckAsync(default));
        await Assert.ThrowsAsync<AccessUnavailableException>(() => Updater(install, staged: _kit.Folder("empty")).CheckAsync(default));
    }

    [Fact]
    public async Task AFetchThatBreaksOffIsRetriedFromWhereItStopped()
    {
        var install = new GameInstall(_kit.Folder("game"), _kit.PublicKey);
        byte[] big = Kit.Noise(300_000, 6);
        _kit.Stage(Kit.Request(_kit.Export("v1", ("ObroLor.x86_64", Program), ("data/pack.bin", big)), "0.1.0"));
        // With Files set, bytes come from each file: link, so big itself is never served. The cut
        // at 100,000 hits the first file longer than that, and the short program file passes
        // through without using it up.
        var source = new MemorySource(big) { FirstCallStopsAt = 100_000, Files = true };
        var updater = Updater(install, source: source);

        await updater.InstallAsync(await updater.CheckAsync(default), null, default);

        // The retry asked for offset 100,000, so the download resumed instead of starting over.
        Assert.Contains(100_000, source.Offsets);
        Assert.Equal(big, File.ReadAllBytes(ManifestPaths.ToDisk(install.VersionFolder(Kit.Version("0.1.0")), "data/pack.bin")));
    }

    /// <summary>Serves bytes from memory (or, with <see cref="Files"/>, from file: links), recording each offset asked for.</summary>
    private sealed class MemorySource(byte[] data) : IObjectSource
    {
        /// <summary>
        /// Every requested offset, in call order.
        /// </summary>
        public List<long> Offsets { get; } = [];
        public bool IgnoresRange { get; init; }
        public bool Files { get; init; }
        /// <summary>
        /// Settable rather than init-only because OpenAsync lifts it after the first cut.
        /// </summary>
        public long FirstCallStopsAt { get; set; } = long.MaxValue;

        public Task<(Stream Body, long Offset)> OpenAsync(Uri link, long offset, CancellationToken cancellation)
        {
            byte[] bytes = Files ? File.ReadAllBytes(link.LocalPath) : data;
            // When the range is ignored, the body starts at 0 and that start is returned as the
            // offset.
            long start = IgnoresRange ? 0 : offset;
            Offsets.Add(offset);
            // Only a body longer than the limit is cut, and the limit is then lifted. For example,
            // 300,000 bytes from offset 0 give 100,000 bytes once, then the rest from offset
            // 100,000.
            int end = (int)Math.Min(bytes.Length, FirstCallStopsAt);
            if (bytes.Length > FirstCallStopsAt) FirstCallStopsAt = long.MaxValue;
            return Task.FromResult<(Stream, long)>((new MemoryStream(bytes[(int)start..end]), start));
        }
    }
}
