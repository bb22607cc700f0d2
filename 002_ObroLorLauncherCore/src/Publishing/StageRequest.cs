using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Publishing;

/// <summary>What to stage: an export folder and the facts its manifest carries.</summary>
public sealed record StageRequest
{
    /// <summary>The folder the game was exported into.</summary>
    public required string ExportFolder { get; init; }

    public required string Channel { get; init; }

    /// <summary>One of <see cref="GamePlatform"/>'s constants.</summary>
    public required string Platform { get; init; }

    public required GameVersion Version { get; init; }

    /// <summary>The short hash of the commit the build was cut from.</summary>
    public string Commit { get; init; } = string.Empty;

    public DateTimeOffset PublishedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>The program to start, as a manifest path of the export.</summary>
    public required string Launch { get; init; }

    /// <summary>This version's changelog section; may be empty.</summary>
    public string Changelog { get; init; } = string.Empty;
}

/// <summary>What <see cref="BuildStager.Stage"/> wrote, and every patch it tried.</summary>
public sealed record StageResult(BuildManifest Manifest, IReadOnlyList<PatchReport> Patches, string OutputFolder);

/// <summary>One patch attempt: the file, its size, the patch's size, and whether the patch was kept.</summary>
public sealed record PatchReport(string Path, long FileSize, long PatchSize, bool Kept);
