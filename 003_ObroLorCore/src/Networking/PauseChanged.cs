namespace ObroLor.Core.Networking;

/// <summary>
/// The server's verdict on a <see cref="PauseRequest"/>: <see cref="Paused"/> is the actual state,
/// <see cref="Refusal"/> why a request could not be honoured. An absolute state rather than a
/// toggle, so a lost report is corrected by the next one.
/// </summary>
/// <param name="Paused"><c>true</c> while the pause is in force.</param>
/// <param name="Refusal">Why a <see cref="PauseRequest"/> was not honoured.</param>
public sealed record PauseChanged(bool Paused, PauseRefusal Refusal) : ServerMessage;
