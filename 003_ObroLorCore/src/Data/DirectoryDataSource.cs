/*
 * Reads text files under a fixed root directory and returns null for a file that does not exist.
 */
namespace ObroLor.Core.Data;

/// <summary>
/// Reads content under one directory, by a path relative to it.
/// </summary>
public sealed class DirectoryDataSource : IDataSource
{
    private readonly string _root;

    /// <summary>Reads content under the given directory.</summary>
    public DirectoryDataSource(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Resolved to a full path once, so later changes to the process's current directory do not
        // move the root.
        _root = Path.GetFullPath(root);
    }

    public string Describe(string relativePath) => "data/" + relativePath;

    public string? TryReadText(string relativePath)
    {
        string path = Path.Combine(_root, relativePath);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
