/*
 * Lists the features of a place that give it extra ambient sounds, with None first.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation;

namespace ObroLor.Core.Audio;

/// <summary>The extra sounds a place has because of what it contains.</summary>
public enum AmbienceFeature
{
    None,
    River,
    Lake,
    Sea,
    Altitude,
}
