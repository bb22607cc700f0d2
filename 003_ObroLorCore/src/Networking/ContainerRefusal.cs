/*
 * Says why a container move was refused; None is the default zero value.
 */
namespace ObroLor.Core.Networking;

/// <summary>Why a container move was refused.</summary>
public enum ContainerRefusal : byte
{
    None,
    NoRoom,
}
