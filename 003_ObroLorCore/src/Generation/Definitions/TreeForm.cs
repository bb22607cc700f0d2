/*
 * Names the two shapes a tree can have: conifer or broadleaf.
 */
namespace ObroLor.Core.Generation.Definitions;

/// <summary>The shape of a tree.</summary>
public enum TreeForm
{
    Conifer,
    Broadleaf,
}
