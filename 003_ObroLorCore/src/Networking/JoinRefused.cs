using ObroLor.Core.Players;

namespace ObroLor.Core.Networking;

/// <summary>
/// Named rejection rather than a silent close — every rejected join request
/// becomes one of these.
/// </summary>
public sealed record JoinRefused(JoinRefusalReason Reason, string Message) : ServerMessage;
