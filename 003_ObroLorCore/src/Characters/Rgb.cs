/*
 * Holds an opaque colour as three bytes and converts it to and from the seven-character hex form.
 */
using System.Globalization;

namespace ObroLor.Core.Characters;

/// <summary>A colour in plain bytes: an authored palette is written as six hex digits, and an
/// operator looking at one of these knows how to read it. No alpha.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary><c>#rrggbb</c>, the only spelling hex colours are authored in. The length is
    /// fixed, so a seventh digit is rejected rather than quietly read as six plus junk, and
    /// the leading <c>#</c> is required.</summary>
    public static bool TryParse(string? text, out Rgb colour)
    {
        colour = default;
        if (text is null || text.Length != 7 || text[0] != '#') return false;
        // Six hex digits top out at 0xFFFFFF, so the value fits a uint; AllowHexSpecifier on its
        // own accepts no sign, prefix or spaces.
        if (!uint.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)) return false;

        // Each shift brings one channel down to the low byte and the cast drops the rest: #1a2b3c
        // gives R 0x1a, G 0x2b and B 0x3c.
        colour = new Rgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>
    /// Lower-case, two digits per channel, so the output parses back to the same colour.
    /// </summary>
    public override string ToString() => $"#{R:x2}{G:x2}{B:x2}";
}
