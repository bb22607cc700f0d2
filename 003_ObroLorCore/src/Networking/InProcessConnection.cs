/*
 * Pairs a client end and a server end over two concurrent queues, one per direction: each end's
 * Send enqueues onto the queue that the other end's TryReceive dequeues. Both ends share one
 * closed flag, so closing either end closes both. After that, sends are dropped, but messages
 * already queued can still be received.
 */
using System.Collections.Concurrent;

namespace ObroLor.Core.Networking;

/// <summary>
/// In-process loopback between the two connection ends. Messages hand over
/// directly, never copied or converted.
/// </summary>
public sealed class InProcessConnection
{
    /// <summary>
    /// Volatile so that a Close on one thread is seen by IsOpen and Send on other threads.
    /// </summary>
    private volatile bool _closed;
    private readonly ConcurrentQueue<ClientMessage> _toServer = new();
    private readonly ConcurrentQueue<ServerMessage> _toClient = new();

    private InProcessConnection()
    {
        Client = new ClientEnd(this);
        Server = new ServerEnd(this);
    }

    public IClientConnection Client { get; }

    public IServerConnection Server { get; }

    /// <summary>Create a connected pair, exposed as <see cref="Client"/> and <see cref="Server"/>.</summary>
    public static InProcessConnection Create() => new();

    private sealed class ClientEnd : IClientConnection
    {
        private InProcessConnection _owner;

        public ClientEnd(InProcessConnection owner) => _owner = owner;

        public bool IsOpen => !_owner._closed;

        public void Send(ClientMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            // Once closed, the message is discarded without error or signal to the caller.
            if (!_owner._closed) _owner._toServer.Enqueue(message);
        }

        /// <summary>
        /// Returns false when nothing is waiting; messages come out in the order they were sent.
        /// </summary>
        public bool TryReceive(out ServerMessage message) => _owner._toClient.TryDequeue(out message);

        public void Close() => _owner._closed = true;
    }

    private sealed class ServerEnd : IServerConnection
    {
        private InProcessConnection _owner;

        public ServerEnd(InProcessConnection owner) => _owner = owner;

        public bool IsOpen => !_owner._closed;

        public void Send(ServerMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            if (!_owner._closed) _owner._toClient.Enqueue(message);
        }

        public bool TryReceive(out ClientMessage message) => _owner._toServer.TryDequeue(out message);

        public void Close() => _owner._closed = true;
    }
}
