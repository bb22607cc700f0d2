/*
 * Turns a seed, integer coordinates and a channel into a 64-bit hash by chaining splitmix64's
 * finaliser and xoring each input in turn. It also maps such a hash to a double in [0, 1) or to an
 * integer range. All of it is unsigned wrapping integer math, so results depend only on the
 * inputs.
 */
namespace ObroLor.Core.Determinism;

/// <summary>
/// A pure function of (world seed, coordinates, channel) to a uniform 64-bit value.
/// Every generated quantity draws here, so geometry and world data regenerate
/// bit-identically anywhere. Integer arithmetic and explicit uint64 wrap are specified
/// exactly in .NET. Changing this function breaks every seeded world.
/// </summary>
/// <remarks>
/// The mixer is splitmix64's finaliser; the channel and each coordinate are xored in
/// between rounds, each round's output offset by the golden gamma.
/// </remarks>
public static class SeededHash
{
    private const ulong GoldenGamma = 0x9E3779B97F4A7C15UL;  // splitmix64's golden gamma
    private const ulong MixMultiplierA = 0xBF58476D1CE4E5B9UL;  // splitmix64's finaliser
    private const ulong MixMultiplierB = 0x94D049BB133111EBUL;  // splitmix64's finaliser
    private const double UnitScale = 1.0 / (1UL << 53);

    /// <summary>Mixes a 2D coordinate and a channel into a uniform 64-bit value.</summary>
    public static ulong Hash(ulong seed, long x, long y, ulong channel = 0)
    {
        // Inputs enter in a fixed order: seed, channel, x, y. Swapping x and y gives an unrelated
        // value.
        ulong h = Mix(seed + GoldenGamma);
        h = Mix(h ^ channel) + GoldenGamma;
        h = Mix(h ^ (ulong)x) + GoldenGamma;    // two's-complement wrap = (uint64)int64
        return Mix(h ^ (ulong)y);
    }

    /// <summary>Mixes a 3D coordinate and a channel into a uniform 64-bit value.</summary>
    public static ulong Hash(ulong seed, long x, long y, long z, ulong channel = 0) =>
        Mix(Hash(seed, x, y, channel) + GoldenGamma ^ (ulong)z);

    /// <summary>Maps a hash to [0, 1).</summary>
    public static double ToUnitDouble(ulong hash) => (hash >> 11) * UnitScale;

    /// <summary>
    /// Maps a hash onto [minInclusive, maxExclusive): the high 64 bits of the 128-bit
    /// product of the hash and the range's width.
    /// </summary>
    public static int ToRange(ulong hash, int minInclusive, int maxExclusive)
    {
        if (maxExclusive <= minInclusive)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxExclusive), maxExclusive,
                "maxExclusive must be greater than minInclusive.");
        }
        // The width is taken in unsigned arithmetic so negative bounds work: min -3 and max 5 give
        // 5 - (2^64 - 3), which wraps to 8, so the index is 0 to 7 and the result is -3 to 4.
        ulong range = (ulong)maxExclusive - (ulong)minInclusive;
        ulong index = (ulong)(((System.UInt128)hash * range) >> 64);
        return (int)(minInclusive + (long)index);
    }

    // splitmix64's finaliser: unsigned shifts and multiplies throughout.
    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * MixMultiplierA;
        z = (z ^ (z >> 27)) * MixMultiplierB;
        return z ^ (z >> 31);
    }
}
