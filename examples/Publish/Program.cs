/*
 * Example: stage a game build with the launcher core into a folder the launcher installs from.
 *
 *   dotnet run --project examples/Publish -- [EXPORT] OUT
 *
 * EXPORT is a game export folder; without it a tiny stand-in game is made: a shell script that
 * records the arguments it was started with into arguments.txt beside itself, and a data file.
 * OUT receives the staged build (game/...) and, on the first run, a key pair: private-key, and
 * public-key for the launcher's --public-key. Each run stages the next version (0.1.0, 0.2.0, ...)
 * over what is there, with a patch against the previous version for each large file that changed.
 */
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Publishing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Publish -- [EXPORT] OUT");
    return 2;
}

string output = Path.GetFullPath(args[^1]);
string platform = GamePlatform.Current ?? GamePlatform.LinuxX64;
const string Channel = "beta";
Directory.CreateDirectory(output);

// The key pair is made once and kept: launchers that trust the public key accept every later build.
string privatePath = Path.Combine(output, "private-key"), publicPath = Path.Combine(output, "public-key");
if (!File.Exists(privatePath))
{
    var key = new Ed25519PrivateKeyParameters(new SecureRandom());
    File.WriteAllText(privatePath, Convert.ToBase64String(key.GetEncoded()));
    File.WriteAllText(publicPath, Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()));
}
byte[] privateKey = Convert.FromBase64String(File.ReadAllText(privatePath).Trim());
byte[] publicKey = Convert.FromBase64String(File.ReadAllText(publicPath).Trim());

// The build staged last, proven with the public key, is what the new one is patched against.
BuildManifest? previous = null;
string pointer = ManifestPaths.ToDisk(output, StorageKeys.ChannelPointer(Channel, platform));
if (File.Exists(pointer) && GameVersion.TryParse(File.ReadAllText(pointer).Trim(), out GameVersion last))
{
    string history = ManifestPaths.ToDisk(output, StorageKeys.History(Channel, platform, last));
    previous = new SignedManifest(File.ReadAllBytes(history), Convert.FromBase64String(File.ReadAllText(history + ".sig"))).Open(publicKey);
}
GameVersion version = previous is null ? new GameVersion(0, 1, 0) : previous.Version with { Minor = previous.Version.Minor + 1, Patch = 0 };

string export = args.Length == 2 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "obrolor-example-export-" + version);
if (args.Length == 1)
{
    // The stand-in game: its program and a 256 KiB data file of which one block changes per version.
    Directory.CreateDirectory(Path.Combine(export, "data"));
    File.WriteAllText(Path.Combine(export, GamePlatform.Program(platform)),
        "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/arguments.txt\"\n");
    byte[] data = new byte[256 * 1024];
    new Random(1).NextBytes(data);
    new Random(version.Minor + 100).NextBytes(data.AsSpan(0, 4096));
    File.WriteAllBytes(Path.Combine(export, "data", "world.bin"), data);
}

IReadOnlyList<string> problems;
try
{
    problems = ExportCheck.Problems(export);
}
catch (InvalidDataException error)
{
    // A .pck the check cannot read is a problem of the export like the others.
    problems = [error.Message];
}
if (problems.Count > 0)
{
    Console.Error.WriteLine("The export is not fit for a release:\n  " + string.Join("\n  ", problems));
    return 1;
}

StageResult result = BuildStager.Stage(
    new StageRequest
    {
        ExportFolder = export,
        Channel = Channel,
        Platform = platform,
        Version = version,
        Commit = "example",
        Launch = GamePlatform.Program(platform),
        Changelog = $"Example build {version}.\n- The world data changed.",
    },
    previous,
    sha256 => ManifestPaths.ToDisk(output, StorageKeys.Blob(sha256)) is var blob && File.Exists(blob) ? blob : null,
    privateKey,
    output);
if (args.Length == 1)
{
    Directory.Delete(export, recursive: true);
}

Console.WriteLine($"Staged {result.Manifest.DisplayVersion} for {platform} on {Channel}: {result.Manifest.Files.Count} files, {result.Manifest.TotalSize} bytes, into {result.OutputFolder}");
foreach (PatchReport patch in result.Patches)
{
    Console.WriteLine($"  patch for {patch.Path}: {patch.PatchSize} of {patch.FileSize} bytes, {(patch.Kept ? "kept" : "not worth it")}");
}
Console.WriteLine($"Install it with: dotnet run --project stubs/GodotHost -- --local-source {output} --public-key {publicPath}");
return 0;
