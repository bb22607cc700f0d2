namespace ObroLor.Core.Audio;

/// <summary>One sound to be heard, how strongly, and at what gain.</summary>
public readonly record struct SoundCue(string Sound, double Intensity, double Gain = 1.0);
