/*
 * Pulls one version's section out of a markdown changelog and adds a heading for a version that
 * has none; both key on level-two headings whose first word parses as a GameVersion.
 */
namespace ObroLor.Launcher.Core.Publishing;

using ObroLor.Launcher.Core.Manifests;

/// <summary>
/// CHANGELOG.md stays the one place a change is written down. The manifest carries a
/// build's own section so the installed launcher never needs the whole history.
/// </summary>
public static class Changelog
{
    public static string? Section(string markdown, GameVersion version)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // Line endings are normalised first, so the returned section only ever uses \n.
        string normalised = markdown.Replace("\r\n", "\n", StringComparison.Ordinal);
        string[] lines = normalised.Split('\n');
        int start = Array.FindIndex(lines, line => HeadingVersion(line) == version);
        if (start < 0)
        {
            return null;
        }

        // Collection stops at the next "## " heading, while "### " subheadings do not match and
        // stay in the section; a heading with nothing under it gives null.
        var collected = lines.Skip(start + 1).TakeWhile(line => !line.StartsWith("## ", StringComparison.Ordinal));
        string section = string.Join('\n', collected).Trim();
        return section.Length == 0 ? null : section;
    }

    /// <summary>
    /// Adds <paramref name="version"/>'s heading when it has none, by putting it in front
    /// of the newest entry. Nothing is written if the document already mentions the version,
    /// so running this twice is harmless.
    /// </summary>
    public static string AddHeading(string markdown, GameVersion version)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        string normalised = markdown.Replace("\r\n", "\n", StringComparison.Ordinal);
        // When the version is already there, the document still comes back with \n line endings.
        if (normalised.Split('\n').Any(line => HeadingVersion(line) == version))
        {
            return normalised;
        }

        string heading = $"## {version}\n\n";
        // With "# Changelog\n\n## 1.0.0", the first "\n## " is the blank line before "## 1.0.0",
        // and the new heading is inserted straight after that newline; a document with no heading
        // at all gets the heading appended after one blank line.
        int newest = normalised.IndexOf("\n## ", StringComparison.Ordinal);
        if (normalised.StartsWith("## ", StringComparison.Ordinal))
        {
            return heading + normalised;
        }

        if (newest >= 0)
        {
            return normalised[..(newest + 1)] + heading + normalised[(newest + 1)..];
        }

        return normalised.TrimEnd('\n') + "\n\n" + heading;
    }

    private static GameVersion? HeadingVersion(string line)
    {
        if (!line.StartsWith("## ", StringComparison.Ordinal))
        {
            return null;
        }

        // From "## 1.2.0 - Fixes" only the first word "1.2.0" is parsed; a heading whose first
        // word is not a version yields null.
        string text = line[3..].Trim().Split(' ', 2)[0];
        return GameVersion.TryParse(text, out GameVersion value) ? value : null;
    }
}
