/*
 * Turns one technique's data object into an immutable record: Read pulls the inputs array, rejects
 * an item listed twice, reads the output item with its count and hands the quality object to
 * TechniqueQuality.Read. Every input row goes through TechniqueInput.Read, so its count is held to
 * 1 to 1000 at load time. Once loaded, CountOf tells how much of an item the technique consumes
 * and BaseFor maps a knowledge state to half-stars.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;

namespace ObroLor.Core.Crafting.Definitions;

/// <summary>One way to make something, as its data file declares it: inputs consumed, output produced, how it turns out.
/// Where the recipe book is WHAT you know, this is HOW you do it: two ways of making the same thing are two techniques, each
/// needing its own knowledge point.</summary>
public sealed record TechniqueDefinition(
    KnowledgeId Id,
    string DisplayName,
    IReadOnlyList<TechniqueInput> Inputs,
    ItemDefinitionId Output,
    int OutputCount,
    TechniqueQuality Quality)
{
    /// <summary>Reads ONE technique from its data file: the shape, the crafting quality of the three knowledge states, and the
    /// catalog references its inputs and output name.</summary>
    public static TechniqueDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Each element is read by TechniqueInput.Read, and the call asks for at least one input.
        var inputs = data.GetObjectArray("inputs", TechniqueInput.Read, minCount: 1);
        // Each input is compared with every input before it, so [plank, nail, plank] fails at
        // index 2 with the path inputs[2].item. This check matters because CountOf stops at the
        // first match and would never see a second count for the same item.
        for (var index = 0; index < inputs.Count; index++)
            for (var earlier = 0; earlier < index; earlier++)
                if (inputs[earlier].Item == inputs[index].Item)
                    throw data.Error($"inputs[{index}].item", $"\"{inputs[index].Item}\" is already an input; give it once with its count");
        // The output object is read into a tuple and taken apart at once, with its count held to
        // the same 1 to 1000 range as an input count.
        var (output, outputCount) = data.GetObject("output", static output =>
            (new ItemDefinitionId(output.GetString("item")), output.GetInt("count", 1, 1000)));
        return new TechniqueDefinition(
            new KnowledgeId(data.GetString("id")),
            data.GetString("display_name"),
            inputs,
            output,
            outputCount,
            data.GetObject("quality", TechniqueQuality.Read));
    }

    /// <summary>What this technique consumes of item, 0 when it is not an input at all.</summary>
    public int CountOf(ItemDefinitionId item)
    {
        // Because Read rejects duplicate items, this linear scan has at most one match.
        foreach (var input in Inputs)
            if (input.Item == item)
                return input.Count;
        return 0;
    }
}

/// <summary>One consumed item inside a technique, the inputs array's shape.</summary>
public sealed record TechniqueInput(ItemDefinitionId Item, int Count)
{
    /// <summary>
    /// Reads the item reference and its count, which is held to 1 to 1000.
    /// </summary>
    public static TechniqueInput Read(DataObject data) =>
        new(new ItemDefinitionId(data.GetString("item")), data.GetInt("count", 1, 1000));
}

/// <summary>How a made item's crafting quality follows from the crafter's knowledge state, in half-stars (1 to 10, five
/// stars) for learned, practiced and mastered, plus the half-stars of a variation (0 to 10) and of a neutral input, all data
/// so retuning the trades is a data change.</summary>
public sealed record TechniqueQuality(
    int LearnedHalfStars,
    int PracticedHalfStars,
    int MasteredHalfStars,
    int VariationHalfStars,
    int NeutralInputHalfStars)
{
    /// <summary>Reads the quality from the quality object of a technique's data file, each number in its fixed range, every
    /// difference data so retuning is a data change and none of it a rule.</summary>
    public static TechniqueQuality Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Learned, practiced, mastered and neutral input each start at one half-star, and only the
        // variation may be 0.
        return new TechniqueQuality(
            data.GetInt("learned_half_stars", 1, ItemQuality.MaxHalfStars),
            data.GetInt("practiced_half_stars", 1, ItemQuality.MaxHalfStars),
            data.GetInt("mastered_half_stars", 1, ItemQuality.MaxHalfStars),
            data.GetInt("variation_half_stars", 0, 10),
            data.GetInt("neutral_input_half_stars", 1, ItemQuality.MaxHalfStars));
    }

    /// <summary>What the technique is worth at the crafter's knowledge state. Any state other than Practiced or Mastered
    /// counts as Learned.</summary>
    public int BaseFor(KnowledgeState state) => state switch
    {
        KnowledgeState.Practiced => PracticedHalfStars,
        KnowledgeState.Mastered => MasteredHalfStars,
        _ => LearnedHalfStars,
    };
}
