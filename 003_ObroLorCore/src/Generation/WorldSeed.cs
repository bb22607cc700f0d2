/*
 * A world seed as text, the way the save manifest stores it: "0x" and sixteen upper-case hex
 * digits. TryParse takes that form back (either case), and plain decimal digits as well.
 */
using System.Globalization;

namespace ObroLor.Core.Generation;

/// <summary>The text form of a world seed.</summary>
public static class WorldSeed
{
    /// <summary>The seed as "0x" followed by sixteen hex digits.</summary>
    public static string Format(ulong seed) => "0x" + seed.ToString("X16", CultureInfo.InvariantCulture);

    /// <summary>Reads a seed written by <see cref="Format"/>, or a decimal number; false for anything else.</summary>
    public static bool TryParse(string? text, out ulong seed)
    {
        seed = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        text = text.Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? text.Length > 2 && ulong.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out seed)
            : ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seed);
    }
}
