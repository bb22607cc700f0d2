/*
 * These records load body layouts from data objects. Each part is read with range-checked numbers,
 * each plan collects its parts and rejects repeated part ids, and the collection indexes plans by
 * id and rejects repeated plan ids. The order of parts in the data becomes the index that body
 * state and the injury rules use to reach each part.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Combat.Definitions;

// How a person's body is put together: the parts a whole person is made of, each with how
// good a target it is and what it is worth to health. Body plans are definitions, so not
// every person need be built the same way.
public sealed record BodyPartDefinition(
    string Id,
    string DisplayName,
    BodyPartRole Role,
    double HitWeight,
    double HealthFactor)
{
    /// <summary>
    /// A hit weight of at least 0.001 keeps every part's weight positive, while a health factor of
    /// 0 makes a part whose hits cost no health.
    /// </summary>
    public static BodyPartDefinition Read(DataObject data) => new(
        data.GetString("id"),
        data.GetString("display_name"),
        data.GetEnum<BodyPartRole>("role"),
        data.GetDouble("hit_weight", min: 0.001, max: 100),
        data.GetDouble("health_factor", min: 0, max: 10));
}

public sealed record BodyPlanDefinition(
    string Id,
    IReadOnlyList<BodyPartDefinition> Parts)
{
    /// <summary>
    /// The total is summed again on every read; for example, weights 3, 1 and 1 give 5.
    /// </summary>
    public double TotalHitWeight
    {
        get
        {
            var total = 0.0;
            foreach (var part in Parts) total += part.HitWeight;
            return total;
        }
    }

    public static BodyPlanDefinition Read(DataObject data)
    {
        var result = new BodyPlanDefinition(
            data.GetString("id"),
            data.GetObjectArray("parts", BodyPartDefinition.Read, minCount: 1));
        // Part ids are compared ordinally and case-sensitively, and the error names the index of
        // the later duplicate.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < result.Parts.Count; i++)
            if (!ids.Add(result.Parts[i].Id))
                throw data.Error($"parts[{i}].id", $"duplicate part \"{result.Parts[i].Id}\"");
        return result;
    }
}

public sealed class BodyPlanDefinitions
{
    public const string FilePath = "combat/body_plans.json";

    private readonly Dictionary<string, BodyPlanDefinition> _byId;

    private BodyPlanDefinitions(
        IReadOnlyList<BodyPlanDefinition> plans, Dictionary<string, BodyPlanDefinition> byId)
    {
        Plans = plans;
        _byId = byId;
    }

    public IReadOnlyList<BodyPlanDefinition> Plans { get; }

    /// <summary>
    /// An unknown id gives null rather than throwing.
    /// </summary>
    public BodyPlanDefinition? Find(string id) => _byId.GetValueOrDefault(id);

    public static BodyPlanDefinitions Read(DataObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var plans = root.GetObjectArray("plans", BodyPlanDefinition.Read, minCount: 1);
        // Plan ids get the same ordinal duplicate check, and the error points at the later entry.
        var byId = new Dictionary<string, BodyPlanDefinition>(StringComparer.Ordinal);
        for (var i = 0; i < plans.Count; i++)
            if (!byId.TryAdd(plans[i].Id, plans[i]))
                throw root.Error($"plans[{i}].id", $"duplicate id \"{plans[i].Id}\"");
        return new(plans, byId);
    }
}
