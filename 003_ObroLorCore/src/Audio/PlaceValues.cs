/*
 * Holds one value for each kind of place and blends them by forest and village shares.
 */
using ObroLor.Core.Data;
using System;

namespace ObroLor.Core.Audio;

/// <summary>One number for each kind of place: open ground, forest, and a village.</summary>
public readonly record struct PlaceValues(double Open, double Forest, double Village)
{
    /// <summary>Reads the three places.</summary>
    public static PlaceValues Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new(
            data.GetDouble("open", 0.0, 2.0),
            data.GetDouble("forest", 0.0, 2.0),
            data.GetDouble("village", 0.0, 2.0));
    }

    /// <summary>
    /// Blends open ground with the forest by a 0 to 1 share, then with the village by another.
    /// </summary>
    public double At(double forest, double village)
    {
        forest = Math.Clamp(forest, 0.0, 1.0);
        // Example: Open 1 and Forest 0.6 at share 0.5 give 0.8.
        var ground = Open + ((Forest - Open) * forest);
        // Continuing, Village 2 at share 0.25 gives 0.8 plus 1.2 times 0.25, which is 1.1.
        return ground + ((Village - ground) * Math.Clamp(village, 0.0, 1.0));
    }
}
