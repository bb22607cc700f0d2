/*
 * Holds the technique list and the shared practice thresholds, and builds them from data. Read
 * requires at least one technique, then compares each technique with every earlier one. It fails
 * on a repeated id, or on a pair using the same set of item kinds, which combining could not tell
 * apart.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Knowledge;

namespace ObroLor.Core.Crafting.Definitions;

/// <summary>
/// The crafting registry — the technique list and the practice thresholds shared by every recipe in it.
/// </summary>
public sealed record CraftingDefinitions(PracticeThresholds Practice, IReadOnlyList<TechniqueDefinition> Techniques)
{
    public const string FilePath = "crafting/techniques.json";

    public TechniqueDefinition? Find(KnowledgeId id)
    {
        // A linear scan that returns the first technique with the id, or null when none has it.
        foreach (var technique in Techniques)
        {
            if (technique.Id == id)
            {
                return technique;
            }
        }

        return null;
    }

    public static CraftingDefinitions Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var definitions = new CraftingDefinitions(
            data.GetObject("practice", PracticeThresholds.Read),
            data.GetObjectArray("techniques", TechniqueDefinition.Read, minCount: 1));

        // Each pair is checked once, and the error names the later technique's index.
        for (var later = 0; later < definitions.Techniques.Count; later++)
        {
            var current = definitions.Techniques[later];
            for (var earlier = 0; earlier < later; earlier++)
            {
                if (definitions.Techniques[earlier].Id == current.Id)
                {
                    throw data.Error($"techniques[{later}].id", $"duplicate id \"{current.Id}\"");
                }

                if (SameInputKinds(definitions.Techniques[earlier], current))
                {
                    // Combining is decided by which items the selection holds, so two techniques meeting on the same kinds
                    // of item could not be told apart.
                    throw data.Error($"techniques[{later}].inputs", $"uses the same kinds of item as \"{definitions.Techniques[earlier].Id}\"; combining could not tell them apart");
                }
            }
        }

        return definitions;
    }

    // The same kinds of item, whatever the counts — combining then leaves nothing to choose between the two.
    private static bool SameInputKinds(TechniqueDefinition a, TechniqueDefinition b)
    {
        // Counts are ignored: two of one item with one of another clashes with five of the first
        // and one of the second.
        if (a.Inputs.Count != b.Inputs.Count)
        {
            return false;
        }

        foreach (var input in a.Inputs)
        {
            // An item of a that b lacks means the kinds differ.
            if (b.CountOf(input.Item) == 0)
            {
                return false;
            }
        }

        return true;
    }
}
