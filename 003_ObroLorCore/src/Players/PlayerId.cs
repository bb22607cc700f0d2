/*
 * Identities of a player: PlayerId is the number the server hands out per roster entry (ids start
 * at 1, 0 is none); ProfileId is the 128-bit installation a client claims to be, written to saves
 * as its high half then its low half. The default profile is a guest.
 */
namespace ObroLor.Core.Players;

/// <summary>A player's id on this world's roster; 0 is none.</summary>
public readonly record struct PlayerId(uint Value) : IComparable<PlayerId>
{
    /// <summary>No player.</summary>
    public static PlayerId None => default;

    /// <summary>True for <see cref="None"/>.</summary>
    public bool IsNone => Value == 0;

    public int CompareTo(PlayerId other) => Value.CompareTo(other.Value);

    public override string ToString() => $"player {Value}";
}

/// <summary>The installation a client claims to be; the default is a guest.</summary>
public readonly record struct ProfileId(ulong High, ulong Low)
{
    /// <summary>True for the default (guest) profile.</summary>
    public bool IsGuest => High == 0 && Low == 0;

    public override string ToString() => $"profile {High:x16}{Low:x16}";
}
