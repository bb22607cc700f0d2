/*
 * Reads traversal thresholds from a data object: height limits, reach, facing, landing margin and
 * step limits, plus nested vault, climb and trip objects, each parsed by its own Read. Durations
 * arrive in seconds and are stored as 30-per-second tick counts. The facing limit arrives in
 * degrees and is stored as its cosine. After building the record, Read rejects a climb ceiling
 * lower than the vault ceiling.
 */
using System;
using ObroLor.Core.Data;

namespace ObroLor.Core.Simulation.Definitions;

/// <summary>
/// Thresholds that decide how a blocked walk-up becomes a move: how high a
/// vault or a climb may reach, how close and how squarely the player must face
/// the obstacle, and what each move and a failed move cost.
/// </summary>
public sealed record TraversalDefinition(
    double VaultMaxHeight,
    double ClimbMaxHeight,
    double Reach,
    double FacingCosine,
    double LandingMargin,
    double MaxStep,
    TraversalMoveDefinition Vault,
    TraversalMoveDefinition Climb,
    TripDefinition Trip)
{
    public const string FilePath = "simulation/traversal.json";

    /// <summary>
    /// The facing limit here is 60 degrees, a cosine of 0.5. Vault's 18 ticks are 0.6 s and climb's
    /// 75 ticks are 2.5 s. Climb's MinStamina equals its Stamina cost, so a climb needs its whole
    /// cost in hand.
    /// </summary>
    public static TraversalDefinition Default { get; } = new(
        VaultMaxHeight: 1.10,
        ClimbMaxHeight: 2.20,
        Reach: 0.45,
        FacingCosine: Math.Cos(60d * Math.PI / 180d),
        LandingMargin: 0.05,
        MaxStep: 0.80,
        Vault: new TraversalMoveDefinition(
            Ticks: 18, Stamina: 5, MinStamina: 0, MaxCrossing: 1.60,
            Clearance: 0.25, NoiseRadius: 14),
        Climb: new TraversalMoveDefinition(
            Ticks: 75, Stamina: 20, MinStamina: 20, MaxCrossing: 3.00,
            Clearance: 0.15, NoiseRadius: 6),
        Trip: new TripDefinition(Ticks: 36, LowStaminaShare: 0.2, NoiseRadius: 20));

    public static TraversalDefinition Read(DataObject data)
    {
        // Vault and climb share one reader, so both objects use the same keys and the same bounds.
        var definition = new TraversalDefinition(
            data.GetDouble("vault_max_height", 0.1, 5),
            data.GetDouble("climb_max_height", 0.1, 10),
            data.GetDouble("reach", 0, 3),
            // Degrees in the file, a cosine in the mechanism: 1 is a one-degree
            // cone and 180 disables the check.
            Math.Cos(data.GetDouble("facing_degrees", 1, 180) * Math.PI / 180),
            data.GetDouble("landing_margin", 0, 1),
            data.GetDouble("max_step", 0, 5),
            data.GetObject("vault", TraversalMoveDefinition.Read),
            data.GetObject("climb", TraversalMoveDefinition.Read),
            data.GetObject("trip", TripDefinition.Read));
        // Equal heights are accepted; only a climb ceiling strictly below the vault ceiling is an
        // error.
        if (definition.ClimbMaxHeight < definition.VaultMaxHeight)
        {
            throw data.Error("climb_max_height", "must not be less than vault_max_height");
        }
        return definition;
    }
}

/// <summary>
/// One move class's cost and reach.
///
/// Ticks is the move's length in 30 Hz simulation ticks, read from seconds.
/// Stamina is what the move costs; MinStamina is the stamina a player must
/// have for the move, a constraint rather than part of the cost.
/// MaxCrossing and Clearance bound the surface the move may land on, and
/// NoiseRadius is how far the move is heard.
/// </summary>
public sealed record TraversalMoveDefinition(
    int Ticks,
    double Stamina,
    double MinStamina,
    double MaxCrossing,
    double Clearance,
    double NoiseRadius)
{
    /// <summary>
    /// Ticks are seconds × 30, rounded, with Math.Max keeping at least one tick. For example, 0.6 s
    /// gives 18, and the minimum 0.05 s gives 1.5, which Math.Round's default to-even rounding
    /// turns into 2.
    /// </summary>
    public static TraversalMoveDefinition Read(DataObject data) =>
        new(
            Ticks: Math.Max(1, (int) Math.Round(data.GetDouble("seconds", 0.05, 30) * SimulationRate.TicksPerSecond)),
            Stamina: data.GetDouble("stamina", 0, 10000),
            // Optional on its own: where absent there is no minimum to defend
            // and the cost is plain subtraction.
            MinStamina: data.Has("min_stamina") ? data.GetDouble("min_stamina", 0, 10000) : 0,
            MaxCrossing: data.GetDouble("max_crossing", 0.1, 10),
            Clearance: data.GetDouble("clearance", 0, 2),
            NoiseRadius: data.GetDouble("noise_radius", 0, 200));
}

/// <summary>
/// A failed move's cost: a stumble, not a spend. Ticks is how long the trip
/// runs, LowStaminaShare is the fraction of stamina it takes, and NoiseRadius
/// is how far it is heard.
/// </summary>
public sealed record TripDefinition(int Ticks, double LowStaminaShare, double NoiseRadius)
{
    /// <summary>
    /// The duration uses the same seconds-to-ticks conversion as TraversalMoveDefinition.Read. The
    /// share is bounded to 0–1, so it stays a fraction of stamina.
    /// </summary>
    public static TripDefinition Read(DataObject data) =>
        new(
            Ticks: Math.Max(1, (int) Math.Round(data.GetDouble("seconds", 0.05, 30) * SimulationRate.TicksPerSecond)),
            LowStaminaShare: data.GetDouble("low_stamina_share", 0, 1),
            NoiseRadius: data.GetDouble("noise_radius", 0, 200));
}
