/*
 * Holds the small choices a sound definition is built from: the bus it mixes onto, its filter
 * kind, the material a blow hits, the noise colour, and the waveform or noise it starts from.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Audio;

/// <summary>Which bus a sound is mixed onto.</summary>
public enum AudioBus
{
    Effects,
    Ambience,
}

/// <summary>Which kind of filter shapes a sound.</summary>
public enum FilterKind
{
    Lowpass,
    Highpass,
    Bandpass,
}

/// <summary>What a blow strikes, for the sound it makes.</summary>
public enum ImpactMaterial
{
    Flesh,
    Wood,
    Metal,
}

/// <summary>The colour of a noise source.</summary>
public enum NoiseColour
{
    White,
    Pink,
    Brown,
}

/// <summary>What a sound is made from.</summary>
public enum SoundSource
{
    Noise,
    Dust,
    Sine,
    Triangle,
    Square,
    Saw,
}
