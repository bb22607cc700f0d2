/*
 * Turns a settings object into immutable ambience records. AmbienceDefinition.Read loads the beds
 * and events arrays and the torch, places and features objects, passing bounds to each Get call,
 * then checks the cross-field rules itself and throws data.Error when one fails. Bed and event ids
 * share a single namespace. At run time, PerSecondAt turns an event's per-minute rate into a
 * per-second rate for a given time and place, and VillageWeight fades the village's influence
 * between VillageNear and VillageFar.
 */
using System;

using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Audio;

/// <summary>One ambient sound. Its rate follows the time of day, scaled by place and biome.</summary>
/// <param name="PerMinute">How often it goes off per minute, by time of day.</param>
/// <param name="Places">Multipliers for a point under the canopy or by a house.</param>
/// <param name="Biomes">How common it is per biome.</param>
public sealed record AmbienceEvent(
    string Id,
    string Sound,
    Art.TimeOfDayValues PerMinute,
    PlaceValues Places,
    double MinDistance,
    double MaxDistance,
    BiomeValues Biomes
)
{
    /// <summary>
    /// Reads one event with PerMinute bounded to 0..120 and both distances to 0..200. A missing
    /// "biomes" key falls back to BiomeValues.Everywhere instead of failing.
    /// </summary>
    public static AmbienceEvent Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        AmbienceEvent definition = new(
            data.GetString("id"),
            data.GetString("sound"),
            data.GetObject("per_minute", static times => Art.TimeOfDayValues.Read(times, 0.0, 120.0)),
            data.GetObject("places", PlaceValues.Read),
            data.GetDouble("min_distance", 0.0, 200.0),
            data.GetDouble("max_distance", 0.0, 200.0),
            data.Has("biomes") ? data.GetObject("biomes", BiomeValues.Read) : BiomeValues.Everywhere
        );

        // Equal min and max distances are allowed; only a max below the min is rejected, and the
        // error points at max_distance.
        if (definition.MaxDistance < definition.MinDistance)
            throw data.Error("max_distance", "must be at least min_distance");

        return definition;
    }

    /// <summary>How many times this happens in a second here and right now.</summary>
    public double PerSecondAt(Art.TimeOfDay time, AmbiencePlace place)
    {
        ArgumentNullException.ThrowIfNull(place);

        // Three factors are multiplied: the rate blended for the given time, the place multiplier
        // for place.Forest and place.Village, and the biome factor for place.Biomes. For example,
        // a blended rate of 6 with a place multiplier of 0.5 and a biome factor of 1 gives 3 per
        // minute.
        double perMinute = time.Blend(PerMinute) * Places.At(place.Forest, place.Village) * Biomes.At(place.Biomes);

        // Converts to events per second, so 3 per minute becomes 0.05.
        return perMinute / 60.0;
    }
}

/// <summary>
///     The soundscape: beds that follow the time of day, sounds that may go off beside you, a torch sound,
///     and the ranges that decide where any of it is heard.
/// </summary>
/// <param name="Events">Sounds that may go off beside you.</param>
/// <param name="ForestRadius">Canopy range, measured across the blocks around you.</param>
/// <param name="Features">What gives a steady sound its edges.</param>
public sealed record AmbienceDefinition(
    IReadOnlyList<AmbienceBed> Beds,
    IReadOnlyList<AmbienceEvent> Events,
    // ReSharper disable NotAccessedPositionalProperty.Global
    string TorchSound,
    int TorchVoices,
    double ForestRadius,
    double VillageNear,
    double VillageFar,
    AmbienceFeatureRules Features
    // ReSharper restore NotAccessedPositionalProperty.Global
)
{
    /// <summary>Path relative to the game's root directory.</summary>
    public const string FilePath = "audio/ambience.json";

    /// <summary>How much the village counts when it is <paramref name="distanceToHouse"/> away.</summary>
    public double VillageWeight(double distanceToHouse)
    {
        // Linear fade that is 1 at or inside VillageNear and 0 at or beyond VillageFar. With near
        // 20 and far 60, a house 40 away gives (40-20)/40 = 0.5, so the weight is 0.5. The 1e-3
        // floor keeps the divisor positive even when the record is built without Read.
        return 1.0 - Math.Clamp(
            (distanceToHouse - VillageNear) / Math.Max(VillageFar - VillageNear, 1e-3),
            0.0,
            1.0
        );
    }

    public static AmbienceDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        IReadOnlyList<AmbienceBed> beds = data.GetObjectArray("beds", AmbienceBed.Read);
        IReadOnlyList<AmbienceEvent> events = data.GetObjectArray("events", AmbienceEvent.Read);

        // One ordinal, case-sensitive set is filled with beds first and then events. An event
        // therefore cannot reuse a bed's id, and the first repeat is reported with its array
        // index.
        HashSet<string> ids = new(StringComparer.Ordinal);

        for (int index = 0; index < beds.Count; index++)
            if (!ids.Add(beds[index].Id))
                throw data.Error($"beds[{index}].id", $"\"{beds[index].Id}\" is used by another bed or event");

        for (int index = 0; index < events.Count; index++)
            if (!ids.Add(events[index].Id))
                throw data.Error($"events[{index}].id", $"\"{events[index].Id}\" is used by another bed or event");

        // A torch may have 0 to 8 voices.
        var (torchSound, torchVoices) = data.GetObject("torch", static torch => (
            Sound: torch.GetString("sound"),
            Voices: torch.GetInt("voices", 0, 8)
        ));
        var (forestRadius, villageNear, villageFar) = data.GetObject("places", static places => (
            ForestRadius: places.GetDouble("forest_radius", 1.0, 100.0),
            VillageNear: places.GetDouble("village_near", 0.0, 200.0),
            VillageFar: places.GetDouble("village_far", 0.0, 400.0)
        ));

        // Unlike event distances, equal values are rejected here: village_far must be strictly
        // beyond village_near so the fade in VillageWeight has width.
        if (villageFar <= villageNear)
            throw data.Error("places.village_far", "must be beyond village_near");

        return new AmbienceDefinition(
            beds,
            events,
            torchSound,
            torchVoices,
            forestRadius,
            villageNear,
            villageFar,
            data.GetObject("features", AmbienceFeatureRules.Read)
        );
    }
}

/// <summary>What gives a steady sound its edges: what counts as near the water, and what the cliffs hold up.</summary>
public sealed record AmbienceFeatureRules(
    // ReSharper disable NotAccessedPositionalProperty.Global
    double RiverReach,
    double LakeReach,
    double SeaReach,
    double QuietestRiver,
    double CliffBoost,
    double CliffSoftening
    // ReSharper restore NotAccessedPositionalProperty.Global
)
{
    /// <summary>
    /// All three reach values are bounded to 1..200, and the river, cliff boost and softening
    /// fractions to 0..1.
    /// </summary>
    public static AmbienceFeatureRules Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        return new AmbienceFeatureRules(
            data.GetDouble("river_reach", 1.0, 200.0),
            data.GetDouble("lake_reach", 1.0, 200.0),
            data.GetDouble("sea_reach", 1.0, 200.0),
            data.GetDouble("quietest_river", 0.0, 1.0),
            data.GetDouble("cliff_boost", 0.0, 1.0),
            data.GetDouble("cliff_softening", 0.0, 1.0)
        );
    }
}
