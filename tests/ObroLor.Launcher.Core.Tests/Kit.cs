using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Publishing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ObroLor.Launcher.Core.Tests;

/// <summary>Temporary folders, a fresh key pair, and small exports staged the way a publisher would.</summary>
public sealed class Kit : IDisposable
{
    public Kit()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        PrivateKey = key.GetEncoded();
        PublicKey = key.GeneratePublicKey().GetEncoded();
        Directory.CreateDirectory(Root);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "obrolor-core-tests", Guid.NewGuid().ToString("N"));
    public byte[] PrivateKey { get; }
    public byte[] PublicKey { get; }
    public string Staged => Path.Combine(Root, "staged");

    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>Writes an export: each (path, bytes) pair as a file.</summary>
    public string Export(string name, params (string Path, byte[] Bytes)[] files)
    {
        string folder = Folder(name);
        foreach (var (path, bytes) in files)
        {
            string disk = ManifestPaths.ToDisk(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
            File.WriteAllBytes(disk, bytes);
        }
        return folder;
    }

    public static StageRequest Request(string export, string version, string channel = "beta", string platform = GamePlatform.LinuxX64) => new()
    {
        ExportFolder = export,
        Channel = channel,
        Platform = platform,
        Version = Version(version),
        Commit = "abc1234",
        Launch = GamePlatform.Program(platform),
        Changelog = "Notes for " + version,
    };

    /// <summary>Stages an export into <see cref="Staged"/>, patching against the previous stage's blobs.</summary>
    public StageResult Stage(StageRequest request, BuildManifest? previous = null, string? into = null) =>
        BuildStager.Stage(request, previous, sha => ManifestPaths.ToDisk(into ?? Staged, StorageKeys.Blob(sha)) is var blob && File.Exists(blob) ? blob : null,
            PrivateKey, into ?? Staged);

    public static GameVersion Version(string text) => GameVersion.TryParse(text, out var version) ? version : throw new ArgumentException(text);

    /// <summary>Bytes that compress poorly, so a patch between two versions is clearly smaller than the file.</summary>
    public static byte[] Noise(int size, int seed)
    {
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
