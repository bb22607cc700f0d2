/*
 * Names what can be looted, a chest or a corpse, numbered from 1.
 */
namespace ObroLor.Core.Loot;

/// <summary>What can be looted.</summary>
public enum LootableKind : byte
{
    Chest = 1,
    Corpse,
}
