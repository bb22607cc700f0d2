/*
 * Lists the debug commands a client may send to the server.
 */
namespace ObroLor.Core.Networking;

/// <summary>A debug command a client may send.</summary>
public enum DebugCommand : byte
{
    KillSelf,
    Heal,
    ResetPack,
    GoToRuin,
    GoToWolves,
}
