/*
 * Says whether an obstacle blocks, can be vaulted, or must be climbed.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>How something in the way may be got past.</summary>
public enum TraversalClass
{
    Block,
    Vault,
    Climb,
}
