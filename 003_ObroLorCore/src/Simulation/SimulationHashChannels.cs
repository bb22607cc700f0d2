/*
 * Gives each kind of simulation choice its own hash channel, from character looks to digests.
 */
namespace ObroLor.Core.Simulation;

/// <summary>The channels the simulation hashes on, one per kind of choice.</summary>
public static class SimulationHashChannels
{
    /// <summary>
    /// All values sit in 0x10xx, above every channel in HashChannels, whose highest is 0x0F02.
    /// </summary>
    public const ulong CharacterAppearance = 0x1001UL;
    public const ulong StateDigest = 0x1002UL;
    public const ulong FellingScatter = 0x1003UL;
    public const ulong CraftQuality = 0x1004UL;
    public const ulong LootRoll = 0x1005UL;
    public const ulong HitLocation = 0x1006UL;
    public const ulong WolfPack = 0x1007UL;
    public const ulong WolfWander = 0x1008UL;
    public const ulong WolfFeint = 0x1009UL;
    public const ulong WolfRest = 0x100AUL;
    public const ulong DataDigest = 0x100BUL;
}
