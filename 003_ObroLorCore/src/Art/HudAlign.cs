/*
 * Lists the three ways a piece of on-screen text can be aligned.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Art;

/// <summary>How one piece of text is aligned on the screen.</summary>
public enum HudAlign
{
    Centre,
    Left,
    Right,
}
