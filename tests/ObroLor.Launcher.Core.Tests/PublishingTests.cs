/*
 * Exercises the publishing side: staging exports into signed, patched storage, refusing bad
 * exports and pruning old builds. It also covers building and applying zstd patches, reading
 * changelog sections, and checking an export, a Godot pack index and launcher release feeds before
 * publishing. Stages go through the shared Kit, so files land under its temporary root and later
 * stages find earlier blobs there.
 */
using System.Text;
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Patching;
using ObroLor.Launcher.Core.Publishing;

namespace ObroLor.Launcher.Core.Tests;

public sealed class PublishingTests : IDisposable
{
    private readonly Kit _kit = new();

    public void Dispose() => _kit.Dispose();

    [Fact]
    public void StagesPatchesAndPrunesBuilds()
    {
        // One flipped byte at index 100 of 200,000 noisy bytes leaves a patch far smaller than the
        // file, so the stager keeps it.
        byte[] big = Kit.Noise(200_000, 1);
        byte[] changed = (byte[])big.Clone();
        changed[100] ^= 0xFF;
        var first = _kit.Stage(Kit.Request(_kit.Export("v1", ("ObroLor.x86_64", "#!/bin/sh\n"u8.ToArray()), ("data/pack.bin", big)), "0.1.0"));
        // Passing the first manifest lets Stage find the old blob in the staged folder and patch
        // against it.
        var second = _kit.Stage(Kit.Request(_kit.Export("v2", ("ObroLor.x86_64", "#!/bin/sh\n"u8.ToArray()), ("data/pack.bin", changed)), "0.2.0"), first.Manifest);

        // Describe sorts ordinally and hashes; Stage keeps the patch that pays and signs the manifest.
        Assert.Equal(["ObroLor.x86_64", "data/pack.bin"], first.Manifest.Files.Select(f => f.Path));
        // Ordinal order puts ObroLor.x86_64 ('O' is 0x4F) before data/pack.bin ('d' is 0x64), so
        // index 0 is the program, which is marked executable.
        Assert.True(first.Manifest.Files[0].Executable);
        var report = Assert.Single(second.Patches);
        Assert.True(report.Kept && report.PatchSize < report.FileSize);
        var patch = Assert.Single(second.Manifest.Find("data/pack.bin")!.Patches);
        Assert.Equal(Hashes.Sha256Hex(big), patch.FromSha256);
        // The patch is stored under a key built from the old and the new hash.
        Assert.True(File.Exists(ManifestPaths.ToDisk(_kit.Staged, StorageKeys.Patch(patch.FromSha256, Hashes.Sha256Hex(changed)))));
        // The channel pointer holds the newest version as plain text.
        Assert.Equal("0.2.0", File.ReadAllText(ManifestPaths.ToDisk(_kit.Staged, StorageKeys.ChannelPointer("beta", "linux-x64"))).Trim());
        string history = ManifestPaths.ToDisk(_kit.Staged, StorageKeys.History("beta", "linux-x64", Kit.Version("0.2.0")));
        // The history copy sits beside a .sig file holding a base64 signature, and opening it with
        // the public key must succeed.
        var signed = new SignedManifest(File.ReadAllBytes(history), Convert.FromBase64String(File.ReadAllText(history + ".sig")));
        Assert.Equal(Kit.Version("0.2.0"), signed.Open(_kit.PublicKey).Version);

        // Keeping one build frees the first build's manifest and its old blob, never a pointer or a needed key.
        var stored = Directory.EnumerateFiles(_kit.Staged, "*", SearchOption.AllDirectories).Select(f => ManifestPaths.FromDisk(_kit.Staged, f)).ToList();
        // The program blob is shared by both builds and the patch belongs to the kept build. So
        // only the old pack blob and the 0.1.0 history file with its signature come back, in
        // ordinal order.
        var prunable = BuildStager.Prunable([first.Manifest, second.Manifest], stored, keep: 1);
        Assert.Equal(new[] { StorageKeys.Blob(Hashes.Sha256Hex(big)), StorageKeys.History("beta", "linux-x64", Kit.Version("0.1.0")), StorageKeys.History("beta", "linux-x64", Kit.Version("0.1.0")) + ".sig" }.Order(StringComparer.Ordinal), prunable);
    }

    [Theory]
    [InlineData("a\\b.txt")]
    [InlineData("c:d.txt")]
    public void DescribeRefusesPathsTheLauncherWouldRefuse(string path)
    {
        // A backslash or a drive-style colon in one path is enough to make Describe throw.
        var request = Kit.Request(_kit.Export("bad", ("ObroLor.x86_64", [1]), (path, [2])), "0.1.0");
        Assert.Throws<InvalidOperationException>(() => BuildStager.Describe(request));
    }

    [Fact]
    public void StageRefusesAnExportWithoutItsProgramAndWritesNothing()
    {
        var request = Kit.Request(_kit.Export("noprogram", ("data.bin", [1])), "0.1.0");
        Assert.Throws<InvalidOperationException>(() => _kit.Stage(request));
        // The missing program is caught before anything is written, so the staged folder is never
        // created.
        Assert.False(Directory.Exists(_kit.Staged));
    }

    [Fact]
    public void PatchRebuildsTheNewFileAndDamageIsRefused()
    {
        string folder = _kit.Folder("patch");
        string old = Path.Combine(folder, "old"), @new = Path.Combine(folder, "new"), patch = Path.Combine(folder, "patch"), output = Path.Combine(folder, "out");
        File.WriteAllBytes(old, Kit.Noise(100_000, 2));
        // The new file is the old one with 10,000 fresh bytes inserted after byte 60,000, 110,000
        // bytes in all, and the patch must stay under 20,000 bytes.
        File.WriteAllBytes(@new, [.. Kit.Noise(100_000, 2).Take(60_000), .. Kit.Noise(10_000, 3), .. Kit.Noise(100_000, 2).Skip(60_000)]);

        long size = ZstdPatch.Create(old, @new, patch);
        ZstdPatch.Apply(old, patch, output);

        Assert.True(size < 20_000);
        Assert.Equal(File.ReadAllBytes(@new), File.ReadAllBytes(output));
        // Cutting the patch to half its length makes Apply throw instead of writing a wrong file.
        File.WriteAllBytes(patch, File.ReadAllBytes(patch)[..(int)(size / 2)]);
        Assert.Throws<InvalidDataException>(() => ZstdPatch.Apply(old, patch, output));
    }

    [Fact]
    public void ChangelogPullsOutAVersionsSectionAndAddsMissingHeadings()
    {
        // The input uses CRLF. Sections come back with LF only, without their version heading or
        // trailing blank lines, and a ### subheading stays inside its section.
        const string markdown = "# Changelog\r\n\r\n## 0.2.0 - Wolves\r\n- Wolves hunt.\r\n### Fixes\r\n- Fire.\r\n\r\n## 0.1.0\r\n- First.\r\n";

        Assert.Equal("- Wolves hunt.\n### Fixes\n- Fire.", Changelog.Section(markdown, Kit.Version("0.2.0")));
        Assert.Equal("- First.", Changelog.Section(markdown, Kit.Version("0.1.0")));
        Assert.Null(Changelog.Section(markdown, Kit.Version("0.3.0")));
        string added = Changelog.AddHeading(markdown, Kit.Version("0.3.0"));
        // AddHeading puts the missing heading and a blank line above the first version heading,
        // and a second call with the same version changes nothing.
        Assert.StartsWith("# Changelog\n\n## 0.3.0\n\n## 0.2.0", added);
        Assert.Equal(added, Changelog.AddHeading(added, Kit.Version("0.3.0")));
    }

    [Fact]
    public void ExportCheckPckIndexAndPublishGuard()
    {
        string export = _kit.Export("export", ("ObroLor.x86_64", [1]), ("ObroLor.pdb", [2]), ("docs/readme.md", [3]),
            ("ObroLor.pck", Pck("res://main.tscn", "res://tests/test_world.gd")));

        Assert.Equal(["main.tscn", "tests/test_world.gd"], PckIndex.List(Path.Combine(export, "ObroLor.pck")));
        Assert.Equal(["ObroLor.pck contains tests/test_world.gd", "ObroLor.pdb: debug symbols", "docs/readme.md: not part of a release"],
            ExportCheck.Problems(export));

        byte[] feed = """{"Assets":[{"Version":"1.2.0-RC1","FileName":"a.nupkg"}]}"""u8.ToArray();
        // The feed already holds 1.2.0-RC1, so 1.2.0-rc1 is reported despite the case difference,
        // while 1.3.0 is not.
        Assert.NotNull(LauncherPublishGuard.VersionProblem(feed, "1.2.0-rc1", "win"));
        Assert.Null(LauncherPublishGuard.VersionProblem(feed, "1.3.0", "win"));
        string feeds = _kit.Folder("feeds");
        File.WriteAllBytes(Path.Combine(feeds, "releases.win.json"), feed);
        File.WriteAllText(Path.Combine(feeds, "releases.win.json.sig"), Convert.ToBase64String(ManifestSigning.Sign(feed, _kit.PrivateKey)));
        File.WriteAllBytes(Path.Combine(feeds, "releases.linux.json"), feed);
        // Only the feed with no signature file beside it is listed.
        Assert.Equal(["releases.linux.json"], LauncherPublishGuard.UnsignedFeeds(feeds, _kit.PublicKey));
    }

    /// <summary>A format-2 Godot pack holding just a directory of these paths.</summary>
    private static byte[] Pck(params string[] paths)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Header: a magic number, the value 2, three further values, a zero value and a zero
        // 64-bit value, then 64 zero bytes.
        writer.Write(0x43504447u);
        writer.Write(2u);
        writer.Write(4u); writer.Write(4u); writer.Write(1u);
        writer.Write(0u);
        writer.Write(0ul);
        writer.Write(new byte[64]);
        // Then the entry count. Each path gets an int length prefix, its UTF-8 bytes with two NULs
        // appended, and zero-filled fields after it.
        writer.Write((uint)paths.Length);
        foreach (string path in paths)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(path + "\0\0");
            writer.Write(bytes.Length);
            writer.Write(bytes);
            writer.Write(0ul); writer.Write(0ul); writer.Write(new byte[16]); writer.Write(0u);
        }
        // Flushed so the MemoryStream holds every byte before ToArray copies it.
        writer.Flush();
        return stream.ToArray();
    }
}
