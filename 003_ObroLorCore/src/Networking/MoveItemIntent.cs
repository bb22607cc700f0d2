namespace ObroLor.Core.Networking;

/// <summary>
/// A request to move items from one inventory slot of the client's character to another.
/// </summary>
/// <param name="FromSlot">The slot to take the items from.</param>
/// <param name="ToSlot">The slot to move them to.</param>
/// <param name="Count">How much of the source stack to move.</param>
public sealed record MoveItemIntent(int FromSlot, int ToSlot, int Count) : ClientMessage;
