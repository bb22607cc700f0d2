/*
 * Names the four stages of a non-player character's day.
 */
namespace ObroLor.Core.Npcs;

/// <summary>Where a non-player character is in its day.</summary>
public enum NpcActivity
{
    AtHome,
    GoingToWork,
    AtWork,
    GoingHome,
}
