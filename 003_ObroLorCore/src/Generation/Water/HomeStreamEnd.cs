/*
 * Says where a stream ends: in a river, a lake or the sea, or cut off.
 */
namespace ObroLor.Core.Generation.Water;

/// <summary>Where a stream ends.</summary>
public enum HomeStreamEnd : byte
{
    River,
    Lake,
    Sea,
    CutOff,
}
