/*
 * Holds a build's manifest as immutable objects and converts it to and from JSON through private
 * mutable DTOs. ToJsonBytes flattens the model into those DTOs, setting defaults to null so they
 * are left out of the output. Parse reads the DTOs back and checks each rule in turn, throwing
 * ManifestRejectedException at the first one broken, before building the model. The file and patch
 * records answer lookups by path and by source hash. GamePlatform supplies the platform names
 * Parse accepts, plus each platform's program and folder names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObroLor.Launcher.Core.Manifests;

/// <summary>
/// What a build is made of: every file's path, hash, size and (when there are any) the patches from
/// earlier versions.
/// </summary>
public sealed class BuildManifest
{
    /// <summary>The only format this launcher reads.</summary>
    public const int CurrentFormat = 2;

    /// <summary>
    /// Both directions share these options. camelCase maps Sha256 to "sha256" and FromSha256 to
    /// "fromSha256", and because no case-insensitive matching is set, reading expects exactly those
    /// names. WhenWritingNull lets ToJsonBytes leave a field out by setting it to null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Performs no checks. Only Parse enforces the format, platform, path and launch rules, so a
    /// manifest built directly can hold any values.
    /// </summary>
    public BuildManifest(int format, string channel, string platform, GameVersion version, string commit,
        DateTimeOffset publishedUtc, string launch, string changelog, IReadOnlyList<ManifestFile> files)
    {
        Format = format;
        Channel = channel;
        Platform = platform;
        Version = version;
        Commit = commit;
        PublishedUtc = publishedUtc;
        Launch = launch;
        Changelog = changelog;
        Files = files;
    }

    public int Format { get; }

    public string Channel { get; }

    /// <summary>One of <see cref="GamePlatform"/>'s constants.</summary>
    public string Platform { get; }

    public GameVersion Version { get; }

    /// <summary>The short hash of the commit the build was cut from — shown to players, not compared.</summary>
    public string Commit { get; }

    public DateTimeOffset PublishedUtc { get; }

    /// <summary>The file to start, relative to the game folder.</summary>
    public string Launch { get; }

    /// <summary>May be empty.</summary>
    public string Changelog { get; }

    public IReadOnlyList<ManifestFile> Files { get; }

    /// <summary>
    /// Sums the current files' sizes only, not their patches. LINQ's long Sum is checked, so an
    /// overflow throws instead of wrapping.
    /// </summary>
    public long TotalSize => Files.Sum(file => file.Size);

    /// <summary>"0.2.0 (1a2b3c4d)" — the form the UI shows wherever it has to name a version.</summary>
    public string DisplayVersion => $"{Version} ({Commit})";

    /// <summary>
    /// The comparison ignores case, matching how Parse rejects two paths that differ only in case.
    /// In a parsed manifest, at most one entry can match.
    /// </summary>
    public ManifestFile? Find(string path)
        => Files.FirstOrDefault(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every field is nullable or a plain default, so a missing JSON property still deserialises.
    /// The checks in Parse then reject it with a readable message.
    /// </summary>
    private sealed class ManifestDto
    {
        public int Format { get; set; }

        public string? Channel { get; set; }

        public string? Platform { get; set; }

        public string? Version { get; set; }

        public string? Commit { get; set; }

        public string? PublishedUtc { get; set; }

        public string? Launch { get; set; }

        public string? Changelog { get; set; }

        public List<FileDto>? Files { get; set; }
    }

    private sealed class FileDto
    {
        public string? Path { get; set; }

        public long Size { get; set; }

        public string? Sha256 { get; set; }

        public bool? Executable { get; set; }

        public List<PatchDto>? Patches { get; set; }
    }

    private sealed class PatchDto
    {
        public string? FromSha256 { get; set; }

        public long Size { get; set; }

        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// The manifest as indented UTF-8 JSON with one trailing newline. Absent values are left out.
    /// </summary>
    public byte[] ToJsonBytes()
    {
        // The date is written in UTC to the second with a trailing Z. A false Executable and an
        // empty patch list become null, so WhenWritingNull leaves them out, and Parse reads each
        // omission back as the same value.
        ManifestDto dto = new ManifestDto
        {
            Format = Format,
            Channel = Channel,
            Platform = Platform,
            Version = Version.ToString(),
            Commit = Commit,
            PublishedUtc = PublishedUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Launch = Launch,
            Changelog = Changelog,
            Files = Files.Select(file => new FileDto
            {
                Path = file.Path,
                Size = file.Size,
                Sha256 = file.Sha256,
                Executable = file.Executable ? true : null,
                Patches = file.Patches.Count == 0 ? null : file.Patches.Select(patch => new PatchDto
                {
                    FromSha256 = patch.FromSha256,
                    Size = patch.Size,
                    Sha256 = patch.Sha256,
                }).ToList(),
            }).ToList(),
        };
        // Serialize returns a string, and the newline is appended before encoding so the bytes end
        // with exactly one.
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dto, Json) + "\n");
    }

    /// <summary>
    /// Reads a manifest and checks it; anything this launcher cannot act on is
    /// <see cref="ManifestRejectedException">refused</see>.
    /// </summary>
    public static BuildManifest Parse(ReadOnlySpan<byte> utf8)
    {
        ManifestDto? dto;
        try
        {
            // Deserialize yields null for the JSON literal null, which is rejected just below as
            // an empty manifest.
            dto = JsonSerializer.Deserialize<ManifestDto>(utf8, Json);
        }
        catch (JsonException e)
        {
            throw new ManifestRejectedException("The build manifest is not valid JSON: " + e.Message);
        }

        if (dto is null)
        {
            throw new ManifestRejectedException("The build manifest is empty.");
        }
        // The format is checked first, so a manifest in another format is refused before any of
        // its other fields are examined.
        if (dto.Format != CurrentFormat)
        {
            throw new ManifestRejectedException(
                $"The build manifest has format {dto.Format}; this launcher reads format {CurrentFormat}. The launcher updates itself first, so restarting it should fix this.");
        }
        if (!GamePlatform.IsKnown(dto.Platform))
        {
            throw new ManifestRejectedException($"The build manifest is for an unknown platform \"{dto.Platform}\".");
        }
        if (!GameVersion.TryParse(dto.Version, out GameVersion version))
        {
            throw new ManifestRejectedException($"The build manifest's version \"{dto.Version}\" is not a version.");
        }

        DateTimeOffset published;
        // AssumeUniversal makes a date string without an offset count as UTC instead of local
        // time.
        if (!DateTimeOffset.TryParse(dto.PublishedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out published))
        {
            // A build that never set a date is odd but harmless — it is a display string.
            published = DateTimeOffset.UnixEpoch;
        }

        List<ManifestFile> files = new List<ManifestFile>();
        // Collects each path as it passes, ignoring case. The duplicate check and the launch check
        // below both use this one comparison.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FileDto fileDto in dto.Files ?? new List<FileDto>())
        {
            string path = fileDto.Path ?? string.Empty;
            if (!ManifestPaths.IsSafe(path))
            {
                throw new ManifestRejectedException($"The build manifest names an unsafe path \"{path}\".");
            }
            // Example: "Data/pack.bin" listed after "data/PACK.bin" is rejected here, because the
            // set ignores case.
            if (!seen.Add(path))
            {
                throw new ManifestRejectedException($"The build manifest lists \"{path}\" twice.");
            }
            // A missing size deserialises as 0 and passes. Only negative sizes, and hashes that
            // Hashes.IsSha256Hex refuses, are rejected.
            if (fileDto.Size < 0 || !Hashes.IsSha256Hex(fileDto.Sha256))
            {
                throw new ManifestRejectedException($"The build manifest's entry for \"{path}\" has a bad size or hash.");
            }

            List<ManifestPatch> patches = new List<ManifestPatch>();
            foreach (PatchDto patchDto in fileDto.Patches ?? new List<PatchDto>())
            {
                if (patchDto.Size < 0 || !Hashes.IsSha256Hex(patchDto.Sha256) || !Hashes.IsSha256Hex(patchDto.FromSha256))
                {
                    throw new ManifestRejectedException($"The build manifest's patch for \"{path}\" has a bad size or hash.");
                }
                // Patches keep their manifest order, and PatchFrom returns the first one whose
                // source hash matches exactly, using ordinal comparison.
                patches.Add(new ManifestPatch(patchDto.FromSha256!, patchDto.Size, patchDto.Sha256!));
            }

            // An absent executable bit means "not executable".
            files.Add(new ManifestFile(path, fileDto.Size, fileDto.Sha256!, patches) { Executable = fileDto.Executable ?? false });
        }

        string launch = dto.Launch ?? string.Empty;
        // The program to start must be one of the listed files, compared without case like the
        // paths.
        if (!seen.Contains(launch))
        {
            throw new ManifestRejectedException($"The build manifest's program \"{launch}\" is not one of its files.");
        }

        // Channel, commit and changelog fall back to empty strings. Platform cannot be null here,
        // because IsKnown refused null.
        return new BuildManifest(dto.Format, dto.Channel ?? string.Empty, dto.Platform!, version,
            dto.Commit ?? string.Empty, published, launch, dto.Changelog ?? string.Empty, files);
    }
}

/// <summary>One file in a build. <paramref name="Sha256"/> names the <i>current</i> version's bytes.</summary>
public sealed record ManifestFile(string Path, long Size, string Sha256, IReadOnlyList<ManifestPatch> Patches)
{
    /// <summary>Whether the file should be made executable when it is extracted.</summary>
    public bool Executable { get; init; }

    /// <summary>The patch for a player on exactly <paramref name="sha256"/>, or <c>null</c>.</summary>
    public ManifestPatch? PatchFrom(string sha256)
        => Patches.FirstOrDefault(patch => patch.FromSha256 == sha256);
}

/// <summary>
/// One patch: <paramref name="Sha256"/> are the <i>new</i> file's bytes,
/// <paramref name="FromSha256"/> the exact old bytes they were made against.
/// </summary>
public sealed record ManifestPatch(string FromSha256, long Size, string Sha256);

/// <summary>The platforms a build can be made for, and what each one's game is called.</summary>
public static class GamePlatform
{
    public const string WindowsX64 = "windows-x64";
    public const string LinuxX64 = "linux-x64";

    /// <summary>
    /// IsKnown checks against this array with default, case-sensitive string equality, so
    /// "Windows-x64" is not a known platform.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { WindowsX64, LinuxX64 };

    /// <summary>The platform this machine runs, or <c>null</c> for one the game does not ship on.</summary>
    public static string? Current
    {
        get
        {
            // Any machine that is not x64 is unsupported, whatever its system. Among x64 machines,
            // only Windows and Linux map to a platform.
            if (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                != System.Runtime.InteropServices.Architecture.X64)
            {
                return null;
            }
            if (OperatingSystem.IsWindows())
            {
                return WindowsX64;
            }
            return OperatingSystem.IsLinux() ? LinuxX64 : null;
        }
    }

    public static bool IsKnown(string? platform) => platform is not null && All.Contains(platform);

    /// <summary>The game's executable name on <paramref name="platform"/>.</summary>
    public static string Program(string platform) => platform switch
    {
        WindowsX64 => "ObroLor.exe",
        LinuxX64 => "ObroLor.x86_64",
        _ => throw new ArgumentException($"Unknown platform \"{platform}\".", nameof(platform)),
    };

    /// <summary>The export folder's name for <paramref name="platform"/>.</summary>
    public static string ExportFolderName(string platform) => platform switch
    {
        WindowsX64 => "windows",
        LinuxX64 => "linux",
        _ => throw new ArgumentException($"Unknown platform \"{platform}\".", nameof(platform)),
    };
}

/// <summary>
/// A manifest that says something this launcher must not act on — a format it does not know, a
/// version that is not a version, a program that is not one of the files.
/// </summary>
public sealed class ManifestRejectedException : Exception
{
    /// <summary>
    /// Parse uses only this constructor; the other two follow the usual exception pattern.
    /// </summary>
    public ManifestRejectedException(string message) : base(message)
    {
    }

    public ManifestRejectedException()
    {
    }

    public ManifestRejectedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
