using ObroLor.Core.Players;

namespace ObroLor.Core.Networking;

/// <summary>
/// The client's first message on a connection: claim a character under a
/// display name.
/// </summary>
/// <param name="DisplayName">Raw input; the session layer normalises it.</param>
/// <param name="Profile">
/// The installation the client claims to be. Omitting it leaves the default
/// profile.
/// </param>
public sealed record JoinRequest(string DisplayName, ProfileId Profile = default) : ClientMessage;
