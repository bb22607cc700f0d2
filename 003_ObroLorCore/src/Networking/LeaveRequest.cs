namespace ObroLor.Core.Networking;

/// <summary>
/// A deliberate leave — delivered just ahead of closing the connection.
/// </summary>
public sealed record LeaveRequest : ClientMessage;
