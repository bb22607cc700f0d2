/*
 * Moves a character between the live world stores and a single away record. Describe reads the
 * character's inventory, body and knowledge into an AwayCharacter. SendAway stores that record and
 * then deletes the character from every live store. Return writes the record back and queues
 * change events so the character's state is sent out again.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Items;
using ObroLor.Core.Players;
using ObroLor.Core.Combat;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Simulation.Systems;

namespace ObroLor.Core.Simulation;

/// <summary>The one description of a character away from the body: the records that stay in the world's
/// stores while nobody plays the character. Sending away and bringing back both go through here, so a
/// field added to the away record is carried by both at once instead of being remembered twice.</summary>
internal static class CharacterAbsence
{
    /// <summary>Reads the away description of a character whose inventory, body and knowledge all sit in
    /// the world's stores — the condition both paths hold at: a character being sent away still has them,
    /// and one coming back has just been restored to them.</summary>
    public static AwayCharacter Describe(WorldState world, PlayerId player, CharacterState character)
    {
        // A missing inventory or body leaves the out value null, and the away record then holds
        // null.
        world.Inventories.TryGet(character.Id, out var inventory);
        world.Bodies.TryGet(character.Id, out var body);
        return new AwayCharacter(player, character, inventory, body,
            System.Collections.Immutable.ImmutableArray.CreateRange(world.Knowledge.EntriesOf(character.Id)));
    }

    /// <summary>The character, having left the body: held in the away store with what it carried and knew,
    /// and dropped from the body's stores and from its own.</summary>
    public static void SendAway(WorldState world, PlayerId player, CharacterState character)
    {
        // The character is settled first so the stored record holds the settled state.
        character = TraversalSystem.Settled(character);
        // Describe must run before the removals below, because it reads the very stores they
        // clear.
        world.AwayCharacters.Set(Describe(world, player, character));
        world.Inventories.Remove(character.Id);
        world.Bodies.Remove(character.Id);
        world.Knowledge.Remove(character.Id);
        world.Characters.Remove(character.Id);
    }

    /// <summary>The inverse: writes the whole away description back into the body's stores and marks
    /// inventory, body, knowledge and map as changed.</summary>
    public static void Return(WorldState world, AwayCharacter away)
    {
        var id = away.Character.Id;
        world.Characters.Add(away.Character);
        // Null parts are skipped, so nothing is written for a character that had no inventory or
        // body.
        if (away.Inventory is not null) world.Inventories.Set(id, away.Inventory);
        if (away.Body is not null) world.Bodies.Set(id, away.Body);
        foreach (var entry in away.Knowledge) world.Knowledge.Set(id, entry);
        // All four notifications are raised even when some parts were null, so the whole state is
        // sent out again.
        world.Events.InventoriesChanged.Add(id);
        world.Events.BodiesChanged.Add(id);
        world.Events.KnowledgeChanged.Add(id);
        world.Events.MapsToSend.Add(id);
    }
}
