/*
 * Makes and reads tester codes. Generate draws twenty random letters from a 32-letter alphabet.
 * Normalize folds any typed form back to twenty bare letters, and Hash feeds those letters to
 * Hashes.Sha256Hex, so every spelling of one code gives one hash.
 */
using System.Security.Cryptography;
using System.Text;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// The code a tester is given to get a build, written out the way it is typed: twenty characters of
/// <c>0-9 A-Z</c> missing <c>I L O U</c>, in four groups of five.
/// </summary>
/// <remarks>
/// 100 bits. Unguessable. What this does not do is hide a screenshot of it.
///
/// It is also not a secret on the building machine: <see cref="Hash"/> goes into the game
/// (<see cref="LaunchTicketClaims.CodeHash"/>), and <see cref="Normalize"/> turns what anyone typed
/// back into these twenty characters, so the two cannot drift apart however the letters were
/// spelled.
/// </remarks>
public static class TesterCode
{
    public const int Length = 20;

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";// 32, and no I L O U

    public static string Generate()
    {
        // One random byte per letter, of which only the low five bits are used.
        Span<byte> bytes = stackalloc byte[Length];
        RandomNumberGenerator.Fill(bytes);
        var builder = new StringBuilder(Length + 3);
        for (var i = 0; i < Length; i++)
        {
            // A dash goes before the sixth, eleventh and sixteenth letters, giving 23 characters
            // in all, which matches the builder's capacity.
            if (i > 0 && i % 5 == 0)
            {
                builder.Append('-');
            }
            // 32 letters, so the low five bits each, and 256 = 8 * 32: no letter is more likely.
            builder.Append(Alphabet[bytes[i] & 31]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// What a tester typed, with every way of writing the same code folded together – case, spaces,
    /// dashes, and the look-alike letters (I L O) – or none at all.
    /// </summary>
    /// <remarks>U is not folded: a code with a U in it is refused.</remarks>
    public static string? Normalize(string? code)
    {
        if (code is null)
        {
            return null;
        }
        var result = new StringBuilder(Length);
        foreach (var c in code)
        {
            var folded = char.ToUpperInvariant(c);
            if (folded is ' ' or '\t' or '-')
            {
                continue;
            }
            // Folding runs after upper-casing, so "abcde fghij-klmno pqrst" becomes
            // ABCDEFGH1JK1MN0PQRST. Any other character, including U and anything non-ASCII, ends
            // the read with null.
            folded = folded switch { 'I' or 'L' => '1', 'O' => '0', _ => folded };
            if (!Alphabet.Contains(folded, StringComparison.Ordinal))
            {
                return null;
            }
            result.Append(folded);
        }
        // Too few or too many letters, including empty input, also give null. A successful result
        // is always ASCII, so the Encoding.ASCII call in Hash loses nothing.
        return result.Length == Length ? result.ToString() : null;
    }

    /// <summary>What the code acts as: the hash of <see cref="Normalize"/>d characters.</summary>
    public static string? Hash(string? code)
    {
        var normalized = Normalize(code);
        return normalized is null ? null : Hashes.Sha256Hex(Encoding.ASCII.GetBytes(normalized));
    }
}
