/*
 * Lists a character's three foot speeds, from walk up to sprint.
 */
namespace ObroLor.Core.Characters;

/// <summary>How fast a character moves on foot: walk, run or sprint.</summary>
public enum Gait : byte
{
    Walk,
    Run,
    Sprint,
}
