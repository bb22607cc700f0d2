/*
 * Names the kinds of ground an outcrop can stand on.
 */
namespace ObroLor.Core.Generation.Outcrops;

/// <summary>The ground an outcrop stands on.</summary>
public enum OutcropGround
{
    Steep,
    Hilltop,
    Bare,
    Relaxed,
}
