/*
 * Ranks how well something is known, from Unknown to Mastered.
 */
namespace ObroLor.Core.Knowledge;

/// <summary>How well something is known.</summary>
public enum KnowledgeState : byte
{
    Unknown,
    Learned,
    Practiced,
    Mastered,
}
