/*
 * Defines the value records for actions: an id naming an action, the running state a character
 * holds while acting, and the per-frame hit an action makes. ActionState and ActionHit share the
 * id, item, facing, Heavy and Vigour fields.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Items;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Actions;

/// <summary>
/// The identity of an action definition, such as <c>swing-sword</c> or <c>eat</c>.
/// Several different items can name the same action.
/// </summary>
public readonly record struct ActionDefinitionId(string Value) : IComparable<ActionDefinitionId>
{
    /// <summary>
    /// Default holds a null Value, which IsNone treats like an empty string, so both mean no
    /// action.
    /// </summary>
    public static ActionDefinitionId None => default;

    public bool IsNone => string.IsNullOrEmpty(Value);

    /// <summary>
    /// Ordinal comparison sorts by character code regardless of culture, and a null Value sorts
    /// before any string.
    /// </summary>
    public int CompareTo(ActionDefinitionId other) => string.CompareOrdinal(Value, other.Value);

    public override string ToString() => IsNone ? "none" : Value;
}

/// <summary>The progress of a character's current action.</summary>
public readonly record struct ActionState(
    ActionDefinitionId Definition,
    int ElapsedTicks,
    bool HitResolved,
    ItemDefinitionId Item,
    PlanarVector Facing,
    bool Heavy = false,
    float Vigour = 1)
{
    public static ActionState None => default;

    /// <summary>
    /// None has a null id and so is inactive. Its Vigour is 0, not the declared 1, because default
    /// ignores the parameter defaults.
    /// </summary>
    public bool IsActive => !Definition.IsNone;
}

/// <summary>One frame of an action's active area.</summary>
public readonly record struct ActionHit(
    CharacterId Actor,
    ActionDefinitionId Action,
    ItemDefinitionId Item,
    ItemQuality Quality,
    WorldPosition Origin,
    PlanarVector Facing,
    double Reach,
    double ConeHalfAngleCosine,
    bool Heavy = false,
    float Vigour = 1,
    bool Consumed = false,
    ItemInstanceId Instance = default);
