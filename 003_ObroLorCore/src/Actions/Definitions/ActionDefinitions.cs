/*
 * Turns the actions list from a data file into immutable records and checks it.
 * ActionDefinitions.Read hands each entry to ActionDefinition.Read. That method range-checks the
 * seconds and degrees, converts times to ticks at the simulation rate, turns the cone into a
 * cosine, and passes any dash object on to DashDefinition.Read. The finished list is then indexed
 * by id, and Find looks actions up in that index afterwards. Every bad value throws an error that
 * names the field it came from.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using ObroLor.Core.Data;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Actions.Definitions;

/// <summary>
/// Every action a character can take, from data/core/actions/actions.json.
/// </summary>
public sealed class ActionDefinitions
{
    public const string FilePath = "actions/actions.json";

    public IReadOnlyList<ActionDefinition> All { get; }
    /// <summary>
    /// Built once in Read and only read afterwards, so each id maps to exactly one action.
    /// </summary>
    private readonly Dictionary<ActionDefinitionId, ActionDefinition> _byId;

    /// <summary>
    /// Private, so a collection only comes out of Read, with its ids already checked to be unique.
    /// </summary>
    private ActionDefinitions(
        IReadOnlyList<ActionDefinition> all, Dictionary<ActionDefinitionId, ActionDefinition> byId)
    {
        All = all;
        _byId = byId;
    }

    /// <summary>The action with this id, or null if there is no such one.</summary>
    public ActionDefinition? Find(ActionDefinitionId id)
        => id.IsNone ? null : _byId.GetValueOrDefault(id);

    public static ActionDefinitions Read(DataObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var all = root.GetObjectArray("actions", ActionDefinition.Read, 1);
        var byId = new Dictionary<ActionDefinitionId, ActionDefinition>();
        for (var i = 0; i < all.Count; i++)
        {
            // TryAdd refuses a repeated id, and the error names the later entry: the same id at
            // index 0 and index 3 reports actions[3].id.
            if (!byId.TryAdd(all[i].Id, all[i]))
            {
                throw root.Error($"actions[{i}].id", $"duplicate id \"{all[i].Id}\"");
            }
        }
        return new ActionDefinitions(all, byId);
    }
}

/// <summary>What an action does when it lands.</summary>
public enum ActionEffect : byte
{
    /// <summary>A blow.</summary>
    Strike,

    /// <summary>Patches a wound on the actor.</summary>
    Bandage,
}

/// <summary>One action, from data/core/actions/actions.json.</summary>
/// <param name="Id">The action's own name.</param>
/// <param name="DurationTicks">How long the action takes, in ticks.</param>
/// <param name="HitTick">When, within the action, it lands. At 20, for instance, in the twentieth tick (counting from 1).</param>
/// <param name="StaminaCost">What the action costs the actor's stamina. Zero is nothing.</param>
/// <param name="Reach">How far away it lands, in metres.</param>
/// <param name="ConeHalfAngleCosine">The cosine of half the cone it lands within: 1 for straight ahead, less for wider.</param>
/// <param name="MoveSpeedFactor">How fast the actor may go while doing it: 0.25 is a quarter speed, and 1 the full one.</param>
public sealed record ActionDefinition(
    ActionDefinitionId Id,
    int DurationTicks,
    int HitTick,
    double StaminaCost,
    double Reach,
    double ConeHalfAngleCosine,
    double MoveSpeedFactor,
    ActionEffect Effect = ActionEffect.Strike,
    DashDefinition? Dash = null)
{
    /// <summary>Reads one action from its place in actions.json.</summary>
    public static ActionDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var id = new ActionDefinitionId(data.GetString("id"));
        // Both times start at one tick's length, 1/30 s, so neither can round down to zero ticks.
        var duration = data.GetDouble("duration_seconds", 1d / SimulationRate.TicksPerSecond, 30);
        var hitTime = data.GetDouble("hit_time_seconds", 1d / SimulationRate.TicksPerSecond, 30);
        var stamina = data.GetDouble("stamina_cost", 0, 10_000);
        var reach = data.GetDouble("reach", 0.1, 10);
        var coneDegrees = data.GetDouble("cone_degrees", 1, 360);
        var moveFactor = data.GetDouble("move_speed_factor", 0, 1);
        // Without an effect field the action is a Strike; without a dash field it has no dash.
        var effect = data.Has("effect") ? data.GetEnum<ActionEffect>("effect") : ActionEffect.Strike;
        var dash = data.Has("dash") ? data.GetObject("dash", DashDefinition.Read) : null;
        // Checked in seconds before rounding, so a hit exactly at the end of the action is
        // allowed.
        if (hitTime > duration)
        {
            throw data.Error("hit_time_seconds", "must not be later than duration_seconds");
        }
        // Math.Round rounds halves to even. For example, 0.5 s gives 15 ticks, and Max keeps the
        // duration at one tick or more.
        var durationTicks = Math.Max(1, (int)Math.Round(duration * SimulationRate.TicksPerSecond));
        // Clamped into 1..durationTicks, so rounding can never put the hit outside the action: a
        // hit at 0.4 s in a 0.5 s action is tick 12 of 15.
        var hitTick = Math.Clamp((int)Math.Round(hitTime * SimulationRate.TicksPerSecond), 1, durationTicks);

        // A lunge ends when the action does at the latest.
        if (dash is not null && dash.Ticks > durationTicks)
        {
            // Compared after both values are rounded to ticks, so a dash with the same tick count
            // as the action passes.
            throw data.Error("dash.duration_seconds", "must not be longer than duration_seconds");
        }

        // The cone is stored as the cosine of half its angle: 90 degrees gives cos 45°, about
        // 0.707, and 360 gives -1, the whole circle.
        return new ActionDefinition(
            id,
            durationTicks,
            hitTick,
            stamina,
            reach,
            Math.Cos(coneDegrees * 0.5 * Math.PI / 180d),
            moveFactor,
            effect,
            dash);
    }
}

/// <summary>
/// A body going a distance quickly during an action: a lunge.
/// Read from data/core/actions/actions.json by <see cref="ActionDefinition"/>.
/// </summary>
/// <param name="Distance">How far the body goes, in metres.</param>
/// <param name="Ticks">Over how many ticks, beginning with the first.</param>
/// <param name="HitOnContact">Whether the blow may land on contact while the body is still going.</param>
public sealed record DashDefinition(
    double Distance,
    int Ticks,
    bool HitOnContact)
{
    /// <summary>Reads one dash from where <see cref="ActionDefinition"/> keeps it.</summary>
    public static DashDefinition Read(DataObject data)
    {
        var distance = data.GetDouble("distance", 0, 20);
        var seconds = data.GetDouble("duration_seconds", 1d / SimulationRate.TicksPerSecond, 10);
        // A missing hit_on_contact reads as false.
        var hit = data.Has("hit_on_contact") && data.GetBool("hit_on_contact");

        // Seconds become ticks at 30 a second, with at least one tick: 0.2 s is 6 ticks, and Speed
        // for a 3 m dash is then 3 / (6 × 1/30), about 15 m/s.
        return new DashDefinition(distance, Math.Max(1, (int)Math.Round(seconds * SimulationRate.TicksPerSecond)), hit);
    }

    /// <summary>How many metres the body covers in one second while it does.</summary>
    public double Speed => Distance / (Ticks * SimulationRate.TickSeconds);
}
