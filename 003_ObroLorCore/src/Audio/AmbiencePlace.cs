namespace ObroLor.Core.Audio;

using System.Collections.Generic;

/// <summary>
/// Where the listener is to be heard -- forest and village as 0..1, and
/// the biomes as a weight of each (Section 15.2.1) -- plus how near
/// water is and how high the ground around is, for the beds that ride
/// on those (Section 15.2.2).
/// </summary>
public sealed record AmbiencePlace(
    double Forest,
    double Village,
    IReadOnlyList<(string Id, double Weight)> Biomes,
    double River,
    double Lake,
    double Sea,
    double Altitude)
{
    /// <summary>The level of a feature's own factor here, a 0..1 scale;
    /// 1 for a bed that belongs to no feature.</summary>
    public double FeatureLevel(AmbienceFeature feature) => feature switch
    {
        AmbienceFeature.River => River,
        AmbienceFeature.Lake => Lake,
        AmbienceFeature.Sea => Sea,
        AmbienceFeature.Altitude => Altitude,
        _ => 1,
    };

    /// <summary>Being nowhere in particular is being heard in the open,
    /// among no biome and by no water.</summary>
    public static AmbiencePlace Open { get; } = new(0, 0, [], 0, 0, 0, 0);
}
