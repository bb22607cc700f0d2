/*
 * Walks every file of an export in ordinal order and reports debug symbols, development-tree
 * paths, and development paths listed inside each .pck, one readable line per problem. An empty
 * list means the export passes.
 */
namespace ObroLor.Launcher.Core.Publishing;

/// <summary>
/// What must never appear in a release export: debug symbols and the development tree.
/// Everything else the export holds is what the game needs.
/// </summary>
public static class ExportCheck
{
    private static readonly string[] ForbiddenPrefixes =
    [
        "tests/", "addons/gdUnit4/", "scenes/dev/", "reports/", "tools/", "docs/",
    ];

    /// <summary>One line per problem, whether the file itself is wrong or a .pck carries it.</summary>
    public static IReadOnlyList<string> Problems(string exportFolder)
    {
        string root = Path.GetFullPath(exportFolder);
        var problems = new List<string>();
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Order(StringComparer.Ordinal))
        {
            string relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            // One file can add several lines; tools/game.pdb, for example, is reported both as
            // debug symbols and as outside a release.
            if (relative.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
            {
                problems.Add($"{relative}: debug symbols");
            }

            if (Forbidden(relative))
            {
                problems.Add($"{relative}: not part of a release");
            }

            if (relative.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
            {
                // PckIndex throws on a pack it cannot read, which ends the whole check instead of
                // adding a line.
                problems.AddRange(PckIndex.List(file)
                    .Where(Forbidden)
                    .Select(path => $"{relative} contains {path}"));
            }
        }

        return problems;
    }

    /// <summary>
    /// A prefix counts at the start of the path or after any slash, ignoring case, so both
    /// docs/a.md and data/docs/a.md are forbidden.
    /// </summary>
    private static bool Forbidden(string path) =>
        ForbiddenPrefixes.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                        || path.Contains("/" + prefix, StringComparison.OrdinalIgnoreCase));
}
