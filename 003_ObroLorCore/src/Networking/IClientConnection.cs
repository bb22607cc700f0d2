/*
 * The client end of a link: it sends client messages, polls for server messages through
 * TryReceive, and closes.
 */
namespace ObroLor.Core.Networking;

/// <summary>A client's side of a connection to the server.</summary>
public interface IClientConnection
{
    bool IsOpen { get; }

    void Send(ClientMessage message);

    bool TryReceive(out ServerMessage message);

    void Close();
}
