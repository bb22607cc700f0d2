/*
 * Says whether an optional save section was present, missing or damaged.
 */
namespace ObroLor.Core.Persistence;

/// <summary>What became of a section a save may lack.</summary>
internal enum OptionalSection
{
    Present,
    Missing,
    Damaged,
}
