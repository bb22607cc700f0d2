/*
 * Tells a plain village lane from a trader's route.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>What a path in a village is.</summary>
public enum VillagePathKind
{
    Lane,
    TraderRoute,
}
