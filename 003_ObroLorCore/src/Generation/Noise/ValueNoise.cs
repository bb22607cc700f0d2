/*
 * Produces smooth, reproducible 2D noise by hashing the seed, channel, octave and integer lattice
 * coordinates into values in -1..1, then blending the four corners around a point. Sample covers
 * one octave, and Fractal sums Octaves of them with halving wavelength and shrinking amplitude. No
 * state is kept, so points can be sampled in any order.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Noise;

/// <summary>
/// Seeded 2D value noise: a fractal sum of lattice octaves, smoothly interpolated between points.
/// </summary>
/// <remarks>
/// Every result order is pinned: the lattice corners are interpolated along x and then along z, the octave sum
/// accumulates in ascending octave order, and the result is not clamped.
/// </remarks>
public static class ValueNoise
{
    /// <summary>Noise at a world position for one octave, in roughly -1..1.</summary>
    public static double Sample(ulong seed, ulong channel, long octave, double x, double z, double wavelength)
    {
        var gx = x / wavelength;
        var gz = z / wavelength;
        // Floor, not truncation, keeps negative coordinates in the right cell: x -3 with
        // wavelength 10 gives gx -0.3, cell -1 and fraction 0.7.
        var cellX = Math.Floor(gx);
        var cellZ = Math.Floor(gz);

        var ix = (long)cellX;
        var iz = (long)cellZ;
        var sx = GenMath.Quintic(gx - cellX);
        var sz = GenMath.Quintic(gz - cellZ);

        var c00 = Lattice(seed, channel, octave, ix, iz);
        var c10 = Lattice(seed, channel, octave, ix + 1, iz);
        var c01 = Lattice(seed, channel, octave, ix, iz + 1);
        var c11 = Lattice(seed, channel, octave, ix + 1, iz + 1);

        var along0 = GenMath.Lerp(c00, c10, sx);
        var along1 = GenMath.Lerp(c01, c11, sx);
        return GenMath.Lerp(along0, along1, sz);
    }

    /// <summary>Fractal noise at a position, normalised to roughly -1..1.</summary>
    public static double Fractal(ulong seed, ulong channel, NoiseDefinition noise, double x, double z)
    {
        ArgumentNullException.ThrowIfNull(noise);

        var sum = 0.0;
        var amplitude = 1.0;
        var norm = 0.0;
        var wavelength = noise.Wavelength;

        for (var octave = 0; octave < noise.Octaves; octave++)
        {
            sum += amplitude * Sample(seed, channel, octave, x, z, wavelength);
            norm += amplitude;
            amplitude *= noise.Persistence;
            wavelength *= 0.5;
        }

        // Dividing by the summed amplitudes keeps the result near -1..1; three octaves at
        // persistence 0.5 sum to 1.75, and zero octaves return 0.
        return norm > 0 ? sum / norm : 0.0;
    }

    private static double Lattice(ulong seed, ulong channel, long octave, long ix, long iz)
    {
        // The octave is part of the hash key, so each octave has its own lattice rather than a
        // rescaled copy.
        var unit = SeededHash.ToUnitDouble(SeededHash.Hash(seed, ix, iz, octave, channel));
        return unit * 2.0 - 1.0;
    }
}
