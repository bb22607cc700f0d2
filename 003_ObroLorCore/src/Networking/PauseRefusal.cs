/*
 * Says why a pause was refused; None is the default zero value.
 */
namespace ObroLor.Core.Networking;

/// <summary>Why a pause was refused.</summary>
public enum PauseRefusal : byte
{
    None,
    NotHost,
    OtherPlayers,
    PlayerJoined,
}
