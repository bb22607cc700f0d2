/*
 * Matches a picked set of inventory slots to a technique, then crafts it. Inputs are spent on a
 * copy of the slots, and individual outputs get a quality roll. Room is checked with a placeholder
 * item before anything is committed. Only after that are instance identifiers drawn and practice
 * advanced. Craft rechecks its own inputs and refuses without changing the inventory or knowledge
 * it was given. The roll depends only on the seed, maker, practice count and technique id, so a
 * replay gives the same quality.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Crafting.Definitions;
using ObroLor.Core.Determinism;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Crafting;

/// <summary>
/// The two questions crafting is asked: which technique a selection of stacks makes, and what coming of it makes.
/// </summary>
public static class CraftingRules
{
    /// <summary>
    /// Names the technique a selection makes, leaving no trace.
    /// </summary>
    /// <param name="slots">Distinct, non-empty slot indices, in the order the maker picked them.</param>
    public static (TechniqueDefinition? Technique, CraftRefusal Refusal) Match(
        CraftingDefinitions crafting,
        Inventory inventory,
        IReadOnlyList<int> slots)
    {
        ArgumentNullException.ThrowIfNull(crafting);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(slots);

        // An empty pick, or more picks than there are slots, cannot be a set of distinct valid
        // slots.
        if (slots.Count == 0 || slots.Count > inventory.Slots.Length)
        {
            return (null, CraftRefusal.BadSelection);
        }

        var present = new SortedDictionary<ItemDefinitionId, int>();
        var seen = new HashSet<int>();
        foreach (var slot in slots)
        {
            // Rejects out-of-range indices, a slot picked twice (HashSet.Add is false on a repeat)
            // and empty slots.
            if (slot < 0 || slot >= inventory.Slots.Length || !seen.Add(slot) || inventory.Slots[slot].IsEmpty)
            {
                return (null, CraftRefusal.BadSelection);
            }

            var stack = inventory.Slots[slot];
            // Stacks of one item are pooled: two slots holding 3 each count as 6.
            present[stack.Definition] = present.GetValueOrDefault(stack.Definition) + stack.Count;
        }

        // Techniques are tried in list order and the first that fits is returned; Read refuses two
        // techniques on the same kinds of item.
        foreach (var technique in crafting.Techniques)
        {
            // The number of distinct kinds must match exactly, so an extra kind in the selection
            // rules a technique out; only counts may exceed what is asked.
            if (technique.Inputs.Count != present.Count)
            {
                continue;
            }

            var matches = true;
            foreach (var input in technique.Inputs)
            {
                if (present.GetValueOrDefault(input.Item) < input.Count)
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return (technique, CraftRefusal.None);
            }
        }

        return (null, CraftRefusal.NothingComesOfIt);
    }

    /// <summary>
    /// Whether the inventory carries what the technique asks for.
    /// </summary>
    public static bool HasInputs(TechniqueDefinition technique, Inventory inventory)
    {
        ArgumentNullException.ThrowIfNull(technique);
        ArgumentNullException.ThrowIfNull(inventory);

        // Counts over the whole inventory rather than a selection of slots.
        foreach (var input in technique.Inputs)
        {
            if (InventoryRules.CountOf(inventory, input.Item) < input.Count)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Spends the inputs in <paramref name="sourceSlots"/>, takes in what the technique makes, and practises.
    /// </summary>
    public static CraftOutcome Craft(
        TechniqueDefinition technique,
        KnowledgeEntry knowledge,
        Inventory inventory,
        IReadOnlyList<int> sourceSlots,
        CraftContext context)
    {
        ArgumentNullException.ThrowIfNull(technique);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(sourceSlots);
        ArgumentNullException.ThrowIfNull(context);

        var items = context.Items;
        // Spending happens on a builder copy, and a refusal just drops it.
        var slots = inventory.Slots.ToBuilder();

        // What the inputs bring with them: how far the quality-rated ones were from the technique's neutral input, summed
        // in half-stars, and how many units of input were spent to take the average over.
        var inputOffsetSum = 0;
        var inputUnits = 0;

        foreach (var input in technique.Inputs)
        {
            var need = input.Count;
            // Slots are drained in the given order, and later inputs see what earlier ones took
            // because all of them read the same builder.
            foreach (var slot in sourceSlots)
            {
                var stack = slots[slot];
                if (need == 0)
                {
                    break;
                }

                if (stack.IsEmpty || stack.Definition != input.Item)
                {
                    continue;
                }

                var used = Math.Min(need, stack.Count);
                slots[slot] = stack.WithCount(stack.Count - used);
                need -= used;
                // Unrated stacks still add to inputUnits, pulling the average offset towards zero.
                inputUnits += used;

                if (stack.Quality.IsRated)
                {
                    // Weighted by units used: 3 units at 8 half-stars against a neutral of 6 add
                    // 6.
                    inputOffsetSum += used * (stack.Quality.HalfStars - technique.Quality.NeutralInputHalfStars);
                }
            }

            if (need > 0)
            {
                return CraftOutcome.Refused(CraftRefusal.MissingInputs, knowledge);
            }
        }

        var outputDefinition = items.Get(technique.Output);
        // Rolled once, before the fit check and with the knowledge as it was before this craft's
        // practice; every unit made shares it.
        var quality = outputDefinition.IsIndividual
            ? Quality(technique, knowledge, inputOffsetSum, inputUnits, context.Seed, context.Maker)
            : ItemQuality.Unrated;
        var reduced = InventoryRules.WithSlots(inventory, slots.ToImmutable(), items);

        var made = outputDefinition.IsIndividual
            ? outputDefinition.CreateIndividual(Placeholder, quality)
            : ItemStack.Stack(technique.Output, technique.OutputCount);

        // Checked on the reduced inventory, so room freed by spent inputs counts.
        if (!Fits(reduced, made, technique.OutputCount, items, context.CarryLimit))
        {
            return CraftOutcome.Refused(CraftRefusal.NoRoom, knowledge);
        }

        var inventoryAfter = reduced;
        var madeStack = made;
        if (outputDefinition.IsIndividual)
        {
            // Each individual gets its own instance identifier, so they are added one at a time.
            for (var n = 0; n < technique.OutputCount; n++)
            {
                // Identifiers are drawn only after the fit check passed, so a NoRoom refusal uses
                // none; madeStack ends as the last unit made.
                madeStack = outputDefinition.CreateIndividual(context.AllocateInstance(), quality);
                (inventoryAfter, _) = InventoryRules.Add(inventoryAfter, madeStack, items, context.CarryLimit);
            }
        }
        else
        {
            (inventoryAfter, _) = InventoryRules.Add(inventoryAfter, madeStack, items, context.CarryLimit);
        }

        // Practice advances only on a craft that took.
        var practised = context.Practice.Practise(knowledge);

        return new CraftOutcome(CraftRefusal.None, inventoryAfter, madeStack, practised);
    }

    /// <summary>
    /// The quality a crafted item comes out with.
    /// </summary>
    /// <param name="inputOffsetSum">Summed half-stars each quality-rated input sat from the technique's neutral input.</param>
    /// <param name="inputUnits">How many units of input there were, to average the offset over.</param>
    public static ItemQuality Quality(
        TechniqueDefinition technique, KnowledgeEntry knowledge, int inputOffsetSum, int inputUnits, ulong worldSeed, CharacterId maker)
    {
        ArgumentNullException.ThrowIfNull(technique);

        var mastery = technique.Quality;
        // An offset sum of 2 over 3 units is 0.67, which rounds to 1; 1.5 and -1.5 round to 2 and
        // -2. With no units the average is 0.
        var average = inputUnits > 0 ? (int)Math.Round((double)inputOffsetSum / inputUnits, MidpointRounding.AwayFromZero) : 0;
        // The same seed, maker, practice count and technique id always give the same variation,
        // and the bounds passed run from minus VariationHalfStars to VariationHalfStars plus one.
        var variation = mastery.VariationHalfStars == 0
            ? 0
            : SeededHash.ToRange(
                SeededHash.Hash(worldSeed, (long)maker.Value, knowledge.Practice, TextKey(technique.Id.Value), SimulationHashChannels.CraftQuality),
                -mastery.VariationHalfStars,
                mastery.VariationHalfStars + 1);

        // For example, base 9 + average 1 + variation 2 = 12 is clamped to 10, so the result stays
        // within 1 to 10 half-stars.
        return ItemQuality.FromHalfStars(Math.Clamp(mastery.BaseFor(knowledge.State) + average + variation, 1, ItemQuality.MaxHalfStars));
    }

    /// <summary>
    /// Whether the output fits; an individual item is tried one unit at a time.
    /// </summary>
    private static bool Fits(Inventory inventory, ItemStack item, int count, ItemDefinitions items, double carryLimit)
    {
        if (!item.IsIndividual)
        {
            // A stackable output fits only if the number placed equals the technique's output
            // count.
            var (_, placed) = InventoryRules.Add(inventory, item, items, carryLimit);
            return placed == count;
        }

        var reduced = inventory;
        // Each unit is added to the inventory the previous one produced, so later units see the
        // space earlier ones took.
        for (var n = 0; n < count; n++)
        {
            var (afterAdd, added) = InventoryRules.Add(reduced, item, items, carryLimit);
            reduced = afterAdd;
            if (added == 0)
            {
                return false;
            }
        }

        return true;
    }

    // Folds a text identifier into an integer seed part for the deterministic hash.
    private static long TextKey(string text)
    {
        // Characters are folded in sequence from a zero key, so their order changes the result; a
        // null id folds like an empty one.
        ulong key = 0;
        foreach (var character in text ?? string.Empty)
        {
            key = SeededHash.Hash(key, character, 0L, SimulationHashChannels.CraftQuality);
        }

        return (long)key;
    }

    // Stands in for the instance identifier while checking whether the output fits; it is never committed.
    private static readonly ItemInstanceId Placeholder = new(ulong.MaxValue);
}
