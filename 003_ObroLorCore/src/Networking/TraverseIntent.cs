namespace ObroLor.Core.Networking;

/// <summary>
/// A player asks to transition at their current position. Position is not sent, it is whatever
/// the authoritative character already holds.
/// </summary>
public sealed record TraverseIntent : ClientMessage;
