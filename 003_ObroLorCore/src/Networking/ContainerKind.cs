/*
 * Names the open container's kind, chest or corpse, numbered from 1.
 */
namespace ObroLor.Core.Networking;

/// <summary>What kind of container is open.</summary>
public enum ContainerKind : byte
{
    Chest = 1,
    Corpse,
}
