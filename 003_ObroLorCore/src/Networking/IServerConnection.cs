/*
 * The server end of a link to one client: it sends server messages, polls for client messages, and
 * closes.
 */
namespace ObroLor.Core.Networking;

/// <summary>The server's side of a connection to one client.</summary>
public interface IServerConnection
{
    bool IsOpen { get; }

    void Send(ServerMessage message);

    bool TryReceive(out ClientMessage message);

    void Close();
}
