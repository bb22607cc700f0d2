/*
 * Every method here is a pure function over an immutable BodyState. Unhurt builds the starting
 * state, Blow and Bandage return a copy with one part changed, and Step advances time across every
 * part. The remaining methods only read that state to give movement and arm factors and severity
 * labels. Any call that takes both a body and a plan depends on the body's part list lining up,
 * index by index, with plan.Parts, because parts are only ever addressed by their position.
 */
using System;
using System.Collections.Immutable;
using ObroLor.Core.Combat.Definitions;

namespace ObroLor.Core.Combat;

// The body-and-harm model: pure functions over a person's condition. Blow turns a hit on
// one part into a cut or a bruise there and into health lost by what that part is worth.
// Step lets time pass: open cuts drain health, while cuts, bruises and health mend by the
// hour. Nothing here moves anyone: the actions apply these to bodies.
public static class InjuryRules
{
    /// <summary>
    /// Step uses this to turn elapsed seconds into the hours that every per-hour rate is given in.
    /// </summary>
    private const double SecondsPerHour = 3600;

    /// <summary>
    /// The body gets one default entry per part in the plan, so its part indexes match the plan's
    /// from the start; health is narrowed to float.
    /// </summary>
    public static BodyState Unhurt(BodyPlanDefinition plan, double health)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return new(
            (float)health,
            ImmutableArray.Create(new PartCondition[plan.Parts.Count]));
    }

    // One hit: part part of a body laid out as plan takes force of type.
    public static BodyState Blow(
        BodyState body, BodyPlanDefinition plan, int part, DamageType type,
        double force, InjuryDefinition rules)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(rules);
        // Zero or negative force returns the same body, with no wound and no health lost.
        if (force <= 0) return body;
        var spot = body.Parts[part];
        // Health lost scales with the part's worth: force 10 on a part with HealthFactor 1.5 costs
        // 15 if sharp, or 7.5 if blunt with BluntHealthShare 0.5.
        var share = force * plan.Parts[part].HealthFactor;
        if (type == DamageType.Cut)
        {
            // A new cut is capped at 1 and undoes any dressing, so the part bleeds again.
            spot.Cut = Clamp01(spot.Cut + force * rules.CutPerDamage);
            spot.Bandaged = false;
        }
        else
        {
            spot.Bruise = Clamp01(spot.Bruise + force * rules.BruisePerDamage);
            share *= rules.BluntHealthShare;
        }
        // Health never drops below zero here.
        return new(
            (float)Math.Max(0, body.Health - share),
            body.Parts.SetItem(part, spot));
    }

    // The passage of inGameSeconds. Bleeding is counted before the wounds heal, so a wound
    // that closes in this very step still drained all of it. A down person neither bleeds
    // nor heals any further.
    public static BodyState Step(
        BodyState body, double maxHealth, InjuryDefinition rules,
        double tickSeconds, double inGameSeconds)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(rules);
        // For example, 1800 in-game seconds become 0.5 hours of healing.
        var hours = inGameSeconds / SecondsPerHour;
        var bleeding = 0.0;
        var parts = body.Parts.ToBuilder();
        for (var i = 0; i < parts.Count; i++)
        {
            var spot = parts[i];
            // The total bleeding is the sum of the Cut values of all bleeding parts.
            if (spot.IsBleeding)
                bleeding += spot.Cut;
            var cut = Math.Max(0, spot.Cut - rules.CutHealPerHour * hours);
            var bruise = Math.Max(0, spot.Bruise - rules.BruiseHealPerHour * hours);
            // The bandage flag lasts only while the cut is still open, so it clears itself once
            // the cut heals to 0.
            parts[i] = new(
                (float)cut, (float)bruise,
                spot.Bandaged && cut > 0);
        }
        double health = body.Health;
        // Any bleeding at all blocks regeneration. Bleeding is scaled by tickSeconds, while
        // healing is scaled by in-game hours. For example, bleeding cuts of 0.3 and 0.2, with
        // BleedHealthPerSecond 2 and tickSeconds 0.5, drain 0.5 health.
        health = health <= 0
            ? 0
            : bleeding > 0
                ? health - bleeding * rules.BleedHealthPerSecond * tickSeconds
                : Math.Min(maxHealth, health + maxHealth * rules.HealthRegenPerHour * hours);
        return new((float)Math.Max(0, health), parts.MoveToImmutable());
    }

    // Where the worst of the bleeding is, or -1 when there is none.
    public static int WorstBleeding(BodyState body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var worst = -1;
        for (var i = 0; i < body.Parts.Length; i++)
            if (body.Parts[i].IsBleeding && (worst < 0 || body.Parts[i].Cut > body.Parts[worst].Cut))
                worst = i;
        return worst;
    }

    // Dress a part so it stops bleeding from now on.
    public static BodyState Bandage(BodyState body, int part)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Only the flag changes and the cut stays as it was; Step clears the flag when the cut
        // closes.
        return body with
        {
            Parts = body.Parts.SetItem(part, body.Parts[part] with { Bandaged = true }),
        };
    }

    // The share of walking pace left with legs this badly hurt.
    public static double SpeedFactor(
        BodyState body, BodyPlanDefinition plan, InjuryDefinition rules) =>
        1 - rules.LegSlow * Worst(body, plan, BodyPartRole.Leg);

    /// <summary>
    /// This is true when any leg part has a Worst value above zero.
    /// </summary>
    public static bool HasLegInjury(BodyState body, BodyPlanDefinition plan) =>
        Worst(body, plan, BodyPartRole.Leg) > 0;

    // Arms this hurt land weaker blows and tire the wielder more.
    public static double ArmForceFactor(
        BodyState body, BodyPlanDefinition plan, InjuryDefinition rules) =>
        1 - rules.ArmWeaken * Worst(body, plan, BodyPartRole.Arm);

    /// <summary>
    /// For example, ArmStamina 0.4 with a worst arm severity of 0.5 makes blows cost 1.2 times the
    /// stamina.
    /// </summary>
    public static double ArmStaminaFactor(
        BodyState body, BodyPlanDefinition plan, InjuryDefinition rules) =>
        1 + rules.ArmStamina * Worst(body, plan, BodyPartRole.Arm);

    // One level word for how badly a person is off, low health or a bad wound either way;
    // the thresholds the condition definition names.
    public static CharacterCondition ConditionOf(
        BodyState body, double maxHealth, InjuryDefinition rules)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(rules);
        // A non-positive maxHealth counts as a health share of 0.
        var share = maxHealth > 0 ? body.Health / maxHealth : 0;
        var worst = 0f;
        foreach (var spot in body.Parts) worst = Math.Max(worst, spot.Worst);
        var condition = rules.Condition;
        // The checks run from worst to mildest and the first match wins; a wound alone can raise
        // the label to BadlyHurt but never to Dying.
        if (share < condition.DyingHealthShare) return CharacterCondition.Dying;
        if (share < condition.BadlyHurtHealthShare || worst >= rules.SeriousLevel)
            return CharacterCondition.BadlyHurt;
        if (share < condition.HurtHealthShare || worst >= rules.LightLevel)
            return CharacterCondition.Hurt;
        return CharacterCondition.Unhurt;
    }

    public static InjuryLevel Level(float severity, InjuryDefinition rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // The thresholds are tried from highest to lowest, so a severity of exactly SevereLevel
        // counts as Severe.
        return severity >= rules.SevereLevel ? InjuryLevel.Severe
            : severity >= rules.SeriousLevel ? InjuryLevel.Serious
            : severity >= rules.LightLevel ? InjuryLevel.Light
            : InjuryLevel.None;
    }

    /// <summary>
    /// This returns the largest Worst value among body parts whose plan part has the given role, or
    /// 0 when none match. It walks the body's parts and reads the plan at the same index.
    /// </summary>
    private static double Worst(BodyState body, BodyPlanDefinition plan, BodyPartRole role)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(plan);
        var worst = 0f;
        for (var i = 0; i < body.Parts.Length; i++)
            if (plan.Parts[i].Role == role)
                worst = Math.Max(worst, body.Parts[i].Worst);
        return worst;
    }

    private static float Clamp01(double value) => (float)Math.Clamp(value, 0, 1);
}
