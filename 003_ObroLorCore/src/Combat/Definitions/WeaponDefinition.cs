/*
 * Builds a weapon's combat record from its data file. It reads the force per kilogram when a
 * weight is supplied and a flat force when none is. The optional heavy, quality, guard and trail
 * sections are filled only when their keys are present. A guard section goes through
 * GuardDefinition.Read, so the record holds a cosine and ticks rather than degrees and seconds.
 */
using System;
using System.Text;
using ObroLor.Core.Actions;
using ObroLor.Core.Data;
using ObroLor.Core.Items.Definitions;

namespace ObroLor.Core.Combat.Definitions;

/// <summary>
/// What a weapon amounts to as an asset, read straight off its file.
/// </summary>
/// <param name="DamageType">Which pool its blows draw.</param>
/// <param name="Force">Blow force; stated per kilogram on the file when the weapon is weighed.</param>
/// <param name="HeavyAction">What a heavy blow becomes; None for a weapon that only swings.</param>
/// <param name="HeavyForceFactor">The factor a heavy blow applies to the force.</param>
/// <param name="Quality">How quality scales the weapon, if the file says.</param>
/// <param name="Guard">Degrees on the file; cosine here, so nothing does it again.</param>
public sealed record WeaponDefinition(
    DamageType DamageType,
    double Force,
    ActionDefinitionId HeavyAction,
    double HeavyForceFactor,
    QualityScaling Quality,
    GuardDefinition Guard,
    TrailDefinition? Trail = null)
{
    /// <summary>
    /// Read the definition from its file contents.
    /// </summary>
    /// <param name="weight">The weapon's weight when force is stated per kilogram; null to read a flat force.</param>
    public static WeaponDefinition Read(DataObject data, double? weight)
    {
        // A null data object fails here, before any key is read.
        ArgumentNullException.ThrowIfNull(data);
        // For example, force_per_kg 3 with a weight of 2.5 gives a force of 7.5. A missing heavy
        // action falls back to None and a missing factor to 1, which leaves heavy force unscaled.
        // Missing quality, guard or trail stay null.
        return new(
            data.GetEnum<DamageType>("damage_type"),
            weight is { } carried
                ? data.GetDouble("force_per_kg", 0, 100) * carried
                : data.GetDouble("force", 0, 100),
            data.Has("heavy_action")
                ? new ActionDefinitionId(data.GetString("heavy_action"))
                : ActionDefinitionId.None,
            data.Has("heavy_force_factor") ? data.GetDouble("heavy_force_factor", 1, 10) : 1,
            data.Has("quality") ? data.GetObject("quality", QualityScaling.Read) : null,
            data.Has("guard") ? data.GetObject("guard", GuardDefinition.Read) : null,
            data.Has("trail") ? data.GetObject("trail", TrailDefinition.Read) : null);
    }
}
