/*
 * Derives a container's starting contents purely from a seed, a lootable id and a table, one slot
 * per table line, and subtracts a player's recorded withdrawals to give what is left. Every random
 * value comes from a seeded hash of the seed, the lootable's kind and key, the line and a draw
 * index. The same arguments therefore always give the same stacks, and nothing here holds state
 * between calls.
 */
using System.Collections.Immutable;
using ObroLor.Core.Determinism;
using ObroLor.Core.Items;
using ObroLor.Core.Loot.Definitions;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Loot;

/// <summary>
/// Rolling and taking from a container's loot.
///
/// Static and dependency-free on purpose. The whole rule is a function of its arguments, which is
/// what lets the test suite try many seeds cheaply and lets the client predict a roll without a
/// second implementation of it. Hand the same key and the same table and both sides get the same
/// items, on whatever day and wherever the process came from.
/// </summary>
public static class LootRules
{
    /// <summary>
    /// Passed as the last argument of every hash in Hash below, and the same for all lines and
    /// draws.
    /// </summary>
    private const ulong Purpose = SimulationHashChannels.LootRoll;

    /// <summary>The contents of a container before anyone has taken anything from it.</summary>
    public static ImmutableArray<ItemStack> Contents(
        ulong seed,
        LootableId lootable,
        LootTableDefinition table)
    {
        // A null table throws before any builder is allocated.
        ArgumentNullException.ThrowIfNull(table);

        // Capacity equals the line count and every line adds exactly one stack, which
        // MoveToImmutable at the end requires; it throws if the two differ.
        ImmutableArray<ItemStack>.Builder contents = ImmutableArray.CreateBuilder<ItemStack>(table.Entries.Count);

        // The line index is both the slot index and part of the hash input, so reordering table
        // entries changes which draws each entry receives.
        for (int line = 0; line < table.Entries.Count; line++)
        {
            LootEntryDefinition entry = table.Entries[line];

            // A fixed draw gives a stable probability: the same chest in the same field should
            // not have a slightly different chance of containing a coin today than it had
            // yesterday.
            bool inThisField = SeededHash.ToUnitDouble(Hash(seed, lootable, line, draw: 0)) < entry.Chance;

            // Drawn even when the line comes up empty, and from its own draw. Reusing the first
            // draw would have the chance predict the size: every field where the line hit would be
            // the low end of its range.
            int count = entry.Min + SeededHash.ToRange(Hash(seed, lootable, line, draw: 1), 0, entry.Max - entry.Min + 1);

            // A miss still fills the slot with an empty stack, so slot i always matches table line
            // i.
            contents.Add(inThisField ? ItemStack.Stack(entry.Item, count) : ItemStack.Empty);
        }

        return contents.MoveToImmutable();
    }

    /// <summary>
    /// What is left once a player has taken some of it. The empty stacks are kept rather than
    /// dropped because every client sees the same shape: the container is n slots, some of them
    /// empty, not a container of however-many-things-came-out.
    /// </summary>
    public static ImmutableArray<ItemStack> Remaining(ImmutableArray<ItemStack> contents, ImmutableArray<int> taken)
    {
        // The output keeps the length of contents no matter how long taken is.
        ImmutableArray<ItemStack>.Builder remaining = ImmutableArray.CreateBuilder<ItemStack>(contents.Length);

        for (int line = 0; line < contents.Length; line++)
        {
            // A taken array shorter than contents counts the missing lines as zero withdrawn, and
            // any extra entries past the contents are ignored.
            int withdrawn = line < taken.Length ? taken[line] : 0;

            // A stack of 3 with 1 taken yields a stack of 2, and an untouched key, whose taken
            // array is empty, yields the contents unchanged.
            remaining.Add(contents[line].WithCount(contents[line].Count - withdrawn));
        }

        return remaining.MoveToImmutable();
    }

    private static ulong Hash(ulong seed, LootableId lootable, int line, int draw) => SeededHash.Hash(
        seed,
        (long)lootable.Kind,
        (long)lootable.Key,
        (line * 2L) + draw,
        Purpose);
}
