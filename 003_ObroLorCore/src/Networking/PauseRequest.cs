namespace ObroLor.Core.Networking;

/// <summary>
/// A request to pause or resume. The server decides whether to honour it; its verdict is
/// reported back through <see cref="PauseChanged"/>.
/// </summary>
/// <param name="Paused"><c>true</c> to ask for a pause, <c>false</c> to ask to resume.</param>
public sealed record PauseRequest(bool Paused) : ClientMessage;
