/*
 * Turns each combine or make command into a craft on the controlled survivor's inventory. Combine
 * matches a technique against the slots the player picked, while Make looks up a named technique
 * the survivor already knows and checks its inputs. Both fill _sourceSlots, which
 * CraftingRules.Craft then reads to decide where inputs come from. A made item updates inventory
 * and knowledge together and raises change events, and every request that reaches a survivor with
 * an inventory is answered with a CraftResult.
 */
using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Crafting;
using ObroLor.Core.Crafting.Definitions;
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Networking;
using ObroLor.Core.Players;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Answers player crafting requests against the controlled survivor's inventory.
/// </summary>
internal sealed class CraftingSystem : ISimulationSystem
{
    public string Name => "crafting";

    // Which slots a craft draws from, filled while a request is examined and read again only
    // by the craft of that same request.
    private readonly List<int> _sourceSlots = [];

    public void Run(WorldState world, float tickSeconds)
    {
        foreach (var command in world.Commands)
        {
            // Other commands belong to other systems. Requests from a player with no controlled
            // survivor, or a survivor with no inventory, are dropped without an answer.
            if (command.Message is not (CombineIntent or MakeIntent))
            {
                continue;
            }

            if (!world.TryGetControlledCharacter(command.Player, out var character))
            {
                continue;
            }

            if (!world.Inventories.TryGet(character.Id, out var inventory))
            {
                continue;
            }

            var crafting = world.Definitions.Crafting;
            var (technique, refusal) = command.Message switch
            {
                CombineIntent combine => Combine(crafting, inventory, combine),
                MakeIntent make => Make(world, crafting, character.Id, inventory, make),
                _ => (null, CraftRefusal.NothingComesOfIt),
            };

            // With no technique the answer is a refusal, carrying the reason, an empty technique
            // id and an empty stack.
            if (technique is null)
            {
                Answer(world, command.Player,
                    new CraftResult(refusal, string.Empty, ItemStack.Empty, false));
                continue;
            }

            // Knowledge is read before crafting so the answer below can tell whether this craft
            // used a technique not yet known.
            var knowledge = world.Knowledge.Get(character.Id, technique.Id);
            var context = new CraftContext(world.Seed, character.Id,
                world.Definitions.Items, world.Definitions.Survivor.Carry.Limit,
                crafting.Practice, world.ItemInstances.Allocate);
            var outcome = CraftingRules.Craft(technique, knowledge, inventory, _sourceSlots, context);

            // Inventory and knowledge are written only when something was made; a refused craft
            // leaves both untouched and still reports outcome.Refusal.
            if (outcome.IsMade)
            {
                world.Inventories.Set(character.Id, outcome.Inventory);
                world.Events.InventoriesChanged.Add(character.Id);
                world.Knowledge.Set(character.Id, outcome.Knowledge);
                world.Events.KnowledgeChanged.Add(character.Id);
            }

            // The final flag is true only for a made item from a technique that was unknown before
            // this craft.
            Answer(world, command.Player, new CraftResult(outcome.Refusal, technique.Id.Value ?? string.Empty, outcome.Made,
                outcome.IsMade && !knowledge.IsKnown));
        }
    }

    private (TechniqueDefinition? Technique, CraftRefusal Refusal) Combine(
        CraftingDefinitions crafting, Inventory inventory, CombineIntent combine)
    {
        // Unlike Make, Combine does not check knowledge, so it can reach a technique the survivor
        // does not know yet. A default Slots array is matched as empty.
        var (technique, refusal) = CraftingRules.Match(crafting, inventory,
            combine.Slots.IsDefault ? [] : combine.Slots);
        _sourceSlots.Clear();
        if (technique is not null)
        {
            // Slots are recorded, in ascending order, only on a match; on a refusal the list stays
            // empty.
            _sourceSlots.AddRange(combine.Slots);
            _sourceSlots.Sort();
        }

        return (technique, refusal);
    }

    private (TechniqueDefinition? Technique, CraftRefusal Refusal) Make(
        WorldState world, CraftingDefinitions crafting, Characters.CharacterId maker,
        Inventory inventory, MakeIntent make)
    {
        _sourceSlots.Clear();
        var technique = crafting.Find(new KnowledgeId(make.Technique));
        // An unknown id and a technique this survivor has not learned both get the same NotKnown
        // refusal.
        if (technique is null || !world.Knowledge.Get(maker, technique.Id).IsKnown)
        {
            return (null, CraftRefusal.NotKnown);
        }

        if (!CraftingRules.HasInputs(technique, inventory))
        {
            return (null, CraftRefusal.MissingInputs);
        }

        // Every slot is offered, from last to first, so Craft may draw the inputs from anywhere in
        // the inventory.
        for (var slot = inventory.Slots.Length - 1; slot >= 0; slot--)
        {
            _sourceSlots.Add(slot);
        }

        return (technique, CraftRefusal.None);
    }

    private static void Answer(WorldState world, PlayerId player, CraftResult result) =>
        world.Events.PlayerMessages.Add((player, result));
}
