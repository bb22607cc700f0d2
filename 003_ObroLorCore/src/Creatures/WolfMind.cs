/*
 * Lists a wolf's states of mind, from Unaware through pursuit and attack to Flee.
 */
namespace ObroLor.Core.Creatures;

/// <summary>What a wolf is minded to do.</summary>
public enum WolfMind : byte
{
    Unaware,
    Suspicious,
    Investigating,
    Aware,
    Pursuing,
    Attack,
    LoseTarget,
    Search,
    Return,
    Flee,
}
