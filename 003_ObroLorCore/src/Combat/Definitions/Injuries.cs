/*
 * Reads injury and condition tuning from a data object and checks each number against the bounds
 * passed to GetDouble. InjuryDefinition.Read reads its own numbers, then hands the nested
 * "condition" object to ConditionDefinition.Read, so a bad condition block fails the whole injury
 * load. Each Read builds its record first and only then checks that its levels run in order,
 * throwing an error tied to one key.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Combat.Definitions;

/// <summary>
/// How a strike hurts people. It sets the cut and bruise marks per point of damage, bleeding, and how
/// fast cuts, bruises and health heal. It sets how injured legs slow and injured arms weaken. It also
/// sets the levels at which an injury counts as light, serious or severe.
/// </summary>
public sealed record InjuryDefinition(
    double CutPerDamage, double BruisePerDamage, double BluntHealthShare, double BleedHealthPerSecond,
    double CutHealPerHour, double BruiseHealPerHour, double HealthRegenPerHour,
    double LegSlow, double ArmWeaken, double ArmStamina,
    double LightLevel, double SeriousLevel, double SevereLevel, ConditionDefinition Condition)
{
    /// <summary>
    /// The data path for this tuning; Read never uses it and takes an already opened data object.
    /// </summary>
    public const string FilePath = "combat/injuries.json";

    public static InjuryDefinition Read(DataObject data)
    {
        var injury = new InjuryDefinition(
            data.GetDouble("cut_per_damage", 0, 10),
            data.GetDouble("bruise_per_damage", 0, 10),
            data.GetDouble("blunt_health_share", 0, 1),
            data.GetDouble("bleed_health_per_second", 0, 100),
            data.GetDouble("cut_heal_per_hour", 0, 10),
            data.GetDouble("bruise_heal_per_hour", 0, 10),
            data.GetDouble("health_regen_per_hour", 0, 10),
            data.GetDouble("leg_slow", 0, 0.95),
            data.GetDouble("arm_weaken", 0, 0.95),
            data.GetDouble("arm_stamina", 0, 10),
            data.GetDouble("light_level", 0, 1),
            data.GetDouble("serious_level", 0, 1),
            data.GetDouble("severe_level", 0, 1),
            data.GetObject("condition", ConditionDefinition.Read));
        // Equal levels pass, so 0.2, 0.2, 0.5 is accepted, while 0.3, 0.2, 0.5 throws because
        // serious is below light.
        if (injury.SeriousLevel < injury.LightLevel || injury.SevereLevel < injury.SeriousLevel)
        {
            // The error always names severe_level, even when light_level or serious_level is the
            // value out of order.
            throw data.Error("severe_level", "light_level, serious_level and severe_level must rise in that order");
        }

        return injury;
    }
}

/// <summary>
/// The shares of health at which a person counts as hurt, badly hurt or dying.
/// </summary>
public sealed record ConditionDefinition(
    double HurtHealthShare, double BadlyHurtHealthShare, double DyingHealthShare)
{
    public static ConditionDefinition Read(DataObject data)
    {
        var condition = new ConditionDefinition(
            data.GetDouble("hurt_health_share", 0, 1),
            data.GetDouble("badly_hurt_health_share", 0, 1),
            data.GetDouble("dying_health_share", 0, 1));
        // Shares must fall from hurt down to dying, so 0.6, 0.3, 0.1 passes and equal shares pass
        // too.
        if (!(condition.DyingHealthShare <= condition.BadlyHurtHealthShare
            && condition.BadlyHurtHealthShare <= condition.HurtHealthShare))
        {
            // The error always names dying_health_share, whichever share breaks the order.
            throw data.Error("dying_health_share", "dying, badly hurt and hurt shares must rise in that order");
        }

        return condition;
    }
}
