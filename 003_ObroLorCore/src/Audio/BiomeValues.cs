/*
 * Holds volume multipliers per biome id and blends them across a weighted mix of biomes. Read
 * turns each key of a data object into a level, treating the key "default" as the fallback for
 * biomes not listed. At averages the listed levels by each biome's weight.
 */
namespace ObroLor.Core.Audio;

using System;
using System.Collections.Generic;
using ObroLor.Core.Data;

/// <summary>
/// Multipliers keyed by biome id, with a default applied to any biome
/// not listed. What a biome contributes to a bed's volume.
/// </summary>
public sealed record BiomeValues(double Default, IReadOnlyDictionary<string, double> ById)
{
    /// <summary>Reads <paramref name="data"/>'s entries, with an
    /// optional <c>default</c> for any biome not named.</summary>
    public static BiomeValues Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var byId = new Dictionary<string, double>(StringComparer.Ordinal);
        // Stays 1 when no "default" key is given, so unlisted biomes leave the volume unchanged.
        double defaultLevel = 1;

        foreach (string key in data.Keys)
        {
            // Every level, the default included, is read with the bounds 0 and 2.
            double level = data.GetDouble(key, 0, 2);
            if (string.Equals(key, "default", StringComparison.Ordinal)) defaultLevel = level;
            else byId[key] = level;
        }

        return new(defaultLevel, byId);
    }

    /// <summary>
    /// The level across a mix of biomes: each one's share of the position
    /// times how much it contributes. A position with no biome weight
    /// gets the default.
    /// </summary>
    public double At(IReadOnlyList<(string Id, double Weight)> biomes)
    {
        ArgumentNullException.ThrowIfNull(biomes);

        double weighted = 0;
        double total = 0;
        foreach ((string id, double weight) in biomes)
        {
            weighted += weight * ById.GetValueOrDefault(id, Default);
            total += weight;
        }

        // Example: a biome with level 0.5 at weight 3 plus an unlisted one at weight 1 gives (1.5
        // + 1) / 4 = 0.625. An empty list or all-zero weights fall back to Default rather than
        // dividing by zero.
        return total > 0 ? weighted / total : Default;
    }

    /// <summary>Volume is untouched wherever the bed is played from.</summary>
    public static BiomeValues Everywhere { get; } = new(1, new Dictionary<string, double>(StringComparer.Ordinal));
}
