namespace ObroLor.Core.Networking;

/// <summary>
/// Asks the server to attempt a crafting technique on the client's own character.
/// </summary>
/// <param name="Technique">
/// The technique proposed. The server validates the name against the character's
/// known techniques before activating anything.
/// </param>
public sealed record MakeIntent(string Technique) : ClientMessage;
