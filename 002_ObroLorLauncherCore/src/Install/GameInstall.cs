/*
 * Manages an install root with three parts: each version lives whole in versions/<version>, its
 * signed manifest and base64 signature live in installed/, and state.json names a current and a
 * previous version. Every manifest read re-verifies its signature with the public key. The
 * playability checks also require every listed file to exist at its recorded length and, off
 * Windows, to carry the owner execute bit. Commit moves a built folder in, stores its manifest,
 * rewrites the state and then prunes whatever the state does not name, while RollBack only swaps
 * the two state entries. State is replaced through a temporary file and a rename, and a missing or
 * unparsable state file reads as empty.
 */
using System.Text.Json;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

/// <summary>
/// A game already on the machine, and the small file that records what is current.
/// </summary>
/// <remarks>
/// One root holds any number of versions: each sits whole in its own folder under
/// <c>versions</c>, named for the version it is, so starting one is starting the folder and
/// updating is swapping which folder is current. Nothing is ever overwritten in place, which
/// is what lets a rollback be a single pointer change to a build that is still on disk, and
/// lets the game two screens away keep running from the version it was started from.
/// </remarks>
public sealed class GameInstall
{
    /// <summary>
    /// Lives directly under Root, beside the versions, installed and staging folders.
    /// </summary>
    private const string StateFile = "state.json";

    private static readonly JsonSerializerOptions Json =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>
    /// Used by Installed to re-verify a stored manifest every time one is read; no verified result
    /// is cached.
    /// </summary>
    private readonly byte[] _publicKey;

    /// <summary>
    /// rwxr-xr-x: the owner can read, write and run the file, while group and others can read and
    /// run it.
    /// </summary>
    private const UnixFileMode ExecutableMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    /// <summary>Binds to the install at this root (it need not exist yet).</summary>
    public GameInstall(string root, byte[] publicKey)
    {
        // A relative root is resolved once, against the current directory at construction, so
        // later changes of directory do not move the install.
        Root = Path.GetFullPath(root ?? throw new ArgumentNullException(nameof(root)));
        _publicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
    }

    /// <summary>The root folder, per the distribution layout.</summary>
    public string Root { get; }

    /// <summary>The folder holding every version's own copy.</summary>
    public string VersionsFolder => Path.Combine(Root, "versions");

    /// <summary>The folder holding each installed version's signed manifest.</summary>
    public string InstalledFolder => Path.Combine(Root, "installed");

    /// <summary>The folder a build is assembled in before its swap.</summary>
    public string StagingFolder => Path.Combine(Root, "staging");

    /// <summary>The version the launcher last committed to, played from or not.</summary>
    /// <remarks>
    /// Its folder and files are still checked before it is handed back: a wipe can remove the
    /// assets while the state file survives, and reporting that state as playable would start
    /// a game whose files are not there.
    /// Null means the game is not safely playable from the committed version, even if the
    /// committed version still has a manifest on disk.
    /// </remarks>
    public GameVersion? Current => Playable(ReadState().Current);

    /// <summary>
    /// The version the install state file names, with no playability check.
    /// </summary>
    /// <remarks>
    /// Distinguished from <see cref="Current"/> on purpose: this only requires the version's
    /// signed manifest to still be on disk, not its files to be whole.
    /// </remarks>
    public GameVersion? RecordedCurrent =>
        GameVersion.TryParse(ReadState().Current, out var version) && Installed(version) != null
            ? version
            : null;

    /// <summary>The version this machine fell back from, kept for a rollback.</summary>
    public GameVersion? Previous => Playable(ReadState().Previous);

    /// <summary>The folder one version installed itself into.</summary>
    public string VersionFolder(GameVersion version) =>
        Path.Combine(VersionsFolder, version.ToString());

    /// <summary>The manifest a version was installed from, proven again rather than trusted.</summary>
    public BuildManifest? Installed(GameVersion version)
    {
        // The manifest is stored as installed/<version>.json, with its signature beside it under
        // the same name plus .sig.
        var path = ManifestPath(version);
        try
        {
            // If either half is missing, the version is treated as not installed.
            if (!File.Exists(path) || !File.Exists(path + ".sig"))
            {
                return null;
            }

            // The signature is stored as base64 text; Trim drops surrounding whitespace such as a
            // trailing newline before decoding.
            var signed = new SignedManifest(
                File.ReadAllBytes(path),
                Convert.FromBase64String(File.ReadAllText(path + ".sig").Trim()));

            var manifest = signed.Open(_publicKey);
            // A validly signed manifest filed under another version's name gives null, so a file
            // name cannot stand in for the version that was signed.
            return manifest.Version == version ? manifest : null;
        }
        catch (Exception ex) when (ex is IOException or FormatException or ManifestRejectedException
                                       or UnauthorizedAccessException)
        {
            // Read, access, base64 and signature failures all count as not installed; exception
            // types outside this list reach the caller.
            return null;
        }
    }

    /// <summary>Whether a version's folder holds every file its manifest names at full length.</summary>
    /// <remarks>
    /// Lengths and modes only. That is the cheap gate deciding whether the state file may still
    /// name this version as current on the next launch; proving the bytes are right is the
    /// verify pass's job, and running it here would put a CPU full of hashing on the launch of
    /// a folder that may simply not be there yet.
    /// </remarks>
    public bool IsPlayable(GameVersion version)
    {
        var manifest = Installed(version);
        if (manifest == null)
        {
            return false;
        }

        var folder = VersionFolder(version);
        foreach (var file in manifest.Files)
        {
            // Each manifest path is mapped under the version's own folder through
            // ManifestPaths.ToDisk.
            var info = new FileInfo(ManifestPaths.ToDisk(folder, file.Path));
            if (!info.Exists || info.Length != file.Size)
            {
                return false;
            }

            // A file the manifest says is a program but which has lost its bit would surface as
            // a game that fails to start with no error anywhere near it.
            if (file.Executable && !IsExecutable(info.FullName))
            {
                return false;
            }
        }

        // A manifest that lists no files counts as playable.
        return true;
    }

    /// <summary>
    /// Proves every file a version's manifest names is in place with the content the manifest
    /// recorded, and reports the ones that are not.
    /// </summary>
    /// <remarks>
    /// The full-length gate <see cref="IsPlayable"/> runs is the cheap one: it catches a file
    /// that is missing, truncated or the wrong kind. It cannot catch a file that kept its name
    /// and length but lost its content, so this check hashes everything.
    /// </remarks>
    public async Task<IReadOnlyList<ManifestFile>> DamagedFilesAsync(
        BuildManifest manifest, IProgress<UpdateProgress>? progress, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var folder = VersionFolder(manifest.Version);
        var damaged = new List<ManifestFile>();
        var done = 0L;

        foreach (var file in manifest.Files)
        {
            var info = new FileInfo(ManifestPaths.ToDisk(folder, file.Path));
            // The length and mode checks run first and && stops at the first failure, so a
            // missing, short or non-executable file is reported without being hashed.
            var intact = info.Exists && info.Length == file.Size &&
                         (!file.Executable || IsExecutable(info.FullName)) &&
                         await Hashes.FileSha256Async(info.FullName, cancellation).ConfigureAwait(false) == file.Sha256;
            if (!intact)
            {
                damaged.Add(file);
            }

            // Advances by the file's recorded size whether or not it was intact, so progress keeps
            // moving past damaged files.
            done += file.Size;
            progress?.Report(new UpdateProgress(UpdateStage.Verifying, done, manifest.TotalSize));
        }

        return damaged;
    }

    /// <summary>The program and version folder the launcher would start, or null when there is none yet.</summary>
    /// <remarks>
    /// Nothing is guessed here: without a playable current version there is no target.
    /// The assembled folder is the version's own folder.
    /// </remarks>
    public (string ExecutablePath, string AssembledFolder, BuildManifest Manifest)? LaunchTarget()
    {
        var version = Current;
        // Current has already verified this manifest inside IsPlayable; it is read and verified
        // again here to obtain the manifest itself.
        var manifest = version is { } known ? Installed(known) : null;
        if (manifest == null)
        {
            return null;
        }

        var folder = VersionFolder(manifest.Version);
        // The Launch path is mapped under the version folder like any manifest path and is not
        // checked to exist here.
        return (ManifestPaths.ToDisk(folder, manifest.Launch), folder, manifest);
    }

    /// <summary>The files this install already holds, from its current and previous versions.</summary>
    public LocalFiles LocalFiles()
    {
        var files = new LocalFiles();
        // Both values come through Playable, so only versions whose files all exist at full length
        // contribute; a null or broken entry is skipped.
        foreach (var known in new[] { Current, Previous })
        {
            if (known == null)
            {
                continue;
            }

            var manifest = Installed(known.Value);
            if (manifest != null)
            {
                files.Add(manifest, VersionFolder(known.Value));
            }
        }

        return files;
    }

    /// <summary>Makes a fully built version current.</summary>
    /// <remarks>
    /// The build's manifest is kept too, not just its folder, because rollback has to be able
    /// to prove the build it moves to was the one that was signed. A folder is files; nothing
    /// about the files says which manifest produced them.
    /// </remarks>
    public void Commit(SignedManifest signed, BuildManifest manifest, string builtFolder)
    {
        ArgumentNullException.ThrowIfNull(signed);
        ArgumentNullException.ThrowIfNull(manifest);

        var folder = VersionFolder(manifest.Version);
        // Read before anything moves, so the outgoing current is known when the fallback is chosen
        // below.
        var state = ReadState();
        if (Directory.Exists(folder))
        {
            // Any folder already holding this version is replaced whole, because Directory.Move
            // fails when its target exists.
            Directory.Delete(folder, recursive: true);
        }

        Directory.CreateDirectory(VersionsFolder);
        // The built folder is moved, not copied, so builtFolder is gone afterwards; the state
        // still names the old version until WriteState runs.
        Directory.Move(builtFolder, folder);

        Directory.CreateDirectory(InstalledFolder);
        var path = ManifestPath(manifest.Version);
        // The manifest and signature are stored before the state changes, so once the state names
        // this version, Installed can already verify it.
        File.WriteAllBytes(path, signed.Bytes);
        File.WriteAllText(path + ".sig", Convert.ToBase64String(signed.Signature));

        // A version that never became playable must not become the fallback either: keeping it
        // is what left a machine in a state where neither the new version nor anything behind
        // it could be started.
        var fallback = state.Current is { } outgoing &&
                       outgoing != manifest.Version.ToString() &&
                       Playable(outgoing) != null
            ? outgoing
            : state.Previous;

        // Example: with current B and previous A, committing C makes B the previous if B is
        // playable and keeps A otherwise; recommitting B keeps A, and a previous equal to the new
        // version is cleared so the two entries do not name the same build.
        WriteState(new InstallState
        {
            Current = manifest.Version.ToString(),
            Previous = fallback == manifest.Version.ToString() ? null : fallback,
        });

        // Runs after the new state is written, so the keep set is the new current and fallback.
        Prune();
    }

    /// <summary>Swaps back to the version this machine fell back from, if it is still playable.</summary>
    public bool RollBack()
    {
        var state = ReadState();
        // Only the previous entry has to be playable; the outgoing current becomes the new
        // previous whether it is playable or not.
        if (Playable(state.Previous) is null)
        {
            // The state is left exactly as it was.
            return false;
        }

        WriteState(new InstallState { Current = state.Previous, Previous = state.Current });
        return true;
    }

    /// <summary>
    /// Removes versions neither the current nor the fallback version point at.
    /// </summary>
    public void Prune()
    {
        var state = ReadState();
        // Names are compared ignoring case, so a folder or manifest whose name differs from the
        // state only in letter case is kept.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries are kept by the name the state records, not by playability, so a version named
        // in the state is not removed here even if its files are incomplete.
        if (state.Current != null) keep.Add(state.Current);
        if (state.Previous != null) keep.Add(state.Previous);

        if (Directory.Exists(VersionsFolder))
        {
            foreach (var folder in Directory.EnumerateDirectories(VersionsFolder)
                         .Where(folder => !keep.Contains(Path.GetFileName(folder))))
            {
                // Each deletion fails on its own, so one locked folder does not stop the rest from
                // being removed.
                TryDelete(() => Directory.Delete(folder, recursive: true));
            }
        }

        if (Directory.Exists(InstalledFolder))
        {
            foreach (var file in Directory.EnumerateFiles(InstalledFolder)
                         .Where(file => !keep.Contains(
                             Path.GetFileName(file).Split(".json")[0])))
            {
                TryDelete(() => File.Delete(file));
            }
        }
    }

    /// <summary>Gives a file the executable bits a manifest recorded for it.</summary>
    public static void MarkExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Sets the whole mode to rwxr-xr-x rather than adding bits to what the file had; on
            // Windows nothing is changed.
            File.SetUnixFileMode(path, ExecutableMode);
        }
    }

    /// <summary>
    /// Only the owner execute bit is tested; on Windows every file counts as executable.
    /// </summary>
    private static bool IsExecutable(string path) =>
        OperatingSystem.IsWindows() ||
        (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;

    internal InstallState ReadState()
    {
        var path = Path.Combine(Root, StateFile);
        try
        {
            // A missing file, unreadable JSON, or a file holding JSON null all give an empty
            // state, so Current and Previous read as null.
            return !File.Exists(path)
                ? new InstallState()
                : JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path), Json)
                  ?? new InstallState();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new InstallState();
        }
    }

    private void WriteState(InstallState state)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, StateFile);
        var temp = path + ".tmp";
        // The state is written to a temporary file and renamed over the old one, so a reader sees
        // either the previous state or the new one whole, never a half-written file.
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// A null, unparsable or unplayable name all give null.
    /// </summary>
    private GameVersion? Playable(string? version) =>
        GameVersion.TryParse(version, out var parsed) && IsPlayable(parsed) ? parsed : null;

    private string ManifestPath(GameVersion version) =>
        Path.Combine(InstalledFolder, version + ".json");

    private static void TryDelete(Action delete)
    {
        try
        {
            delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Something is still using it; the next prune removes it.
        }
    }

    /// <summary>
    /// Serialized with the camelCase options, so the file holds "current" and "previous" keys whose
    /// values are version strings or null.
    /// </summary>
    internal sealed class InstallState
    {
        public string? Current { get; set; }
        public string? Previous { get; set; }
    }
}
