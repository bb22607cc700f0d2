namespace ObroLor.Core.Networking;

/// <summary>
/// Presses the character's primary action. The action names no weapon, item or technique.
/// </summary>
public sealed record PrimaryActionIntent : ClientMessage;
