/*
 * Describes a character's movement, survival and combat traits as an immutable record and builds
 * it from a data object. Read takes required fields through range-checked getters, fills absent
 * optional sections with defaults, then checks that walk, run and sprint speeds never decrease. At
 * run time, SpeedOf picks a flat speed per gait, while SprintSpeedFor hands the sprint and run
 * speeds, the carry threshold and stamina limits to the sprint curve. A companion record holds the
 * vault and climb abilities.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Combat.Definitions;
using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// The trailing parameters are optional, so direct construction may leave SprintCurve and Traversal
/// null; the properties below substitute the flat curve and no traversal in that case.
/// </summary>
public sealed record CharacterDefinition(
    string Id,
    double WalkSpeed,
    double RunSpeed,
    double SprintSpeed,
    double WadingSpeedFactor,
    double CollisionRadius,
    double MaxWalkSlope,
    MotionDefinition Motion,
    AimDefinition Aim,
    StaminaDefinition Stamina,
    CarryDefinition Carry,
    ActionDefinitionId UnarmedAction,
    string BodyPlan,
    double Health,
    WeaponDefinition Unarmed,
    // How the sprint pace reacts to what a character is carrying; old definitions fall back to the flat pace
    SprintCurveDefinition? SprintCurve = null,
    // Null means the character cannot swim
    SwimDefinition? Swim = null,
    // What a character may do with an obstacle in the way of its path
    CharacterTraversalDefinition? Traversal = null,
    // How the ground the character stands on slows it
    double MudSpeedFactor = 1.0,
    // The radius of the map this character reveals; zero means it reveals none
    double MapRevealRadius = 0)
{
    // The file the survivor definition is read from
    public const string SurvivorFilePath = "characters/survivor.json";

    /// <summary>
    /// A new typed identifier wrapping Id is built on every access.
    /// </summary>
    public CharacterDefinitionId DefinitionId => new(Id);

    // What a character may do with what is ahead of it; definitions without traversal get none
    public CharacterTraversalDefinition Traversing => Traversal ?? CharacterTraversalDefinition.None;

    // How fast a character sprints with this much stowed, given their stamina
    public double SprintSpeedFor(double carried, double stamina) =>
        (SprintCurve ?? SprintCurveDefinition.Flat).SpeedFor(SprintSpeed, RunSpeed, carried, Carry.Threshold, stamina, Stamina.Max);

    // The ground speed a gait moves at
    public double SpeedOf(Gait gait) => gait switch
    {
        Gait.Sprint => SprintSpeed,
        Gait.Run => RunSpeed,
        _ => WalkSpeed
    };

    /// <summary>
    /// Each numeric field must lie within its stated bounds, or the getter rejects it before the
    /// cross-field checks run.
    /// </summary>
    public static CharacterDefinition Read(DataObject data)
    {
        // Optional sections are read only when present, and a present section is still
        // range-checked; for example, a mud_speed_factor of 0.01 is rejected rather than defaulted
        // to 1.0.
        var config = new CharacterDefinition(
            data.GetString("id"),
            data.GetDouble("walk_speed", 0.1, 20.0),
            data.GetDouble("run_speed", 0.1, 20.0),
            data.GetDouble("sprint_speed", 0.1, 20.0),
            data.GetDouble("wading_speed_factor", 0.05, 1.0),
            data.GetDouble("collision_radius", 0.05, 2.0),
            data.GetDouble("max_walk_slope", 0.05, 5.0),
            data.GetObject("motion", MotionDefinition.Read),
            data.Has("aim") ? data.GetObject("aim", AimDefinition.Read) : AimDefinition.Unrestricted,
            data.GetObject("stamina", StaminaDefinition.Read),
            // Old definitions carry nothing
            data.Has("carry") ? data.GetObject("carry", CarryDefinition.Read) : CarryDefinition.None,
            new ActionDefinitionId(data.GetString("unarmed_action")),
            data.GetString("body_plan"),
            // The ceiling is far enough above the biggest character that only real damage exceeds it
            data.GetDouble("health", 0.1, 10000.0),
            data.GetObject("unarmed", unarmed => WeaponDefinition.Read(unarmed, null)),
            // Old definitions keep the flat sprint pace, cannot swim, and have no obstacles to manage differently
            SprintCurve: data.Has("sprint_curve") ? data.GetObject("sprint_curve", SprintCurveDefinition.Read) : SprintCurveDefinition.Flat,
            Swim: data.Has("swim") ? data.GetObject("swim", SwimDefinition.Read) : null,
            Traversal: data.Has("traversal") ? data.GetObject("traversal", CharacterTraversalDefinition.Read) : CharacterTraversalDefinition.None,
            MudSpeedFactor: data.Has("mud_speed_factor") ? data.GetDouble("mud_speed_factor", 0.05, 1.0) : 1.0,
            MapRevealRadius: data.Has("map_reveal_radius") ? data.GetDouble("map_reveal_radius", 0.0, 512.0) : 0.0);
        // Equal speeds pass. For walk 1.5, run 3.0 and sprint 2.5, this check passes and the
        // sprint check fails.
        if (config.RunSpeed < config.WalkSpeed)
        {
            // The error is attached to run_speed, even though the conflict involves both run_speed
            // and walk_speed.
            throw data.Error("run_speed", "must not be less than walk_speed");
        }

        // Together with the check above, this keeps walk ≤ run ≤ sprint, so SpeedOf never gets
        // slower as the gait rises.
        if (config.SprintSpeed < config.RunSpeed)
        {
            throw data.Error("sprint_speed", "must not be less than run_speed");
        }

        // Only a record that passed both ordering checks is returned.
        return config;
    }
}

/// <summary>
/// What a character is capable of doing about an obstacle in its way.
/// </summary>
public sealed record CharacterTraversalDefinition(bool Vaults, bool Climbs, Gait AutoVaultGait)
{
    // Old character definitions may not clear a thing
    public static CharacterTraversalDefinition None { get; } = new(false, false, Gait.Walk);

    /// <summary>
    /// Unlike the optional sections of a character definition, a traversal section must supply all
    /// three fields.
    /// </summary>
    public static CharacterTraversalDefinition Read(DataObject data) => new(
        data.GetBool("vaults"),
        data.GetBool("climbs"),
        data.GetEnum<Gait>("auto_vault_gait"));
}
