/*
 * Says why a teleport was refused, from debug commands being off to a blocked spot.
 */
namespace ObroLor.Core.Networking;

/// <summary>Why a teleport was refused.</summary>
public enum TeleportRefusal : byte
{
    None,
    DebugCommandsOff,
    NoSurvivor,
    NotAPlace,
    Water,
    TooSteep,
    Blocked,
}
