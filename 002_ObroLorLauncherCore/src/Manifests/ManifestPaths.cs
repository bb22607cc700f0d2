/*
 * Manifest paths are relative, '/'-separated and the same on every system; these turn them into
 * paths under a folder on this disk and back, and say which paths a launcher may write at all.
 */
namespace ObroLor.Launcher.Core.Manifests;

/// <summary>Between the manifest's path form and the disk's.</summary>
public static class ManifestPaths
{
    /// <summary>The file <paramref name="manifestPath"/> names under <paramref name="root"/>.</summary>
    public static string ToDisk(string root, string manifestPath) =>
        Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>The manifest form of a file under <paramref name="root"/>.</summary>
    public static string FromDisk(string root, string diskPath) =>
        Path.GetRelativePath(root, diskPath).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Whether the path stays inside the folder it is written under on every system: relative,
    /// no empty, "." or ".." segment, no backslash, colon or control character.
    /// </summary>
    public static bool IsSafe(string? path) =>
        !string.IsNullOrEmpty(path)
        && !path.Any(c => c is '\\' or ':' || char.IsControl(c))
        && path.Split('/').All(segment => segment is not ("" or "." or ".."));
}
