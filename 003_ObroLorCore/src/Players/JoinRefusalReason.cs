/*
 * Says why a player could not join; values start at 1.
 */
namespace ObroLor.Core.Players;

/// <summary>Why a player could not join.</summary>
public enum JoinRefusalReason : byte
{
    SessionFull = 1,
    AlreadyJoined,
    ProfileInUse,
}
