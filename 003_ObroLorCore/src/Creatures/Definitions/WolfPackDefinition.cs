/*
 * Reads one wolf pack record from a data object, range-checking each value as it is read and then
 * rejecting settings that contradict each other. Read builds the whole record first, so the later
 * checks compare already converted values. Durations pass through Ticks, nested sections go
 * through their own Read methods via GetObject, and the sight cone is stored as a cosine rather
 * than in degrees.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Creatures.Definitions;

// One kind of wolf pack, read from data/creatures/wolf_pack.json.
public sealed record WolfPackDefinition(
    CharacterDefinitionId Character,
    int PackMin,
    int PackMax,
    double SpawnRadiusShare,
    double SightDayRange,
    double SightNightRange,
    double SightConeHalfAngleCosine,
    HearingDefinition Hearing,
    double NoticePerSecond,
    double ForgetPerSecond,
    double InvestigateAt,
    int AwareTicks,
    int LoseTargetTicks,
    int LostTicks,
    int SearchTicks,
    double LeashDistance,
    double EngageRange,
    double CircleRadius,
    double WanderRadiusShare,
    int WanderPauseTicks,
    double FleeHealthShare,
    double RecoverHealthShare,
    double FleeDistance,
    int BitePauseTicks,
    BiteChoreography Bite,
    FeintDefinition Feint,
    DenRestDefinition Rest,
    string LootTable)
{
    public const string FilePath = "creatures/wolf_pack.json";

    public static WolfPackDefinition Read(DataObject data)
    {
        // The sight cone keeps the cosine of half the configured angle: 90 degrees gives cos(45°)
        // ≈ 0.707, and 360 gives cos(180°) = -1, the lowest possible value.
        var pack = new WolfPackDefinition(
            Character: new(data.GetString("character")),
            PackMin: data.GetInt("pack_min", 1, 12),
            PackMax: data.GetInt("pack_max", 1, 12),
            SpawnRadiusShare: data.GetDouble("spawn_radius_share", 0, 1),
            SightDayRange: data.GetDouble("sight_day_range", 0, 500),
            SightNightRange: data.GetDouble("sight_night_range", 0, 500),
            SightConeHalfAngleCosine: Math.Cos(
                data.GetDouble("sight_cone_degrees", 1, 360) * 0.5 * Math.PI / 180.0),
            Hearing: data.GetObject("hearing", HearingDefinition.Read),
            NoticePerSecond: data.GetDouble("notice_per_second", 0, 100),
            ForgetPerSecond: data.GetDouble("forget_per_second", 0, 100),
            InvestigateAt: data.GetDouble("investigate_at", 0, 1),
            AwareTicks: Ticks(data.GetDouble("aware_seconds", 0, 30)),
            LoseTargetTicks: Ticks(data.GetDouble("lose_target_seconds", 0, 120)),
            LostTicks: Ticks(data.GetDouble("lost_seconds", 0, 120)),
            SearchTicks: Ticks(data.GetDouble("search_seconds", 0, 600)),
            LeashDistance: data.GetDouble("leash_distance", 0, 1000),
            EngageRange: data.GetDouble("engage_range", 0.1, 30),
            CircleRadius: data.GetDouble("circle_radius", 0.5, 50),
            WanderRadiusShare: data.GetDouble("wander_radius_share", 0, 1),
            WanderPauseTicks: Ticks(data.GetDouble("wander_pause_seconds", 0, 600)),
            FleeHealthShare: data.GetDouble("flee_health_share", 0, 1),
            RecoverHealthShare: data.GetDouble("recover_health_share", 0, 1),
            FleeDistance: data.GetDouble("flee_distance", 1, 1000),
            BitePauseTicks: Ticks(data.GetDouble("bite_pause_seconds", 0, 30)),
            Bite: data.GetObject("bite", BiteChoreography.Read),
            Feint: data.GetObject("feint", FeintDefinition.Read),
            Rest: data.GetObject("rest", DenRestDefinition.Read),
            LootTable: data.GetString("loot_table"));

        // Equal values pass each of these checks; only a strict contradiction throws.
        if (pack.PackMax < pack.PackMin)
            throw data.Error("pack_max", "must not be less than pack_min");
        if (pack.SightNightRange > pack.SightDayRange)
            throw data.Error("sight_night_range", "must not be more than sight_day_range");
        if (pack.RecoverHealthShare < pack.FleeHealthShare)
            throw data.Error("recover_health_share", "must not be less than flee_health_share");
        // The error is reported against engage_range even though the comparison involves
        // bite.lunge_range, so the message points at the field to raise.
        if (pack.Bite.LungeRange > pack.EngageRange)
            throw data.Error("engage_range", "must not be less than bite.lunge_range");

        // Reaching here means every ranged read and every cross-field check succeeded.
        return pack;
    }

    /// <summary>
    /// Converts seconds into ticks at a fixed 30 ticks per second, so 0.5 seconds gives 15 ticks.
    /// The largest range read here, 600 seconds, gives 18000, well inside int.
    /// </summary>
    internal static int Ticks(double seconds)
    {
        // Math.Round defaults to rounding midpoints to even, so an exact 2.5 ticks becomes 2, not
        // 3.
        return (int)Math.Round(seconds * SimulationRate.TicksPerSecond);
    }
}
