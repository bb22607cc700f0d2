/*
 * A game build's version: three dot-separated whole numbers, compared part by part. Only the
 * canonical spelling parses, so the text a version is read from is the text it writes back, and a
 * folder or storage key named after a version names exactly one.
 */
using System.Globalization;

namespace ObroLor.Launcher.Core.Manifests;

/// <summary>A build's version, such as 0.2.0, ordered major, minor, patch.</summary>
public readonly record struct GameVersion(int Major, int Minor, int Patch) : IComparable<GameVersion>
{
    /// <summary>
    /// Reads "MAJOR.MINOR.PATCH": digits only, no sign, spaces or leading zeros, so "0.2.0" parses
    /// and "v0.2.0", "0.2", "00.2.0" and "0.2.0-rc1" do not.
    /// </summary>
    public static bool TryParse(string? text, out GameVersion version)
    {
        version = default;
        string[] parts = text?.Split('.') ?? [];
        if (parts.Length != 3)
        {
            return false;
        }

        var numbers = new int[3];
        for (int i = 0; i < 3; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])
                || parts[i] != numbers[i].ToString(CultureInfo.InvariantCulture))
            {
                return false;
            }
        }

        version = new GameVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    public int CompareTo(GameVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major)
        : Minor != other.Minor ? Minor.CompareTo(other.Minor)
        : Patch.CompareTo(other.Patch);

    public static bool operator <(GameVersion left, GameVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(GameVersion left, GameVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(GameVersion left, GameVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(GameVersion left, GameVersion right) => left.CompareTo(right) >= 0;

    /// <summary>The folder and storage-key form, such as "0.2.0".</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}
